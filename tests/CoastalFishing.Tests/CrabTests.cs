/*
 * Tests the mod's crabs. A swarm crab that follows a player too far from home gives up, walks
 * back, calms down and is freed again by being hit, and this leash state is read through the
 * mf_crabs command. Its state lives in its ZDO, so another object made on that ZDO reports the
 * same state. The built prefabs are checked for their stats, AI, effects, visuals and drops. The
 * spawn list shrinks or disappears as the BeachCrabs and SeabedCreatures settings are turned off,
 * and the spawn command puts crabs out.
 */
using System.Linq;
using HarmonyLib;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class CrabTests : HostTest
    {
        /// <summary>
        /// The last line of mf_crabs, holding the crab's state after a colon, such as ": Free, ".
        /// </summary>
        private static string Leash() => RunCommand("mf_crabs").Last();

        /// <summary>
        /// Deals plain damage at the target's position, with the player as attacker, so the crab's
        /// reaction to being hit can be checked.
        /// </summary>
        private static void Hit(Character target, Player from, float damage)
        {
            var hit = new HitData { m_point = target.transform.position };
            hit.m_damage.m_damage = damage;
            hit.SetAttacker(from);
            target.Damage(hit);
        }

        [Fact]
        public void SwarmCrabGivesUpWalksHomeCalmsDownAndIsFreeAgain()
        {
            // The crab starts 5 m east of the player and has it as its target after one second.
            var p = Game.SpawnPlayer(new Vector3(-20f, 34f, 0f));
            var crab = Object.Instantiate(ZNetScene.instance.GetPrefab(Ids.CrabSwarm), new Vector3(-15f, 34f, 0f), Quaternion.identity)
                .GetComponent<Character>();
            Run(1f);
            Assert.Same(p, crab.GetComponent<MonsterAI>().GetTargetCreature());
            Assert.Contains(": Free, ", Leash());

            // The player runs off west, faster than the crab: past CrabLeashDistance from home it gives up.
            GameCamera.instance.transform.rotation = Quaternion.LookRotation(Vector3.left);
            ZInput.SetButton("Forward", true);
            ZInput.SetButton("Run", true);
            Run(8f);
            ZInput.ReleaseAll();
            Assert.Contains(": Returning ", Leash());
            Assert.Null(crab.GetComponent<MonsterAI>().GetTargetCreature());
            // A hit while the crab is returning does not make it take the player as its target
            // again.
            Hit(crab, p, 1f);
            Run(0.1f);
            Assert.Null(crab.GetComponent<MonsterAI>().GetTargetCreature());

            Run(30f);
            Assert.Contains(": Calm ", Leash());
            // Even with the player 3 m away for five seconds, the calm crab picks no target.
            p.transform.position = crab.transform.position + new Vector3(-3f, 0f, 0f);
            Run(5f);
            Assert.Null(crab.GetComponent<MonsterAI>().GetTargetCreature());

            // Its state lives in its ZDO: another copy on the same ZDO carries on.
            var again = ZNetScene.instance.CreateObject(crab.GetComponent<ZNetView>().GetZDO());
            // Only the text after the first colon is compared, so the leading part of the two
            // lines may differ.
            Assert.Equal(Leash().Split(':')[1], again.GetComponent<CrabLeash>().Describe(p.transform.position).Split(':')[1]);
            ZNetScene.instance.Destroy(again);

            // Hitting the calm crab sets it free again, and it targets the attacker.
            Hit(crab, p, 1f);
            Run(0.1f);
            Assert.Contains(": Free, ", Leash());
            Assert.Same(p, crab.GetComponent<MonsterAI>().GetTargetCreature());
        }

        [Fact]
        public void BuiltCrabsAndTheirClaws()
        {
            var swarm = ZNetScene.instance.GetPrefab(Ids.CrabSwarm);
            var c = swarm.GetComponent<Character>();
            Assert.Equal(("Coastal crab swarm", 10f, Character.Faction.ForestMonsters, 2.5f, 5f),
                (c.m_name, c.m_health, c.m_faction, c.m_speed, c.m_runSpeed));
            Assert.Equal(16f, swarm.GetComponent<MonsterAI>().m_viewRange);
            Assert.NotNull(swarm.GetComponent<CrabLeash>());
            Assert.Equal(new[] { "vfx_neck_death" }, c.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab.name));
            // Every renderer, inactive ones included, has the child mf_visual as its parent.
            Assert.Equal(new[] { "mf_visual" }, swarm.GetComponentsInChildren<Renderer>(true).Select(r => r.transform.parent.name).Distinct());
            Assert.NotNull(swarm.transform.Find("mf_visual").GetComponent<CrabScuttle>());

            var giant = ZNetScene.instance.GetPrefab(Ids.CrabGiant);
            Assert.IsType<AnimalAI>(giant.GetComponent<BaseAI>());
            Assert.Equal(12f, giant.GetComponent<BaseAI>().m_fleeRange);
            // The radius is compared to 3 decimal places.
            Assert.Equal(0.36f, giant.GetComponent<CapsuleCollider>().radius, 3);
            var drop = giant.GetComponent<CharacterDrop>().m_drops.Single();
            Assert.Equal((Ids.CrabToesRaw, 4, 5), (drop.m_prefab.name, drop.m_amountMin, drop.m_amountMax));

            var p = Game.SpawnPlayer(new Vector3(-20f, 34f, 0f));
            var crab = Object.Instantiate(giant, new Vector3(-18f, 34f, 0f), Quaternion.identity).GetComponent<Character>();
            // The crab is gone after 0.1 s; Unity's bool conversion is false for a destroyed
            // object.
            Hit(crab, p, 100f);
            Run(0.1f);
            Assert.False(crab);
            // Dropped claws are found by name prefix, and their count must lie in the drop's range
            // of 4 to 5.
            int claws = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith(Ids.CrabToesRaw));
            Assert.InRange(claws, 4, 5);
        }

        [Fact]
        public void SpawnListFollowsTheSettingsAndTheSpawnCommandPutsCrabsOut()
        {
            // The private static _spawnList is set to null so that the next StartGame builds the
            // list again from the settings.
            var spawnList = AccessTools.Field(typeof(Wildlife), "_spawnList");
            var instances = AccessTools.StaticFieldRefAccess<System.Collections.Generic.List<SpawnSystem>>(AccessTools.Field(typeof(SpawnSystem), "m_instances"));
            // The mod's list is looked up by name on the last SpawnSystem created, so it follows
            // each restart.
            SpawnSystemList Mod() => instances().Last().m_spawnLists.SingleOrDefault(l => l.name == "IxleLio_Spawns");
            Assert.Equal(10, Mod().m_spawners.Count);
            var beach = Mod().m_spawners.Single(s => s.m_name == Ids.CrabSmall);
            Assert.Equal((0.3f, 4f), (beach.m_minAltitude, beach.m_maxAltitude));
            Assert.Equal(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Ocean, beach.m_biome);

            try
            {
                Plugin.BeachCrabs.Value = false;
                spawnList.SetValue(null, null); // what a restart of the game clears
                Game.ResetScene();
                Game.StartGame();
                // Without beach crabs 6 of the 10 spawners remain, all of them seabed ones; with
                // both settings off the list is missing.
                Assert.Equal(6, Mod().m_spawners.Count);
                Assert.All(Mod().m_spawners, s => Assert.StartsWith("MF_Seabed", s.m_name));
                Plugin.SeabedCreatures.Value = false;
                spawnList.SetValue(null, null);
                Game.ResetScene();
                Game.StartGame();
                Assert.Null(Mod());
            }
            finally
            {
                // Settings and the cached list are restored even after a failure, so later tests
                // rebuild the list with both settings on.
                Plugin.BeachCrabs.Value = Plugin.SeabedCreatures.Value = true;
                spawnList.SetValue(null, null);
            }

            Game.SpawnPlayer(new Vector3(-20f, 34f, 0f));
            while (RunCommand("devcommands").Last() != "Dev commands: True") { }
            RunCommand("spawn MF_CoastalCrab_Swarm 4");
            Run(0.5f);
            // Unity's null check leaves out destroyed crabs, so exactly the four spawned are
            // counted.
            Assert.Equal(4, CrabLeash.All.Count(c => c != null));
        }
    }
}
