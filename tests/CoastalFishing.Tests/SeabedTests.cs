/*
 * Tests seabed creatures in a hosted game world. Put spawns a creature prefab and steps the
 * simulation so it settles. Each test then drives player input or direct damage, and checks the
 * messages, inventory, health stored on the network object and item drops. Tests share the host
 * helpers Run, Aim and Press, and run the clock briefly before asserting that a creature was
 * destroyed.
 */
using System.Linq;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class SeabedTests : HostTest
    {
        /// <summary>
        /// Steps the clock 0.1 s after instantiating so the creature's startup has run before
        /// callers read it; the first test spawns at y 25 and expects y 10 afterwards.
        /// </summary>
        private static SeabedCreature Put(string name, Vector3 at)
        {
            var c = Object.Instantiate(ZNetScene.instance.GetPrefab(name), at, Quaternion.identity).GetComponent<SeabedCreature>();
            Run(0.1f);
            return c;
        }

        [Fact]
        public void GrabbingPutsTheCatchInTheInventoryUnlessItIsFull()
        {
            var lobster = Put(Ids.SeabedCreature("Lobster", 2), new Vector3(60f, 25f, 0f));
            Assert.Equal(10f, lobster.transform.position.y, 3);
            var p = Game.SpawnPlayer(new Vector3(58.5f, 10f, 0f));
            // Adds 32 * 50 = 1600 wood, which fills the inventory here, so the first grab fails
            // and the lobster stays.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 32 * 50);
            Aim(p, lobster.transform.position + Vector3.up * 0.03f);
            Press("Use");
            Assert.Equal("No room in your inventory.", Messages.Last());
            Run(0.1f);
            Assert.True(lobster);

            // Emptying the item list directly frees the inventory, so the second grab succeeds.
            p.GetInventory().GetAllItems().Clear();
            Aim(p, lobster.transform.position + Vector3.up * 0.03f);
            Press("Use");
            Assert.Equal("Caught a medium lobster.", Messages.Last());
            Assert.Equal("MF_Lobster_T2", p.GetInventory().GetAllItems().Single().m_dropPrefab.name);
            Run(0.1f);
            Assert.False(lobster);
        }

        [Fact]
        public void HitsWearItDownUntilItDiesAndDropsItsYield()
        {
            var crab = Put(Ids.SeabedCreature("Crab", 3), new Vector3(60f, 25f, 0f));
            var p = Game.SpawnPlayer(new Vector3(50f, 10f, 0f));
            var hit = new HitData { m_point = crab.transform.position };
            hit.m_damage.m_slash = 20f;
            hit.SetAttacker(p);
            crab.Damage(hit);
            // This tier starts at 52 health, so one 20 slash hit leaves 32 in the stored value.
            Assert.Equal(52f - 20f, crab.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 0f));
            Assert.Equal(20f, DamageText.instance.m_shown.Last().damage);
            Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "vfx_HitSparks(Clone)");
            var from = Vector3.Distance(crab.transform.position, p.transform.position);
            // After one second the hit crab should have moved away from its attacker.
            Run(1f);
            Assert.True(Vector3.Distance(crab.transform.position, p.transform.position) > from);

            // The next hits leave 12 and then -8 health, so the crab dies and leaves five raw crab
            // toe drops.
            crab.Damage(hit);
            crab.Damage(hit);
            Run(0.1f);
            Assert.False(crab);
            Assert.Equal(5, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith(Ids.CrabToesRaw)));
        }

        [Fact]
        public void ItWandersInDeepEnoughWaterNearHomeAndFleesFromPlayers()
        {
            var crab = Put(Ids.SeabedCreature("Crab", 1), new Vector3(12.5f, 28f, 0f));
            var home = crab.transform.position;
            // Tracks the smallest x and the farthest distance from home over 300 one-second steps;
            // an x below 12 means it walked onto the beach.
            float west = home.x, far = 0f;
            for (int i = 0; i < 300; i++)
            {
                Run(1f);
                west = Mathf.Min(west, crab.transform.position.x);
                far = Mathf.Max(far, Vector3.Distance(home, crab.transform.position));
            }
            Assert.True(west >= 12f, "walked onto the beach");
            Assert.True(far > 1f && far < 35f);

            var lobster = Put(Ids.SeabedCreature("Lobster", 1), new Vector3(60f, 25f, 0f));
            // The player starts 1.5 m west, so a gap above 5 m after five seconds means the
            // lobster fled.
            var p = Game.SpawnPlayer(lobster.transform.position + new Vector3(-1.5f, 0f, 0f));
            Run(5f);
            Assert.True(Vector3.Distance(lobster.transform.position, p.transform.position) > 5f, "fled at its flee speed");
        }
    }
}
