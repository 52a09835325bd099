/*
 * Checks cleaning at the prep table. Use or a hotbar key turns whole fish into fillets and crabs
 * into raw toes, with the yield set by tier, and holding Use keeps cleaning. Items the table
 * cannot clean are refused, and so are results that will not fit, leaving the inventory unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class PrepTableTests : HostTest
    {
        /// <summary>
        /// Spawns the table and a player 1.5 m away, aiming at it.
        /// </summary>
        private static Player AtTable()
        {
            var table = Object.Instantiate(ZNetScene.instance.GetPrefab(Ids.PrepTable), new Vector3(-2f, 34f, 0f), Quaternion.identity);
            var p = Game.SpawnPlayer(new Vector3(-3.5f, 34f, 0f));
            Aim(p, table.transform.position + Vector3.up * 0.8f);
            return p;
        }

        private static Dictionary<string, int> Items(Player p) => p.GetInventory().GetAllItems()
            .GroupBy(i => i.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

        [Fact]
        public void UseCleansWholeFishAndCrabsHoldingKeepsGoing()
        {
            var p = AtTable();
            Give(p, "MF_Lobster_T1", 1);
            Give(p, "MF_Mackerel_T2", 2);
            Give(p, "MF_Crab_T3", 1);
            Press("Use");
            Assert.Equal("4 x Mackerel fillet", Messages.Last());
            // Holding Use for 1.2 s cleans the second mackerel and the tier 3 crab but leaves the
            // lobster: 4 + 4 fillets and 5 toes.
            ZInput.SetButton("Use", true);
            Run(1.2f);
            ZInput.ReleaseAll();
            Assert.Equal(new Dictionary<string, int> { ["MF_Lobster_T1"] = 1, ["MF_Mackerel_Fillet"] = 8, ["MF_CrabToes_Raw"] = 5 }, Items(p));
            Press("Use");
            Assert.Equal("Bring whole fish or crabs to clean.", Messages.Last());
        }

        [Fact]
        public void YieldsByTierHotbarItemsAndNoRoom()
        {
            var p = AtTable();
            // Tier sets the yield: a tier 1 pollack gives 2 fillets, a tier 3 haddock 7, and crabs
            // give 2 or 3 toes.
            foreach (var (item, result, amount) in new[] { ("MF_Pollack_T1", "MF_Pollack_Fillet", 2), ("MF_Haddock_T3", "MF_Haddock_Fillet", 7),
                         ("MF_Crab_T1", "MF_CrabToes_Raw", 2), ("MF_Crab_T2", "MF_CrabToes_Raw", 3) })
            {
                p.GetInventory().GetAllItems().Clear();
                Give(p, item, 1);
                Press("Hotbar1");
                Assert.Equal(new Dictionary<string, int> { [result] = amount }, Items(p));
            }
            // After the last round the slot holds crab toes, which are not whole, so this press is
            // refused.
            Press("Hotbar1");
            Assert.Equal("You can only clean whole fish and crabs here.", Messages.Last());

            p.GetInventory().GetAllItems().Clear();
            Give(p, "MF_Mackerel_T1", 2);
            Give(p, "Wood", 31 * 50);
            Press("Use");
            Assert.Equal("No room for the fillets.", Messages.Last());
            Assert.Equal(2, Items(p)["MF_Mackerel_T1"]);
        }
    }
}
