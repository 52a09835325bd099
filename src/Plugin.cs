/*
 * Entry point of the mod, loaded by BepInEx. Awake binds every gameplay, wildlife and debug
 * setting into static ConfigEntry fields, then loads the mod's assets, then applies all Harmony
 * patches in this assembly. The order matters: settings are bound before ModAssets.Load and
 * PatchAll, so patched code reading Plugin.X.Value finds them set. OnDestroy removes the patches
 * under the same id, and Debug writes to the log only when VerboseLogging is on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace IxleLio
{
    /// <summary>
    /// BepInEx reads the id, name and version from these constants.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so OnDestroy removes only the patches made under it.
        /// </summary>
        public const string Guid = "bradatro.valheim.coastalfishing";
        public const string Name = "Coastal Fishing";
        public const string Version = "2.2.6";

        /// <summary>
        /// Set in Awake and null before it runs.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Static, so other code reads them as Plugin.X.Value. They stay null until Awake binds
        /// them; MaxDeployShipSpeed and MinPotDepth gate pot throws, and PotHaulTaps sets the taps
        /// per pot haul.
        /// </summary>
        internal static ConfigEntry<float> PotFullSoakMinutes;
        internal static ConfigEntry<float> NetMinLength;
        internal static ConfigEntry<float> NetMaxLength;
        internal static ConfigEntry<float> MinPotDepth;
        internal static ConfigEntry<float> MinNetDepth;
        internal static ConfigEntry<float> MinShoreDistance;
        internal static ConfigEntry<float> MaxDeployShipSpeed;
        internal static ConfigEntry<int> PotHaulTaps;
        internal static ConfigEntry<int> NetHaulTaps;
        internal static ConfigEntry<float> NetValheimFishShare;
        internal static ConfigEntry<float> HaulTapStamina;
        internal static ConfigEntry<float> HookReachBonus;
        internal static ConfigEntry<float> PlaceReach;
        internal static ConfigEntry<float> HookReach;
        internal static ConfigEntry<float> CarryRunSpeedPenalty;
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> BeachCrabs;
        internal static ConfigEntry<bool> SeabedCreatures;
        internal static ConfigEntry<float> CrabLeashDistance;
        internal static ConfigEntry<float> CrabMaxChaseSeconds;
        internal static ConfigEntry<float> CrabCalmSeconds;

        private Harmony _harmony;

        /// <summary>
        /// Binding comes first, then asset loading, then patching.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Each Bind takes section, key, default and description, and a value already saved in
            // the config file wins over the default.
            PotFullSoakMinutes = Config.Bind("Gameplay", "PotFullSoakMinutes", 40f,
                "Real minutes a baited pot needs to soak for its best catch.");
            NetMinLength = Config.Bind("Gameplay", "NetMinLength", 20f,
                "Shortest net (m) you can finish deploying.");
            NetMaxLength = Config.Bind("Gameplay", "NetMaxLength", 60f,
                "Net length (m) at which feeding stops automatically.");
            MinPotDepth = Config.Bind("Gameplay", "MinPotDepth", 4f,
                "Minimum water depth (m) to deploy a pot.");
            MinNetDepth = Config.Bind("Gameplay", "MinNetDepth", 6f,
                "Minimum water depth (m) to deploy a net.");
            MinShoreDistance = Config.Bind("Gameplay", "MinShoreDistance", 15f,
                "Minimum distance (m) from shore to deploy gear.");
            // Compared with the absolute ship speed, so moving backwards also counts.
            MaxDeployShipSpeed = Config.Bind("Gameplay", "MaxDeployShipSpeed", 3f,
                "Fastest the boat may move (m/s) while throwing a pot.");
            // Passed to HaulLoop.Run as the tap count for a pot haul.
            PotHaulTaps = Config.Bind("Gameplay", "PotHaulTaps", 25,
                "Taps needed to haul a pot from the seabed.");
            NetHaulTaps = Config.Bind("Gameplay", "NetHaulTaps", 40,
                "Taps needed to haul a full net.");
            NetValheimFishShare = Config.Bind("Gameplay", "NetValheimFishShare", 0.35f,
                "Share (0-1) of a gill net's fish that are Valheim's own fish living where the net " +
                "comes up (the ones the game spawns there: e.g. perch and pike in Meadows waters, " +
                "sea fish in the Ocean). 0 = only this mod's fish.");
            // Stamina is spent per tap, so a default pot haul of 25 taps costs about 50 stamina.
            HaulTapStamina = Config.Bind("Gameplay", "HaulTapStamina", 2f,
                "Stamina used per haul tap.");
            HookReachBonus = Config.Bind("Gameplay", "HookReachBonus", 3f,
                "Extra reach (m) for buoys when a boat hook is equipped.");
            PlaceReach = Config.Bind("Gameplay", "PlaceReach", 2.2f,
                "How far from you (m) carried gear can be put down.");
            HookReach = Config.Bind("Gameplay", "HookReach", 2.6f,
                "How close (m, measured flat) you must be to a buoy to hook it with the boat hook. " +
                "Further away you're told it's too far.");
            CarryRunSpeedPenalty = Config.Bind("Gameplay", "CarryRunSpeedPenalty", 1f,
                "How much slower (m/s) you run while carrying a pot, net or fish box. " +
                "Jumping and dodging stay disabled.");
            BeachCrabs = Config.Bind("Wildlife", "BeachCrabs", true,
                "Spawn coastal crabs on beaches: three passive sizes plus a rare hostile swarm. " +
                "Restart the game to apply. Crabs already in the world stay.");
            SeabedCreatures = Config.Bind("Wildlife", "SeabedCreatures", true,
                "Spawn lobsters and crabs on the seabed in the Ocean biome (grab with E, or fight them). " +
                "Restart the game to apply. Creatures already in the world stay.");
            CrabLeashDistance = Config.Bind("Wildlife", "CrabLeashDistance", 30f,
                "How far (m) a hostile beach crab will follow you from where it spawned before it gives " +
                "up and walks home. 0 = no limit.");
            CrabMaxChaseSeconds = Config.Bind("Wildlife", "CrabMaxChaseSeconds", 30f,
                "How long (s) a hostile beach crab chases or fights one target before it gives up and " +
                "walks home. 0 = no limit.");
            CrabCalmSeconds = Config.Bind("Wildlife", "CrabCalmSeconds", 60f,
                "After giving up, how long (s) a crab stays calm at home before it will go for anyone " +
                "again. Hitting it while it's calm ends the calm (it fights back); hits while it's " +
                "walking home are ignored.");
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false,
                "Log every animation and gear state change.");

            // Assets are loaded from the plugin's own file location.
            ModAssets.Load(Info.Location);

            _harmony = new Harmony(Guid);
            // Applies every Harmony patch class found in this assembly.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{Name} {Version} loaded ({ModAssets.Summary()}).");
        }

        /// <summary>
        /// The null check covers an Awake that never reached creating the patcher.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchAll(Guid);

        internal static void Debug(string msg)
        {
            // Stays silent when VerboseLogging is not yet bound or is off.
            if (VerboseLogging != null && VerboseLogging.Value) Log.LogInfo(msg);
        }
    }
}
