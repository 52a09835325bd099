/*
 * Tests carrying gear. A gear item added to the inventory becomes carried gear after a few frames.
 * Use aimed at the deck puts it down and binds it to the ship, so it keeps its place on the deck
 * when the ship moves, and Use on it picks it up again. Each put-down refusal gives a message and
 * leaves the gear carried. Further cases cover a second gear item being set down beside the
 * player, the carried gear going into a cart, gear busy with another player, and gear items
 * staying in the inventory while a hammer is equipped.
 */
using System.Linq;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class CarryTests : HostTest
    {
        /// <summary>
        /// The gear the player's FishingAnimator holds, or null when nothing is carried.
        /// </summary>
        private static GearBase Carried(Player p) => p.GetComponent<FishingAnimator>().Carried;

        /// <summary>
        /// Half a second of frames lets the new item leave the inventory and turn into carried
        /// gear.
        /// </summary>
        private static GearBase CarryNew(Player p, string item)
        {
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), 1);
            Run(0.5f);
            return Carried(p);
        }

        [Fact]
        public void GearLeavesTheInventoryIsPutDownOnDeckRidesAlongAndIsPickedUpAgain()
        {
            var p = OnKarve();
            var pot = CarryNew(p, Ids.LobsterPot);
            Assert.IsType<LobsterPotGear>(pot);
            Assert.True(pot.IsCarried);
            Assert.Empty(p.GetInventory().GetAllItems());
            Assert.StartsWith("Carrying the lobster pot", Messages.Last());

            var spot = Karve.transform.TransformPoint(new Vector3(0.3f, 0.6f, -0.5f));
            Aim(p, spot);
            Press("Use");
            // Three seconds give the put-down time to end before its result is checked.
            Run(3f);
            Assert.Null(Carried(p));
            Assert.False(pot.IsCarried);
            Assert.Same(Karve, pot.BoundShip);
            // The pot must sit within 5 cm of the aimed deck point.
            Assert.True(Vector3.Distance(spot, pot.transform.position) < 0.05f);

            // The Karve moves 5 m along x and 10 m along z and turns 90 degrees; a bound pot must
            // still be at the same local deck point after a second of frames.
            Karve.transform.SetPositionAndRotation(Karve.transform.position + new Vector3(5f, 0f, 10f), Quaternion.Euler(0f, 90f, 0f));
            Run(1f);
            Assert.True(Vector3.Distance(Karve.transform.TransformPoint(new Vector3(0.3f, 0.6f, -0.5f)), pot.transform.position) < 0.05f);

            Aim(p, pot.transform.position + Vector3.up * 0.2f);
            Press("Use");
            Run(3f);
            Assert.Same(pot, Carried(p));
            // After the pick-up no player is left marked as busy with the pot.
            Assert.Equal(0L, pot.BusyPlayer);
        }

        [Fact]
        public void PutDownRefusalsMoveNothing()
        {
            var p = OnKarve();
            // Three pots bound to the Karve at local z 1, 2 and 3 reach the limit named in the
            // first refusal.
            for (int i = 0; i < 3; i++)
            {
                var placed = Object.Instantiate(PrefabFactory.Get(Ids.LobsterPotGear)).GetComponent<GearBase>();
                placed.PlaceAt(Karve.transform.TransformPoint(new Vector3(0f, 0.6f, 1f + i)), Karve.transform.rotation, Karve);
            }
            var pot = CarryNew(p, Ids.LobsterPot);
            var before = p.transform.position;

            // Each refusal runs a second of frames and then checks both the last message and that
            // the same pot is still carried.
            void Refused(Vector3 aim, string message)
            {
                Aim(p, aim);
                Press("Use");
                Run(1f);
                Assert.Equal(message, Messages.Last());
                Assert.Same(pot, Carried(p));
            }
            Refused(Karve.transform.TransformPoint(new Vector3(0f, 0.6f, -0.8f)), "This boat can only carry 3 lobster pots.");
            // A point 30 m above the player gives the aim nothing to hit.
            Refused(before + new Vector3(0f, 30f, 0.5f), "Look at the deck or the ground where you want to put it.");
            Assert.Equal(3, GearBase.Instances.Count(g => g.BoundShip == Karve));

            // Removing one of the three pots lifts the limit, so the next refusal is about
            // distance: local z 1.5 is 3.5 m ahead of the player standing at z -2.
            ZNetScene.instance.Destroy(GearBase.Instances.First(g => g.BoundShip == Karve).gameObject);
            Run(0.1f);
            Refused(Karve.transform.TransformPoint(new Vector3(0f, 0.6f, 1.5f)), "Too far - move closer to where you want to put it.");

            p.transform.position = new Vector3(11f, 31f, 0f);
            Refused(new Vector3(16f, 27f, 0f), "Not in the water.");
        }

        [Fact]
        public void SecondGearIsSetDownAndBusyOrPackedGearIsHandled()
        {
            // A wooden floor 1 m above the ground: the net goes down on the floor, not under it.
            var floor = new GameObject("floor") { layer = LayerMask.NameToLayer("piece") };
            // The floor's box is 0.2 m thick around y 34.9, so its top is at 35.0, which is the
            // height the net is expected at.
            floor.transform.position = new Vector3(-3f, 34.9f, 3f);
            floor.AddComponent<BoxCollider>().size = new Vector3(3f, 0.2f, 3f);
            var p = Game.SpawnPlayer(new Vector3(-4f, 35f, 3f));
            var pot = CarryNew(p, Ids.LobsterPot);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Ids.GillNet), 1);
            Run(0.5f);
            // While the pot is carried, the second gear item is not carried but set down beside
            // the player.
            Assert.Equal("You can only carry one at a time - the gill net is beside you.", Messages.Last());
            var net = GearBase.Instances.OfType<GillNetGear>().Single();
            Assert.False(net.IsCarried);
            Assert.Equal(35f, net.transform.position.y, 0.01f);

            // The cart in front: the carried pot goes into it.
            var cart = Object.FindAnyObjectByType<Vagon>();
            Aim(p, cart.transform.position);
            Press("Use");
            Run(0.2f);
            Assert.Equal("Put the lobster pot in the cart.", Messages.Last());
            Assert.Equal(Ids.LobsterPot, cart.m_container.GetInventory().GetAllItems().Single().m_dropPrefab.name);
            Assert.Null(Carried(p));

            // Someone else is using the net.
            net.Zdo.Set("mf_busy", 999L);
            net.Zdo.Set("mf_busyt", (long)ZNet.instance.GetTimeSeconds());
            Aim(p, net.transform.position + Vector3.up * 0.1f);
            Press("Use");
            Run(0.5f);
            Assert.Equal("Someone is using the gill net.", Messages.Last());
            Assert.False(net.IsCarried);

            // In place mode the gear stays in the inventory.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            p.EquipItem(p.GetInventory().GetAllItems().Single());
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Ids.FishBox), 1);
            Run(0.5f);
            Assert.Null(Carried(p));
            // The two items are the hammer and the fish box, which was not turned into carried
            // gear.
            Assert.Equal(2, p.GetInventory().GetAllItems().Count);
        }
    }
}
