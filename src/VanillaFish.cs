/*
 * Works out which of the game's own fish could live at a point, using the spawn rules the world
 * already defines. Entries reads the first spawn system that has spawn lists. It keeps each
 * spawner whose prefab carries a Fish component and whose item prefab ObjectDB knows, then caches
 * the result. LivingAt samples the ground at a position and keeps each enabled rule whose biome,
 * biome area, altitude, ocean depth and global key all match. Visual builds and caches a
 * render-only copy of a fish item, centred on its mesh bounds.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace IxleLio
{
    internal static class VanillaFish
    {
        /// <summary>
        /// Gives access to SpawnSystem's private static list of instances.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<SpawnSystem>> SpawnSystems =
            AccessTools.StaticFieldRefAccess<List<SpawnSystem>>(
                AccessTools.Field(typeof(SpawnSystem), "m_instances"));

        private sealed class Entry
        {
            public string Item;
            public SpawnSystem.SpawnData Spawn;
        }

        private static List<Entry> _entries;
        private static readonly Dictionary<string, GameObject> Visuals = new Dictionary<string, GameObject>();

        /// <summary>Item prefab names of the Valheim fish whose spawn rules cover this spot.</summary>
        public static List<string> LivingAt(Vector3 pos)
        {
            var result = new List<string>();
            var entries = Entries();
            if (entries.Count == 0 || ZoneSystem.instance == null) return result;
            var checkPos = pos;
            ZoneSystem.instance.GetGroundData(ref checkPos, out _, out var biome, out var biomeArea, out var ocean);
            // Measured from water level, so a sea floor 12 m below gives −12, which the log prints
            // as "bottom 12 m down".
            var altitude = checkPos.y - ZoneSystem.instance.m_waterLevel;
            var depth = ocean != null ? ocean.GetOceanDepth(checkPos) : 0f;
            foreach (var e in entries)
            {
                var s = e.Spawn;
                // Repeats are skipped because several spawners can name the same item.
                if (!s.m_enabled || result.Contains(e.Item)) continue;
                // Biome and biome area are flag masks, and a rule matches when any bit is shared.
                if ((s.m_biome & biome) == 0) continue;
                if ((s.m_biomeArea & biomeArea) == 0) continue;
                if (altitude < s.m_minAltitude || altitude > s.m_maxAltitude) continue;
                // Equal min and max depth means the rule sets no depth limit. Otherwise the spot
                // must be over ocean and within the range.
                if (s.m_minOceanDepth != s.m_maxOceanDepth &&
                    (ocean == null || depth < s.m_minOceanDepth || depth > s.m_maxOceanDepth)) continue;
                if (!string.IsNullOrEmpty(s.m_requiredGlobalKey) &&
                    !ZoneSystem.instance.GetGlobalKey(s.m_requiredGlobalKey)) continue;
                result.Add(e.Item);
            }
            Plugin.Log.LogInfo($"[Net] Valheim fish at {pos.x:F0},{pos.z:F0} ({biome}, bottom {-altitude:F0} m down): " +
                               (result.Count > 0
                                   ? string.Join(", ", result.Select(DisplayName))
                                   : "none"));
            return result;
        }

        private static List<Entry> Entries()
        {
            if (_entries != null) return _entries;
            var list = new List<Entry>();
            var system = SpawnSystems()?.FirstOrDefault(s =>
                s != null && s.m_spawnLists != null && s.m_spawnLists.Count > 0);
            // When no spawn system with lists exists yet, the method returns without caching, so a
            // later call tries again. Once a system is found, the list is cached even if it is
            // empty.
            if (system == null) return list;
            foreach (var group in system.m_spawnLists)
            {
                if (group == null) continue;
                foreach (var spawner in group.m_spawners)
                {
                    var fish = spawner.m_prefab != null ? spawner.m_prefab.GetComponent<Fish>() : null;
                    if (fish == null) continue;
                    // Fish without an ItemDrop of their own name their item on the Fish component.
                    var prefab = spawner.m_prefab.GetComponent<ItemDrop>() != null ? spawner.m_prefab : fish.m_pickupItem;
                    // Items not registered in ObjectDB are dropped, so later lookups by name can
                    // find them.
                    if (prefab == null || ObjectDB.instance == null ||
                        ObjectDB.instance.GetItemPrefab(prefab.name) == null) continue;
                    list.Add(new Entry { Item = prefab.name, Spawn = spawner });
                }
            }
            Plugin.Log.LogInfo($"[Net] {list.Count} Valheim fish spawn rule(s) for nets: " +
                               string.Join(", ", list.Select(e => $"{e.Item} ({e.Spawn.m_biome})").Distinct()));
            _entries = list;
            return list;
        }

        public static string DisplayName(string item)
        {
            var prefab = Util.ItemPrefab(item);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Falls back to the raw prefab name when the item or localization is unavailable. Both
            // paths are lowercased.
            return drop == null || Localization.instance == null
                ? item.ToLowerInvariant()
                : Localization.instance.Localize(drop.m_itemData.m_shared.m_name).ToLowerInvariant();
        }

        public static GameObject Visual(string item)
        {
            // A cached holder is reused unless Unity has destroyed it, in which case it is
            // rebuilt.
            if (Visuals.TryGetValue(item, out var cached) && cached != null) return cached;
            var prefab = Util.ItemPrefab(item);
            if (prefab == null) return null;
            var holder = new GameObject("mf_vanilla_" + item);
            holder.transform.SetParent(PrefabFactory.Holder, false);
            var visual = Object.Instantiate(prefab, holder.transform, false);
            visual.name = item;
            // Scripts are removed in an earlier pass than other components. The second pass then
            // keeps only transforms, mesh filters, renderers and LOD groups.
            Strip(visual, c => c is MonoBehaviour);
            Strip(visual, c => !(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer)
                && !(c is SkinnedMeshRenderer) && !(c is LODGroup));
            // Shifting by the bounds centre puts the middle of the mesh on the holder's origin.
            if (MeshBounds(holder.transform, out var bounds))
                visual.transform.localPosition -= bounds.center;
            Visuals[item] = holder;
            return holder;
        }

        private static void Strip(GameObject root, System.Func<Component, bool> remove)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                var components = t.GetComponents<Component>();
                // Walking backwards means each removal leaves the components still to visit in
                // place.
                for (int i = components.Length - 1; i >= 0; i--)
                    if (components[i] != null && remove(components[i])) Object.DestroyImmediate(components[i]);
            }
        }

        private static bool MeshBounds(Transform root, out Bounds b)
        {
            b = default;
            var any = false;
            var renderers = new List<KeyValuePair<Mesh, Transform>>();
            foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null) renderers.Add(new KeyValuePair<Mesh, Transform>(f.sharedMesh, f.transform));
            foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.sharedMesh != null) renderers.Add(new KeyValuePair<Mesh, Transform>(r.sharedMesh, r.transform));
            foreach (var pair in renderers)
            {
                var mb = pair.Key.bounds;
                // Maps each mesh's local space into the root's space, so every box is measured in
                // one frame.
                var toRoot = root.worldToLocalMatrix * pair.Value.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i = 5 gives
                    // (+, −, +), so values 0 to 7 cover all eight corners of the box.
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = toRoot.MultiplyPoint3x4(corner);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            // Returns false when no mesh was found, and b then stays default.
            return any;
        }
    }
}
