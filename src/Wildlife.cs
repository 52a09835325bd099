/*
 * Defines two kinds of added wildlife and hooks them into the game's spawning. Beach crabs are
 * copies of existing animals: their look, breeding and stats are replaced with a crab model and
 * the values from a CrabSpec. Seabed creatures are built from an empty object carrying
 * SeabedCreature, with one lobster and one crab for each of three tiers. Build returns the prefab
 * for a given name, and GetSpawnList later looks those prefabs up by name through PrefabFactory to
 * make spawn entries. A Harmony postfix on SpawnSystem.Awake attaches one shared spawn list to
 * each spawn system.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IxleLio
{
    /// <summary>
    /// The beach and the seafloor. Two things that share nothing but the coast.
    /// </summary>
    internal static class Wildlife
    {
        /// <summary>
        /// Created once by GetSpawnList and reused for every SpawnSystem.
        /// </summary>
        private static SpawnSystemList _spawnList;

        /// <summary>
        /// Seabed creatures by tier: a lobster and a crab for each of the three tiers.
        /// </summary>
        private static List<SeabedSpec> BuildSeabedSpecs()
        {
            // Each array is indexed by tier minus one. Tier 1 allows 3 at once, spawns every 600 s
            // at 50 % chance and lives 4 to 40 deep; tier 3 allows 1, spawns every 1200 s at 15 %
            // and lives 10 to 80 deep.
            string[] display = { "Small", "Medium", "Large" };
            int[] maxSpawned = { 3, 2, 1 };
            float[] interval = { 600f, 900f, 1200f };
            float[] chance = { 50f, 30f, 15f };
            float[] minDepth = { 4f, 6f, 10f };
            float[] maxDepth = { 40f, 60f, 80f };

            List<SeabedSpec> list = new List<SeabedSpec>();

            for (int tier = 1; tier <= 3; tier++)
            {
                int s = tier - 1;

                SeabedSpec lobster = new SeabedSpec();
                lobster.Name = Ids.SeabedCreature("Lobster", tier);
                lobster.Display = display[s] + " lobster";
                lobster.Species = "Lobster";
                lobster.Tier = tier;
                // Health rises with tier: lobsters have 35, 50 and 65, and the crabs below have
                // 28, 40 and 52.
                lobster.Health = 20f + tier * 15f;
                lobster.Scale = 1f;
                lobster.WalkSpeed = 0.35f;
                lobster.FleeSpeed = 1.2f;
                lobster.GrabItem = Ids.Catch("Lobster", tier);
                lobster.DropItem = Ids.Catch("Lobster", tier);
                lobster.DropMin = 1;
                lobster.DropMax = 1;
                lobster.MinDepth = minDepth[s];
                lobster.MaxDepth = maxDepth[s];
                lobster.MaxSpawned = maxSpawned[s];
                lobster.Interval = interval[s];
                lobster.Chance = chance[s];
                lobster.GroupMin = 1;
                // Tier 3 always spawns alone; lower tiers spawn in groups of one or two.
                lobster.GroupMax = tier == 3 ? 1 : 2;
                list.Add(lobster);

                SeabedSpec crab = new SeabedSpec();
                crab.Name = Ids.SeabedCreature("Crab", tier);
                crab.Display = display[s] + " crab";
                crab.Species = "Crab";
                crab.Tier = tier;
                crab.Health = 16f + tier * 12f;
                crab.Scale = 1.6f;
                crab.WalkSpeed = 0.5f;
                crab.FleeSpeed = 1.5f;
                crab.GrabItem = Ids.Catch("Crab", tier);
                // A grabbed crab gives the whole catch item, while a killed one scatters crab toes
                // in a fixed count for its tier.
                crab.DropItem = Ids.CrabToesRaw;
                crab.DropMin = ItemDefs.CrabToeYield(tier);
                crab.DropMax = ItemDefs.CrabToeYield(tier);
                crab.MinDepth = minDepth[s];
                crab.MaxDepth = maxDepth[s];
                crab.MaxSpawned = maxSpawned[s];
                crab.Interval = interval[s];
                crab.Chance = chance[s];
                crab.GroupMin = 1;
                crab.GroupMax = tier == 3 ? 1 : 2;
                list.Add(crab);
            }
            return list;
        }

        // --- beach crabs -------------------------------------------------------

        private static readonly CrabSpec[] Crabs =
        {
            new CrabSpec { Name = Ids.CrabSmall, Display = "Coastal crab", Template = "Hare",
                Tier = 1, Health = 15f, Width = 0.35f, Speed = 2.2f, RunSpeed = 4f, ViewRange = 8f,
                DropMin = 1, DropMax = 2, MaxSpawned = 3, Interval = 300f, Chance = 40f,
                GroupMin = 1, GroupMax = 3, GroupRadius = 4f },
            new CrabSpec { Name = Ids.CrabLarge, Display = "Large coastal crab", Template = "Hare",
                Tier = 2, Health = 30f, Width = 0.55f, Speed = 2f, RunSpeed = 4f, ViewRange = 9f,
                DropMin = 2, DropMax = 3, MaxSpawned = 2, Interval = 600f, Chance = 25f,
                GroupMin = 1, GroupMax = 2, GroupRadius = 4f },
            new CrabSpec { Name = Ids.CrabGiant, Display = "Giant coastal crab", Template = "Hare",
                Tier = 3, Health = 60f, Width = 0.9f, Speed = 1.8f, RunSpeed = 3.6f, ViewRange = 10f,
                DropMin = 4, DropMax = 5, MaxSpawned = 1, Interval = 1200f, Chance = 10f,
                GroupMin = 1, GroupMax = 1, GroupRadius = 0f },
            new CrabSpec { Name = Ids.CrabSwarm, Display = "Coastal crab swarm", Template = "Neck",
                Tier = 1, Health = 10f, Width = 0.3f, Speed = 2.5f, RunSpeed = 5f, ViewRange = 16f,
                DropMin = 1, DropMax = 1, Hostile = true, MaxSpawned = 6, Interval = 1800f, Chance = 8f,
                GroupMin = 4, GroupMax = 6, GroupRadius = 5f },
        };

        /// <summary>
        /// Six specs: one lobster and one crab for each tier.
        /// </summary>
        private static readonly List<SeabedSpec> Seabed = BuildSeabedSpecs();

        /// <summary>
        /// Settings for one beach crab: the animal it is copied from, its stats, its range of raw
        /// crab toe drops and its spawn rules.
        /// </summary>
        private sealed class CrabSpec
        {
            public string Name;
            public string Display;
            public string Template;
            public int Tier;
            public float Health;
            public float Width;
            public float Speed;
            public float RunSpeed;
            public float ViewRange;
            public int DropMin;
            public int DropMax;
            public bool Hostile;
            public int MaxSpawned;
            public int GroupMin;
            public int GroupMax;
            public float Interval;
            public float Chance;
            public float GroupRadius;
        }

        /// <summary>
        /// Fallbacks tried after a spec's own template; passive ones must carry AnimalAI, hostile
        /// ones MonsterAI.
        /// </summary>
        private static readonly string[] PassiveTemplates = { "Deer" };
        private static readonly string[] HostileTemplates = { "Greyling" };

        /// <summary>
        /// Names of all ten creatures, four beach crabs and then six seabed creatures, in the same
        /// order that Build searches.
        /// </summary>
        public static IEnumerable<string> PrefabNames
        {
            get
            {
                foreach (CrabSpec c in Crabs) yield return c.Name;
                foreach (SeabedSpec s in Seabed) yield return s.Name;
            }
        }

        /// <summary>
        /// Returns null for an unknown name, or when the spec's template or items are unavailable.
        /// </summary>
        public static GameObject Build(string name)
        {
            foreach (CrabSpec c in Crabs)
                if (c.Name == name) return BuildCrab(c);
            foreach (SeabedSpec s in Seabed)
                if (s.Name == name) return BuildSeabed(s);
            return null;
        }

        /// <summary>
        /// The crabs are built from existing wild animals that already have the AI we want: passive ones for the
        /// ordinary crabs, hostile ones for the swarm. The first of each list that is actually a character with
        /// the right kind of AI in this game build is the one used; if none of them are, nothing is built.
        /// </summary>
        private static GameObject FindTemplate(CrabSpec spec)
        {
            // The spec's own template is tried first, then the fallbacks for its kind; the swarm,
            // for example, tries Neck and then Greyling.
            List<string> order = new List<string>();
            order.Add(spec.Template);
            order.AddRange(spec.Hostile ? HostileTemplates : PassiveTemplates);

            foreach (string name in order)
            {
                GameObject original = Util.Vanilla(name);
                // Skips names that don't resolve to a prefab with a Character.
                if (original == null || original.GetComponent<Character>() == null) continue;

                BaseAI ai = original.GetComponent<BaseAI>();
                bool right = spec.Hostile ? ai is MonsterAI : ai is AnimalAI;
                if (!right) continue;

                if (name != spec.Template)
                    Plugin.Log.LogWarning("Wildlife: '" + spec.Template + "' not usable; building " + spec.Name +
                                          " from '" + name + "'.");
                return original;
            }
            return null;
        }

        private static GameObject BuildCrab(CrabSpec spec)
        {
            GameObject original = FindTemplate(spec);
            // Every beach crab drops raw crab toes, so without that item no crab is built.
            GameObject yield = PrefabFactory.Get(Ids.CrabToesRaw);
            if (original == null || yield == null) return null;

            // All later changes apply to this copy under PrefabFactory.Holder, not to the template
            // prefab.
            GameObject prefab = Object.Instantiate(original, PrefabFactory.Holder);
            prefab.name = spec.Name;
            StripTemplateLook(prefab);

            // Keep animating even though the template's renderers are gone.
            foreach (Animator a in prefab.GetComponentsInChildren<Animator>(true))
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // No pets, and no crabs that breed into something else.
            foreach (Tameable t in prefab.GetComponentsInChildren<Tameable>(true))
                Object.DestroyImmediate(t);
            foreach (Procreation p in prefab.GetComponentsInChildren<Procreation>(true))
                Object.DestroyImmediate(p);
            foreach (Growup g in prefab.GetComponentsInChildren<Growup>(true))
                Object.DestroyImmediate(g);

            Character character = prefab.GetComponent<Character>();
            character.m_name = spec.Display;
            // All beach crabs share one group name.
            character.m_group = "MF_CoastalCrabs";
            character.m_health = spec.Health;
            // The swarm joins a monster faction; the other crabs join an animal faction.
            character.m_faction = spec.Hostile ? Character.Faction.ForestMonsters : Character.Faction.AnimalsVeg;
            character.m_speed = spec.Speed;
            character.m_runSpeed = spec.RunSpeed;
            // Walk speed is capped at half of spec.Speed, for example 1.1 for the small crab, but
            // it is never raised above the template's own walk speed.
            character.m_walkSpeed = Mathf.Min(character.m_walkSpeed, spec.Speed * 0.5f);
            character.m_deathEffects = WithoutCorpses(character.m_deathEffects);

            BaseAI ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.m_viewRange = spec.ViewRange;
                if (!spec.Hostile) ai.m_fleeRange = 12f; // scuttle off the bank instead of standing around
            }
            MonsterAI monster = ai as MonsterAI;
            if (monster != null)
            {
                // For the swarm: it ignores player buildings, does not hunt, has an alert range of
                // at most half its view range (8 of 16 m), and gets a CrabLeash.
                monster.m_attackPlayerObjects = false;
                monster.m_alertRange = Mathf.Min(monster.m_alertRange, spec.ViewRange * 0.5f);
                monster.m_enableHuntPlayer = false;
                prefab.AddComponent<CrabLeash>();
            }

            CapsuleCollider col = prefab.GetComponent<CapsuleCollider>();
            if (col != null)
            {
                // The capsule is sized from the width with a 0.15 radius floor. Width 0.35 gives
                // radius 0.15 and height 0.3; width 0.9 gives 0.36 and 0.72. The centre sits at
                // half the height, so the capsule's bottom rests at the root.
                float radius = Mathf.Max(0.15f, spec.Width * 0.4f);
                col.radius = radius;
                col.height = Mathf.Max(radius * 2f, spec.Width * 0.45f);
                col.center = new Vector3(0f, col.height * 0.5f, 0f);
            }

            // The model, without its own colliders; the character's capsule does that job.
            AddVisual(prefab, Ids.Model(Ids.CatchKey("Crab", spec.Tier)), spec.Width, false);

            CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
            if (drop == null) drop = prefab.AddComponent<CharacterDrop>();
            // Replaces whatever the template dropped with one entry that always drops and is not
            // scaled by level.
            drop.m_drops = new List<CharacterDrop.Drop>
            {
                new CharacterDrop.Drop { m_prefab = yield, m_amountMin = spec.DropMin, m_amountMax = spec.DropMax,
                                         m_chance = 1f, m_levelMultiplier = false }
            };

            Plugin.Debug("Built " + spec.Name + " from " + original.name);
            return prefab;
        }

        // --- plumbing shared by all creatures ------------------------------------

        /// <summary>
        /// A creature has to look like a creature. The styling of whatever it was built from does not: its ragdoll
        /// children, level effects and renderers are taken off.
        /// </summary>
        private static void StripTemplateLook(GameObject prefab)
        {
            // A ragdoll on a child object is deleted along with that whole object; one on the root
            // itself is left alone.
            foreach (Ragdoll r in prefab.GetComponentsInChildren<Ragdoll>(true))
            {
                if (r != null && r.gameObject != prefab) Object.DestroyImmediate(r.gameObject);
            }
            foreach (LevelEffects le in prefab.GetComponentsInChildren<LevelEffects>(true))
                Object.DestroyImmediate(le);
            // All renderers are removed, and AddVisual supplies the new look.
            foreach (Renderer rend in prefab.GetComponentsInChildren<Renderer>(true))
                Object.DestroyImmediate(rend);
        }

        /// <summary>The same effect list minus anything that spawns a ragdoll.</summary>
        private static EffectList WithoutCorpses(EffectList list)
        {
            // Builds a new list, so the list passed in is left as it was; a null list gives an
            // empty one.
            List<EffectList.EffectData> keep = new List<EffectList.EffectData>();
            if (list != null && list.m_effectPrefabs != null)
            {
                foreach (EffectList.EffectData d in list.m_effectPrefabs)
                {
                    if (d == null) continue;
                    // Entries whose prefab contains a Ragdoll anywhere are dropped, while entries
                    // with no prefab are kept.
                    if (d.m_prefab != null && d.m_prefab.GetComponentInChildren<Ragdoll>(true) != null) continue;
                    keep.Add(d);
                }
            }
            return new EffectList { m_effectPrefabs = keep.ToArray() };
        }

        /// <summary>
        /// One of our models, attached to the root and scaled so its longest side is <paramref name="longest"/>.
        /// </summary>
        private static GameObject AddVisual(GameObject root, string model, float longest, bool keepCollider)
        {
            // The model is requested at x, y, z proportions of 1 : 0.35 : 0.7 of longest, but the
            // rescale below sets the final size.
            GameObject visual = Object.Instantiate(
                ModAssets.Model(model, new Vector3(longest, longest * 0.35f, longest * 0.7f)), root.transform);
            visual.name = "mf_visual";
            visual.SetActive(true);

            if (!keepCollider)
            {
                foreach (Collider c in visual.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            }

            Bounds b;
            if (PrefabFactory.LocalBounds(visual.transform, out b))
            {
                // Scales uniformly so the largest local bound equals longest: bounds of 2 m with
                // longest 0.5 give a scale of 0.25. Near-zero bounds leave the scale alone.
                float size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                if (size > 0.001f) visual.transform.localScale = Vector3.one * (longest / size);
            }

            CrabScuttle scuttle = visual.AddComponent<CrabScuttle>();
            // The bob amplitude is 5 % of the body length.
            scuttle.m_bob = longest * 0.05f;
            return visual;
        }

        // --- seabed creatures ------------------------------------------------------------

        private sealed class SeabedSpec
        {
            public string Name;
            public string Display;
            public string Species;
            public string GrabItem;
            public string DropItem;
            public int Tier;
            public int DropMin;
            public int DropMax;
            public int MaxSpawned;
            public int GroupMin;
            public int GroupMax;
            public float Health;
            public float Scale;
            public float WalkSpeed;
            public float FleeSpeed;
            public float MinDepth;
            public float MaxDepth;
            public float Interval;
            public float Chance;
        }

        private static GameObject BuildSeabed(SeabedSpec spec)
        {
            GameObject grab = PrefabFactory.Get(spec.GrabItem);
            // Without the item there's nothing to be caught, so it isn't built at all.
            if (grab == null || PrefabFactory.Get(spec.DropItem) == null) return null;

            GameObject prefab = new GameObject(spec.Name);
            prefab.transform.SetParent(PrefabFactory.Holder, false);

            // Persistent network object with synced position and rotation, so the owner's movement
            // in SeabedCreature is shared.
            prefab.AddComponent<ZNetView>().m_persistent = true;
            ZSyncTransform sync = prefab.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;

            // Each tier's model is a step bigger than the one before.
            float bodyLength = spec.Species == "Crab" ? 0.14f + (spec.Tier - 1) * 0.055f
                                                      : 0.3f + (spec.Tier - 1) * 0.1f;
            // Body length by tier is 0.3, 0.4 and 0.5 m for lobsters, and 0.14, 0.195 and 0.25 m
            // for crabs before their 1.6 scale (giving 0.224, 0.312 and 0.4). The model keeps its
            // colliders, since there is no character capsule here.
            AddVisual(prefab, Ids.Model(Ids.CatchKey(spec.Species, spec.Tier)), bodyLength * spec.Scale, true);

            Util.SetLayerRecursive(prefab, Util.GearLayer);

            SeabedCreature sc = prefab.AddComponent<SeabedCreature>();
            // Only these fields come from the spec; flee range, minimum water depth and leash
            // range keep the component's defaults.
            sc.m_displayName = spec.Display;
            sc.m_health = spec.Health;
            sc.m_walkSpeed = spec.WalkSpeed;
            sc.m_fleeSpeed = spec.FleeSpeed;
            sc.m_grabItem = spec.GrabItem;
            sc.m_dropItem = spec.DropItem;
            sc.m_dropMin = spec.DropMin;
            sc.m_dropMax = spec.DropMax;

            // Borrow the Neck's hit and death effects, without its ragdoll.
            Character vanilla = Util.VanillaComponent<Character>("Neck");
            // If Neck isn't found, the component's own empty effect lists stay in place.
            if (vanilla != null)
            {
                sc.m_hitEffects = vanilla.m_hitEffects;
                sc.m_deathEffects = WithoutCorpses(vanilla.m_deathEffects);
            }

            Plugin.Debug("Built " + spec.Name);
            return prefab;
        }

        private static SpawnSystemList GetSpawnList()
        {
            // The list is built once, so the config flags and the set of existing prefabs are read
            // only at that time.
            if (_spawnList != null) return _spawnList;

            GameObject holder = new GameObject("IxleLio_Spawns");
            // Kept across scene loads so the cached reference stays valid.
            Object.DontDestroyOnLoad(holder);
            _spawnList = holder.AddComponent<SpawnSystemList>();

            int crabs = 0, creatures = 0;
            if (Plugin.BeachCrabs.Value)
            {
                foreach (CrabSpec c in Crabs)
                {
                    GameObject prefab = PrefabFactory.Get(c.Name);
                    // A spec whose prefab wasn't built is skipped with a warning, so no entry is
                    // added without a prefab.
                    if (prefab == null)
                    {
                        Plugin.Log.LogWarning("Wildlife: " + c.Name +
                                              " wasn't built (template '" + c.Template + "' missing?); not spawning it.");
                        continue;
                    }
                    _spawnList.m_spawners.Add(CrabSpawn(c, prefab));
                    crabs++;
                }
            }

            if (Plugin.SeabedCreatures.Value)
            {
                foreach (SeabedSpec s in Seabed)
                {
                    GameObject prefab = PrefabFactory.Get(s.Name);
                    if (prefab == null)
                    {
                        Plugin.Log.LogWarning("Wildlife: " + s.Name + " wasn't built; not spawning it.");
                        continue;
                    }
                    _spawnList.m_spawners.Add(SeabedSpawn(s, prefab));
                    creatures++;
                }
            }

            Plugin.Log.LogInfo("Wildlife: spawning " + crabs + " beach crab type(s) and " + creatures +
                               " seabed creature type(s).");
            return _spawnList;
        }

        /// <summary>Beach crabs: on the shore, just above the water line.</summary>
        private static SpawnSystem.SpawnData CrabSpawn(CrabSpec c, GameObject prefab)
        {
            SpawnSystem.SpawnData d = new SpawnSystem.SpawnData();
            d.m_name = c.Name;
            d.m_enabled = true;
            d.m_prefab = prefab;
            // Beach crabs may spawn in three biomes, on open ground between 0.3 and 4 m altitude
            // with at most 25 degrees of tilt.
            d.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Ocean;
            d.m_biomeArea = Heightmap.BiomeArea.Everything;
            d.m_maxSpawned = c.MaxSpawned;
            d.m_spawnInterval = c.Interval;
            d.m_spawnChance = c.Chance;
            d.m_spawnDistance = 20f;
            d.m_groupSizeMin = c.GroupMin;
            d.m_groupSizeMax = c.GroupMax;
            d.m_groupRadius = c.GroupRadius;
            d.m_spawnAtDay = true;
            d.m_spawnAtNight = true;

            d.m_minAltitude = 0.3f;
            d.m_maxAltitude = 4f;
            d.m_maxTilt = 25f;
            d.m_inForest = false;
            d.m_outsideForest = true;
            d.m_huntPlayer = false;
            d.m_groundOffset = 0.3f;
            // Always spawns at level 1.
            d.m_minLevel = 1;
            d.m_maxLevel = 1;
            return d;
        }

        /// <summary>The seafloor, within the creature's ocean depth range.</summary>
        private static SpawnSystem.SpawnData SeabedSpawn(SeabedSpec s, GameObject prefab)
        {
            SpawnSystem.SpawnData d = new SpawnSystem.SpawnData();
            d.m_name = s.Name;
            d.m_enabled = true;
            d.m_prefab = prefab;
            d.m_biome = Heightmap.Biome.Ocean;
            d.m_biomeArea = Heightmap.BiomeArea.Everything;
            d.m_maxSpawned = s.MaxSpawned;
            d.m_spawnInterval = s.Interval;
            d.m_spawnChance = s.Chance;
            d.m_spawnDistance = 0f;
            d.m_groupSizeMin = s.GroupMin;
            d.m_groupSizeMax = s.GroupMax;
            d.m_groupRadius = 4f;
            d.m_spawnAtDay = true;
            d.m_spawnAtNight = true;

            // Only below -2 m altitude, and only where the ocean depth falls within the tier's
            // range, for example 4 to 40 for tier 1.
            d.m_minAltitude = -1000f;
            d.m_maxAltitude = -2f;
            d.m_minOceanDepth = s.MinDepth;
            d.m_maxOceanDepth = s.MaxDepth;
            d.m_maxTilt = 45f;
            d.m_groundOffset = 0.05f;
            d.m_minLevel = 1;
            d.m_maxLevel = 1;
            return d;
        }

        [HarmonyPatch(typeof(SpawnSystem), "Awake")]
        private static class SpawnSystemAwake
        {
            private static void Postfix(SpawnSystem __instance)
            {
                SpawnSystemList list = GetSpawnList();
                // Only a non-empty list is attached, and only once per SpawnSystem.
                if (list != null && list.m_spawners.Count > 0 && !__instance.m_spawnLists.Contains(list))
                    __instance.m_spawnLists.Add(list);
            }
        }
    }
}
