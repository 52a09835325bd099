/*
 * Builds the mod's names from fixed parts: the MF_ prefix, a species, a tier suffix _T1 to _T3,
 * and Model_ or Icon_ for bundle assets. A catch is referenced by a key in one of two forms: a mod
 * key without the prefix, such as Mackerel_T1, or a vanilla item behind V_. CatchItemFromKey turns
 * a key back into an item name, and TryParseCatch splits a prefab name back into species and tier.
 * AllCatchItems yields fifteen catch names, three tiers for each of the five species.
 */
using System.Collections.Generic;

namespace IxleLio;

/// <summary>
/// Naming conventions for everything the mod adds: prefabs, models, icons and
/// catch items.
/// </summary>
internal static class Ids
{
    /// <summary>
    /// The literal names below spell out MF_ themselves, while the builder methods and the crab-toe
    /// and lobster constants use Prefix.
    /// </summary>
    public const string Prefix = "MF_";

    public const string LobsterPot = "MF_LobsterPot";
    public const string GillNet = "MF_GillNet";
    public const string FishBox = "MF_FishBox";
    public const string BoatHook = "MF_BoatHook";
    public const string Buoy = "MF_FishingBuoy";
    public const string LobsterPotGear = "MF_LobsterPotGear";
    public const string GillNetGear = "MF_GillNetGear";
    public const string FishBoxGear = "MF_FishBoxGear";
    public const string BoatHookGear = "MF_BoatHookGear";
    public const string PrepTable = "MF_PrepTable";
    public const string CrabSmall = "MF_CoastalCrab_Small";
    public const string CrabLarge = "MF_CoastalCrab_Large";
    public const string CrabGiant = "MF_CoastalCrab_Giant";
    public const string CrabSwarm = "MF_CoastalCrab_Swarm";
    public const string ModelNetDeployed = "Model_NetDeployed";
    public const string ModelNetHauling = "Model_NetHauling";
    public const string ModelBuoy = "Model_Buoy";

    /// <summary>
    /// For example, species Lobster and tier 2 give MF_SeabedLobster_T2.
    /// </summary>
    public static string SeabedCreature(string species, int tier) => $"{Prefix}Seabed{species}_T{tier}";

    /// <summary>A catch item. Tiers run from 1 to 3.</summary>
    public static string Catch(string species, int tier) => $"{Prefix}{species}_T{tier}";

    /// <summary>Catch reference without the mod prefix: "Mackerel_T1" or "V_FishRaw".</summary>
    public static string CatchKey(string species, int tier) => $"{species}_T{tier}";

    /// <summary>Turns a catch reference back into an item name.</summary>
    public static string CatchItemFromKey(string key)
        => IsVanillaCatchKey(key, out var item) ? item : Prefix + key;

    /// <summary>
    /// For example, FishRaw becomes V_FishRaw, which CatchItemFromKey turns back into FishRaw.
    /// </summary>
    public static string VanillaCatchKey(string item) => VanillaCatchPrefix + item;

    /// <summary>
    /// A null key, a key without the V_ start, or exactly V_ returns false and sets item to null;
    /// V_FishRaw returns true and sets item to FishRaw.
    /// </summary>
    public static bool IsVanillaCatchKey(string key, out string item)
    {
        var isIt = key != null && key.StartsWith(VanillaCatchPrefix) && key.Length > VanillaCatchPrefix.Length;
        item = isIt ? key.Substring(VanillaCatchPrefix.Length) : null;
        return isIt;
    }

    public static string Fillet(string fish) => $"{Prefix}{fish}_Fillet";

    public static string Roasted(string fish) => $"{Prefix}{fish}_Roasted";

    /// <summary>
    /// Being a const, it can be used by the methods above even though it is declared after them.
    /// </summary>
    public const string VanillaCatchPrefix = "V_";

    /// <summary>
    /// Built from Prefix, so this name is MF_CrabToes_Raw.
    /// </summary>
    public const string CrabToesRaw = Prefix + "CrabToes_Raw";
    public const string CrabToesCooked = Prefix + "CrabToes_Cooked";

    public const string LobsterBoiled = Prefix + "Lobster_Boiled";

    public static readonly string[] FishSpecies = { "Mackerel", "Haddock", "Pollack" };
    public static readonly string[] ShellSpecies = { "Lobster", "Crab" };

    /// <summary>Model variants for the fish box fill levels.</summary>
    public static readonly string[] FishBoxFillModels = { "Model_FishBox_Empty", "Model_FishBox_Less", "Model_FishBox_Medium", "Model_FishBox_Full" };

    /// <summary>
    /// Yields the fish first and then the shellfish, each in tiers 1, 2 and 3, so MF_Mackerel_T1
    /// comes first and MF_Crab_T3 last.
    /// </summary>
    public static IEnumerable<string> AllCatchItems()
    {
        foreach (var s in FishSpecies)
            foreach (var tier in new[] { 1, 2, 3 })
                yield return Catch(s, tier);
        foreach (var s in ShellSpecies)
            foreach (var tier in new[] { 1, 2, 3 })
                yield return Catch(s, tier);
    }

    public static string Model(string key) => "Model_" + key;
    public static string Icon(string key) => "Icon_" + key;

    /// <summary>
    /// Accepts only a name that has the MF_ prefix, a tier of 1 to 3 after its last _T, and a
    /// species between the two that is in one of the species lists. On false, the out values can
    /// hold partial results: MF_Haddock_T4 leaves tier at 4, and MF_Cod_T1 fills in both species
    /// and tier.
    /// </summary>
    public static bool TryParseCatch(string prefabName, out string species, out int tier)
    {
        species = null;
        tier = 0;
        if (string.IsNullOrEmpty(prefabName) || !prefabName.StartsWith(Prefix)) return false;
        // The last _T is used, so a species name that contains _T still splits at the tier suffix.
        var i = prefabName.LastIndexOf("_T");
        // This rejects a name that ends in _T with nothing after it.
        if (i < 0 || i + 2 >= prefabName.Length) return false;
        if (!int.TryParse(prefabName.Substring(i + 2), out tier) || tier < 1 || tier > 3) return false;
        species = prefabName.Substring(Prefix.Length, i - Prefix.Length);
        return System.Array.IndexOf(FishSpecies, species) >= 0 || System.Array.IndexOf(ShellSpecies, species) >= 0;
    }
}
