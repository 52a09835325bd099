/*
 * Tests the fish box. Alt+Use on gear holding a catch sorts the catch into the box placed on the
 * same boat, turning catch names into items with the MF_ prefix. Sorting ends early when the
 * player blocks, when the box fills up or when the box is open. Use opens the box as a chest,
 * alt+Use carries it, and a box holding fish cannot be packed. Children fill0 to fill3 show how
 * full the box is.
 */
using System.Collections.Generic;
using System.Linq;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class FishBoxTests : HostTest
    {
        /// <summary>
        /// Places gear of the given prefab at a point in the Karve's frame, bound to the Karve.
        /// </summary>
        private static T Place<T>(string prefab, Vector3 local) where T : GearBase
        {
            var gear = Object.Instantiate(PrefabFactory.Get(prefab)).GetComponent<T>();
            gear.PlaceAt(Karve.transform.TransformPoint(local), Karve.transform.rotation, Karve);
            return gear;
        }

        /// <summary>
        /// Adds up stack sizes by drop prefab name, so split stacks count as one entry.
        /// </summary>
        private static Dictionary<string, int> Contents(FishBoxGear box) => box.Container.GetInventory().GetAllItems()
            .GroupBy(i => i.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

        /// <summary>
        /// Frames run first, then the camera aims 0.2 m above the gear and Left Shift + E starts
        /// the sorting.
        /// </summary>
        private static void SortFrom(Player p, GearBase gear)
        {
            Run(0.3f);
            Aim(p, gear.transform.position + Vector3.up * 0.2f);
            Press("AltPlace", "Use");
        }

        [Fact]
        public void CatchIsSortedIntoThePlacedBoxWhichFillsUp()
        {
            var p = OnKarve();
            var box = Place<FishBoxGear>(Ids.FishBoxGear, new Vector3(-0.8f, 0.6f, -1f));
            var pot = Place<LobsterPotGear>(Ids.LobsterPotGear, new Vector3(0.8f, 0.6f, -2f));
            CatchList.Set(pot.Zdo, Enumerable.Repeat("Lobster_T1", 7).Concat(Enumerable.Repeat("Crab_T2", 3)).ToList());
            SortFrom(p, pot);
            // Six seconds let all ten caught items move into the box.
            Run(6f);
            Assert.Equal(new Dictionary<string, int> { ["MF_Lobster_T1"] = 7, ["MF_Crab_T2"] = 3 }, Contents(box));
            Assert.Empty(CatchList.Get(pot.Zdo));
            Assert.Equal("Catch sorted into the fish box.", Messages.Last());
            Assert.Contains("10 fish", box.GetHoverText());

            // Use opens it as a chest; an open box takes no catch.
            Aim(p, box.transform.position + Vector3.up * 0.2f);
            Press("Use");
            Assert.True(InventoryGui.IsVisible());
            Assert.True(box.Container.IsInUse());
            InventoryGui.instance.Hide();

            // Holding fish, it stays out of the cart.
            Assert.False(box.CanPack(p, out var why));
            Assert.Equal("Empty the fish box first.", why);

            // alt+Use carries it like the other gear.
            Run(0.2f);
            Press("AltPlace", "Use");
            Run(3f);
            Assert.Same(box, p.GetComponent<FishingAnimator>().Carried);
        }

        [Fact]
        public void BlockFullAndOpenBoxesEndTheSorting()
        {
            var p = OnKarve();
            var box = Place<FishBoxGear>(Ids.FishBoxGear, new Vector3(-0.8f, 0.6f, -1f));
            var net = Place<GillNetGear>(Ids.GillNetGear, new Vector3(0.8f, 0.6f, -2f));
            CatchList.Set(net.Zdo, Enumerable.Repeat("Haddock_T1", 9).ToList());
            SortFrom(p, net);
            // Holding Block stops the sorting: after 5 of the 9 fish, 4 stay in the net.
            ZInput.SetButton("Block", true);
            Run(3f);
            ZInput.ReleaseAll();
            Assert.Equal("4 left in the gill net.", Messages.Last());
            Assert.Equal(5, box.Count);

            // With the 5 haddock already stored this makes 148; the box holds 150, so 2 more move
            // and 2 stay in the net.
            box.Store("MF_Pollack_T3", 140);
            box.Store("MF_Haddock_T1", 3);
            SortFrom(p, net);
            Run(3f);
            Assert.Contains("The fish box is full.", Messages);
            Assert.Equal(150, box.Count);
            Assert.Equal(2, CatchList.Get(net.Zdo).Count);

            // Starting to sort with the box shown in the inventory GUI is refused at once.
            InventoryGui.instance.Show(box.Container);
            CatchSorting.Start(p, net);
            Assert.Equal("Someone has the fish box open.", Messages.Last());
        }

        [Fact]
        public void FillLevelFollowsTheCount()
        {
            OnKarve();
            var box = Place<FishBoxGear>(Ids.FishBoxGear, new Vector3(-0.8f, 0.6f, -1f));
            string Shown()
            {
                Run(0.1f);
                // The indices of the fill children that are active, joined with commas.
                return string.Join(",", Enumerable.Range(0, 4).Where(i => box.transform.Find("fill" + i).gameObject.activeSelf));
            }
            Assert.Equal("0", Shown());
            // The counts are cumulative: 1 and 15 show level 1, 16 and 40 show level 2, and 41
            // shows level 3.
            foreach (var (add, level) in new[] { (1, "1"), (14, "1"), (1, "2"), (24, "2"), (1, "3") })
            {
                box.Store("MF_Mackerel_T1", add);
                Assert.Equal(level, Shown());
            }
        }
    }
}
