/*
 * Tests the boat hook as an item and as gear, driven through the shared HostTest helpers.
 * Equipping it shows a held model; Left Shift + E on the Karve's deck removes it from the
 * inventory and leaves a BoatHookGear bound to the ship; Use on that gear gives the item back with
 * its durability, quality, variant and crafter unchanged. A full inventory refuses the pick-up and
 * leaves the gear in place. The crosshair offers to lay the hook only while it is equipped, not
 * while the FishingAnimator is locked, and other gear under the aim takes the hover text instead.
 */
using System.Linq;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class BoatHookTests : HostTest
    {
        /// <summary>
        /// Give returns the inventory's last item, which here is the hook, since OnKarve starts
        /// with an empty inventory.
        /// </summary>
        private static ItemDrop.ItemData EquipHook(Player p)
        {
            var hook = Give(p, Ids.BoatHook);
            p.EquipItem(hook);
            return hook;
        }

        [Fact]
        public void HookIsHeldLaidDownAndPickedUpWithItsValues()
        {
            var p = OnKarve();
            var hook = EquipHook(p);
            Assert.NotNull(p.GetComponent<VisEquipment>().m_rightHand.GetChild(0).Find("held"));
            (hook.m_durability, hook.m_quality, hook.m_variant, hook.m_crafterID, hook.m_crafterName) = (42.5f, 2, 1, 7L, "Ann");

            // In the Karve's frame this is 0.4 m to starboard, 0.6 m up and 0.8 m aft of the
            // middle, so 1.2 m ahead of the player standing at local z -2.
            var spot = Karve.transform.TransformPoint(new Vector3(0.4f, 0.6f, -0.8f));
            Aim(p, spot);
            Press("AltPlace", "Use");
            Assert.Equal("Laid the boat hook on the deck.", Messages.Last());
            Assert.Empty(p.GetInventory().GetAllItems());
            Assert.Equal(0, p.GetComponent<VisEquipment>().m_rightHand.childCount);
            var laid = GearBase.Instances.OfType<BoatHookGear>().Single();
            Assert.Same(Karve, laid.BoundShip);

            Run(0.5f);
            // Aiming 3 cm above the laid gear makes the camera ray land on it rather than on the
            // deck.
            Aim(p, laid.transform.position + Vector3.up * 0.03f);
            Press("Use");
            Assert.Equal("Picked up the boat hook.", Messages.Last());
            var back = p.GetInventory().GetAllItems().Single();
            // One tuple comparison checks all five saved values and that the returned item's drop
            // prefab is still the boat hook.
            Assert.Equal((42.5f, 2, 1, 7L, "Ann", Ids.BoatHook), (back.m_durability, back.m_quality, back.m_variant, back.m_crafterID, back.m_crafterName, back.m_dropPrefab.name));
            // The picked-up gear is only gone after a further frame has run, so the check waits
            // 0.1 s.
            Run(0.1f);
            Assert.Empty(GearBase.Instances.OfType<BoatHookGear>());
        }

        [Fact]
        public void PickingUpWithAFullInventoryLeavesIt()
        {
            var p = OnKarve();
            EquipHook(p);
            Aim(p, Karve.transform.TransformPoint(new Vector3(0.4f, 0.6f, -0.8f)));
            Press("AltPlace", "Use");
            var laid = GearBase.Instances.OfType<BoatHookGear>().Single();
            // 1600 Wood, 32 stacks of 50, leaves no room for the hook.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 32 * 50);
            Run(0.5f);
            Aim(p, laid.transform.position + Vector3.up * 0.03f);
            Press("Use");
            Assert.Equal("No room in your inventory.", Messages.Last());
            Run(0.1f);
            // Unity's bool conversion is false for a destroyed object, so this checks the gear
            // still exists.
            Assert.True(laid);
        }

        [Fact]
        public void CrosshairOffersToLayTheHookOnlyWhenNothingElseIsGoingOn()
        {
            var p = OnKarve();
            var deck = Karve.transform.TransformPoint(new Vector3(0.4f, 0.6f, -0.8f));
            Aim(p, deck);
            Run(0.3f);
            Assert.Equal("", Hud.instance.GetHoverText());

            EquipHook(p);
            Run(0.3f);
            Assert.Equal("[<color=yellow><b>Left Shift + E</b></color>] Lay the boat hook on the deck", Hud.instance.GetHoverText());

            // While the animator holds a lock the hint goes away; ClearLocks lets the next part of
            // the test start unlocked.
            p.GetComponent<FishingAnimator>().Lock();
            Run(0.3f);
            Assert.Equal("", Hud.instance.GetHoverText());
            p.GetComponent<FishingAnimator>().ClearLocks();

            // A lobster pot on the same deck spot, aimed at 0.3 m above, replaces the lay hint
            // with the pot's own hover text.
            var pot = Object.Instantiate(PrefabFactory.Get(Ids.LobsterPotGear)).GetComponent<GearBase>();
            pot.PlaceAt(deck, Karve.transform.rotation, Karve);
            Run(0.3f);
            Aim(p, deck + Vector3.up * 0.3f);
            Run(0.3f);
            Assert.StartsWith("Lobster pot", Hud.instance.GetHoverText());
        }
    }
}
