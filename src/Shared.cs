/*
 * Static helpers shared by the crab, fishing and placement code. Util hashes strings into stable
 * integer keys, resolves prefabs and items by name, lazily builds physics layer masks, shows HUD
 * messages, and reaches into private Character and Humanoid members through Harmony delegates to
 * turn the player and free or restore the hands. FreeHands and RestoreHands are meant as a pair:
 * the hook returned by the first is what the second puts back. Water turns liquid and terrain
 * queries into a surface level, a depth, a seabed point and a distance to shore. CheckDeploySpot
 * combines depth and shore distance into one placement test that explains any failure on screen.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleLio
{
    // ---------------------------------------------------------------
    // Shared helpers: hashing, prefab lookup, layers, player hands
    // ---------------------------------------------------------------
    internal static class Util
    {
        /// <summary>
        /// Masks are built on first use; 0 means not yet built, so a mask whose layers all fail to
        /// resolve is rebuilt on every read.
        /// </summary>
        private static int _placeMask;
        private static int _solidMask;
        private static int _terrainMask;
        private static int _vehicleMask;

        public const string KeyUse = "$KEY_Use";
        public const string KeyAltUse = "$KEY_AltPlace + $KEY_Use";

        /// <summary>
        /// Holds only successful lookups; names that were not found are searched again on every
        /// call.
        /// </summary>
        private static readonly Dictionary<string, GameObject> VanillaCache =
            new Dictionary<string, GameObject>();

        /// <summary>
        /// Written by Face together with SetLookDir so the stored yaw and the look direction agree.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Character, Quaternion> LookYawRef =
            AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");

        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        /// <summary>
        /// Private members are bound once into delegates so each call avoids reflection.
        /// </summary>
        private static readonly Func<Character, bool> TakeInputFn =
            AccessTools.MethodDelegate<Func<Character, bool>>(
                AccessTools.Method(typeof(Character), "TakeInput"));

        private static readonly Action<Humanoid, bool, bool> ShowHandItemsFn =
            AccessTools.MethodDelegate<Action<Humanoid, bool, bool>>(
                AccessTools.Method(typeof(Humanoid), "ShowHandItems"));

        /// <summary>
        /// Deterministic hash that depends only on the characters, so ZDO keys match across
        /// sessions and machines. Even-indexed characters feed h1 and odd-indexed ones feed h2,
        /// both in a shift-and-add-then-xor pattern, and arithmetic wraps on overflow.
        /// </summary>
        public static int StableHash(string str)
        {
            int h1 = 5381;
            int h2 = h1;
            // A '\0' ends the string early; for "abc", 'a' and 'c' go to h1, 'b' to h2, and the
            // loop breaks after 'c' because it is the last index.
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                    break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }

            return h1 + (h2 * 1566083941);
        }

        /// <summary>
        /// Prefab name of an instance: everything before the first "(" (such as
        /// Unity's "(Clone)" suffix), trimmed.
        /// </summary>
        public static string PrefabName(GameObject go)
        {
            if (go == null) return string.Empty;
            string name = go.name;
            // Only a "(" after the first character cuts the name: "Crab(Clone)" and "Crab (1)"
            // both give "Crab", while "(x)" is kept whole.
            int idx = name.IndexOf('(');
            return (idx > 0 ? name.Substring(0, idx) : name).Trim();
        }

        public static void Center(string msg)
        {
            // Does nothing when the HUD does not exist yet, such as before a world is loaded.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, msg,
                                             0, null);
        }

        public static void TopLeft(string msg)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, msg,
                                             0, null);
        }

        /// <summary>
        /// Game time in seconds: ZNet.GetTimeSeconds() while ZNet exists,
        /// UnityEngine.Time otherwise.
        /// </summary>
        public static double Now =>
            ZNet.instance != null ? ZNet.instance.GetTimeSeconds()
                                  : Time.timeAsDouble;

        public static int PlaceMask
        {
            get
            {
                if (_placeMask == 0)
                    _placeMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                                                   "piece", "terrain", "vehicle");
                return _placeMask;
            }
        }

        public static int TerrainMask
        {
            get
            {
                if (_terrainMask == 0)
                    _terrainMask = LayerMask.GetMask("terrain");
                return _terrainMask;
            }
        }

        public static int VehicleMask
        {
            get
            {
                if (_vehicleMask == 0)
                    _vehicleMask = LayerMask.GetMask("vehicle");
                return _vehicleMask;
            }
        }

        public static int SolidMask
        {
            get
            {
                if (_solidMask == 0)
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "terrain",
                                                        "vehicle", "piece");
                return _solidMask;
            }
        }

        /// <summary>
        /// NameToLayer returns -1 when the layer is missing, which SetLayerRecursive treats as
        /// "leave the layers alone".
        /// </summary>
        public static int GearLayer => LayerMask.NameToLayer("piece_nonsolid");

        public static void SetLayerRecursive(GameObject go, int layer)
        {
            if (layer < 0) return;
            // Passing true includes inactive children, and the result contains the root itself, so
            // the whole hierarchy changes.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
        }

        /// <summary>
        /// Finds a game prefab by name: ObjectDB items first, then ZNetScene prefabs,
        /// then any loaded root object with a ZNetView. Hits are cached.
        /// </summary>
        public static GameObject Vanilla(string name)
        {
            // A destroyed Unity object compares equal to null, so a stale cache entry falls
            // through to a fresh search.
            if (VanillaCache.TryGetValue(name, out GameObject cached) && cached != null)
                return cached;

            GameObject found = null;
            if (ObjectDB.instance != null)
                found = ObjectDB.instance.m_items.Find(g => g != null && g.name == name);

            if (found == null)
            {
                ZNetScene scene = ZNetScene.instance != null
                    ? ZNetScene.instance
                    : UnityEngine.Object.FindAnyObjectByType<ZNetScene>();
                if (scene != null)
                    found = scene.m_prefabs.Find(g => g != null && g.name == name);
            }

            if (found == null)
            {
                // Last resort that scans every loaded GameObject, including inactive prefabs, and
                // accepts only a root object that has a ZNetView.
                foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (go.name == name && go.transform.parent == null
                        && go.GetComponent<ZNetView>() != null)
                    {
                        found = go;
                        break;
                    }
                }
            }

            if (found != null)
                VanillaCache[name] = found;
            return found;
        }

        public static T VanillaComponent<T>(string prefab) where T : Component
        {
            GameObject go = Vanilla(prefab);
            // Looks on the prefab root first and then its children, including inactive ones.
            return go != null ? go.GetComponentInChildren<T>(true) : default(T);
        }

        public static GameObject ItemPrefab(string name)
        {
            if (ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab != null)
                    return prefab;
            }

            // Used when ObjectDB is missing or does not know the name.
            return PrefabFactory.Get(name);
        }

        public static string ItemPrefabName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
                return string.Empty;
            // Items are identified by their drop prefab's name, which is what IsEquipped and
            // FreeHands compare against.
            return item.m_dropPrefab.name;
        }

        public static bool IsEquipped(Player player, string prefabName)
        {
            if (player == null || player.GetInventory() == null)
                return false;

            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                if (ItemPrefabName(item) == prefabName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the item to the player's inventory, or drops it in front of the player
        /// when it does not fit. Returns true only when it went into the inventory.
        /// </summary>
        public static bool GiveOrDrop(Player player, string prefabName, int amount = 1)
        {
            GameObject prefab = ItemPrefab(prefabName);
            if (prefab == null || player == null)
                return false;

            Inventory inventory = player.GetInventory();
            // Tries the inventory first; if the whole amount cannot be added, every unit is
            // dropped instead.
            if (inventory.CanAddItem(prefab, amount) && inventory.AddItem(prefab, amount))
                return true;

            // One instance per unit, stacked so they do not spawn inside each other: for amount 3
            // they appear 0.6, 0.8 and 1.0 m up, 0.6 m in front of the player.
            for (int i = 0; i < amount; i++)
            {
                Vector3 pos = player.transform.position + player.transform.forward * 0.6f
                              + Vector3.up * (0.6f + i * 0.2f);
                UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            }

            Center("Inventory full - dropped at your feet.");
            // Returns false here even though the items exist in the world.
            return false;
        }

        public static Animator GetAnimator(Character c) =>
            c != null ? AnimatorRef.Invoke(c) : null;

        /// <summary>Turns the player to face <paramref name="dir"/> (flattened).</summary>
        public static void Face(Player p, Vector3 dir)
        {
            // Flattening happens before the length check, so a direction that is straight up or
            // down is ignored.
            dir.y = 0f;
            if (p == null || dir.sqrMagnitude < 0.0001f)
                return;

            dir.Normalize();
            FishingAnimator anim = p.GetComponent<FishingAnimator>();
            if (anim != null)
                anim.LockedFacing = Quaternion.LookRotation(dir);
            // While locked, the animator owns the facing and the player's look yaw is left
            // unchanged.
            if (anim != null && anim.IsLocked)
                return;

            // Both the private yaw and SetLookDir are set so the body and the look direction turn
            // together.
            LookYawRef.Invoke(p) = Quaternion.LookRotation(dir);
            p.SetLookDir(dir, 0.25f);
        }

        public static string Localize(string text)
        {
            if (Localization.instance == null || string.IsNullOrEmpty(text))
                return text;
            return Localization.instance.Localize(text);
        }

        public static string KeyHint(string keys, string action) =>
            "[<color=yellow><b>" + keys + "</b></color>] " + action;

        public static bool TakeInput(Player p) => p != null && TakeInputFn.Invoke(p);

        public static void ShowHandItems(Player p)
        {
            if (p != null)
                ShowHandItemsFn.Invoke(p, false, true);
        }

        /// <summary>
        /// Unequips the boat hook (if held) and hides the hand items. Returns the hook
        /// so <see cref="RestoreHands"/> can put it back.
        /// </summary>
        public static ItemDrop.ItemData FreeHands(Player p)
        {
            if (p == null || p.GetInventory() == null)
                return null;

            ItemDrop.ItemData hook = null;
            // If more than one equipped item matches, the last one found is the one unequipped and
            // returned.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
            {
                if (ItemPrefabName(item) == Ids.BoatHook)
                    hook = item;
            }

            // The hook is unequipped before the hands are hidden.
            if (hook != null)
                p.UnequipItem(hook, false);

            p.HideHandItems(false, true);
            return hook;
        }

        public static void RestoreHands(Player p, ItemDrop.ItemData hook)
        {
            if (p == null)
                return;

            ShowHandItems(p);
            // Re-equips only a hook that is still in the inventory, is not already equipped, and
            // belongs to a living player.
            if (hook != null && !hook.m_equipped && p.GetInventory() != null
                && p.GetInventory().ContainsItem(hook) && !p.IsDead())
            {
                // With no FishingAnimator the null-conditional gives null, so the hook is
                // re-equipped; while something is carried, it stays unequipped.
                if (p.GetComponent<FishingAnimator>()?.Carried == null)
                    p.EquipItem(hook, false);
            }
        }
    }

    // ---------------------------------------------------------------
    // Water probing
    // ---------------------------------------------------------------
    internal static class Water
    {
        /// <summary>
        /// Water surface height at <paramref name="p"/>, from the game's liquid query,
        /// falling back to the zone water level when there is none.
        /// </summary>
        public static float Level(Vector3 p)
        {
            // A result below -1000 is treated as no liquid found at this point.
            float level = Floating.GetLiquidLevel(p, 1f, LiquidType.Water);
            if (level < -1000f && ZoneSystem.instance != null)
                level = ZoneSystem.instance.m_waterLevel;
            // If ZoneSystem is missing, the very low no-liquid value is returned unchanged.
            return level;
        }

        /// <summary>Upward depth below the water surface at <paramref name="p"/>.</summary>
        public static float Depth(Vector3 p)
        {
            float surface = Level(p);

            // Casts only against terrain, from 1 m above the surface straight down for up to 600
            // m.
            if (Physics.Raycast(new Vector3(p.x, surface + 1f, p.z), Vector3.down,
                                out RaycastHit hit, 600f,
                                Util.TerrainMask, QueryTriggerInteraction.Ignore))
            {
                // Clamped so that ground above the surface reads as 0 depth: a surface at 30 and
                // ground at 22 give 8 m.
                return Mathf.Max(0f, surface - hit.point.y);
            }

            return 100f; // no ground hit while over water => deep ocean
        }

        /// <summary>Seabed height below <paramref name="p"/>.</summary>
        public static Vector3 SeabedBelow(Vector3 p)
        {
            float surface = Level(p);

            if (Physics.Raycast(new Vector3(p.x, surface + 1f, p.z), Vector3.down,
                                out RaycastHit hit, 600f,
                                Util.TerrainMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }

            // With no ground hit, a point 30 m below the surface stands in for the seabed.
            return new Vector3(p.x, surface - 30f, p.z);
        }

        /// <summary>
        /// Horizontal distance to shore, measured with a ring of 16 terrain rays from a
        /// point a little above the surface.
        /// </summary>
        public static float ShoreDistance(Vector3 p, float maxDistance = 60f)
        {
            float surface = Level(p);
            // The origin sits 0.5 m above the water so that the horizontal rays hit terrain rising
            // out of the water.
            Vector3 origin = new Vector3(p.x, surface + 0.5f, p.z);
            float best = maxDistance;

            for (int i = 0; i < 16; i++)
            {
                // Sixteen steps of 22.5 degrees cover the full circle; land lying between two rays
                // is not detected.
                Vector3 dir = (Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward);

                if (Physics.Raycast(origin, dir, out RaycastHit hit, maxDistance,
                                    Util.TerrainMask, QueryTriggerInteraction.Ignore))
                {
                    best = Mathf.Min(best, hit.distance);
                }
            }

            // Equals maxDistance when no ray hits, so the result is capped at maxDistance.
            return best;
        }

        /// <summary>Shared placement validity test (depth + shore distance).</summary>
        public static bool CheckDeploySpot(Vector3 p, float minDepth, string what)
        {
            // Depth is checked first, so a spot that is both too shallow and too close to shore
            // reports only the depth.
            float depth = Depth(p);
            if (depth < minDepth)
            {
                Util.Center($"Too shallow for the {what} ({depth:F1} m, needs {minDepth:F0} m).");
                return false;
            }

            // With the 60 m cap, this passes only when no ray hits terrain closer than
            // MinShoreDistance.
            if (ShoreDistance(p, 60f) < Plugin.MinShoreDistance.Value)
            {
                Util.Center($"Too close to shore for the {what} - sail further out.");
                return false;
            }

            return true;
        }
    }
}
