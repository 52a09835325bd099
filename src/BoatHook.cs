/*
 * Turns the boat hook item into a placed world object and back, keeping the item's own state in
 * the object's networked data. TryLayDown finds a spot and spawns the gear prefab. It then writes
 * durability, quality, variant and crafter into the object's ZDO under the mf_hook_* keys and
 * takes the item from the player. PickUp reads those keys back onto a fresh copy of the item and
 * adds it to the inventory, and only then destroys the world object. BoatHookPrompt, a postfix on
 * the HUD's crosshair update, shows the lay-down hint in an empty hover label when a placement
 * spot is found.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace IxleLio
{
    /// <summary>The laid-down boat hook. Picking it up returns the item with its durability,
    /// quality, variant and crafter.</summary>
    public sealed class BoatHookGear : GearBase
    {
        /// <summary>
        /// These keys are written in TryLayDown and read back in PickUp. Renaming one loses that
        /// value on hooks already lying in the world.
        /// </summary>
        private const string ZDurability = "mf_hook_dur";
        private const string ZQuality = "mf_hook_q";
        private const string ZVariant = "mf_hook_var";
        private const string ZCrafterId = "mf_hook_cid";
        private const string ZCrafterName = "mf_hook_cname";

        public override string ItemName => Ids.BoatHook;
        public override string DisplayName => "Boat hook";

        protected override void AppendHoverText(StringBuilder sb)
        {
            sb.Append(Key(KeyUse, "Pick up"));
        }

        protected override bool OnInteract(Player player, bool alt)
        {
            PickUp(player);
            return true;
        }

        private void PickUp(Player player)
        {
            var zdo = Zdo;
            var prefab = Util.ItemPrefab(Ids.BoatHook);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (zdo == null || drop == null) return;
            // The copy starts from the prefab's item data, and the saved fields then override it.
            // A ZDO missing a key gives quality 1, variant 0, full durability and no crafter.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_quality = Mathf.Max(1, zdo.GetInt(ZQuality, 1));
            item.m_variant = zdo.GetInt(ZVariant, 0);
            item.m_durability = zdo.GetFloat(ZDurability, item.GetMaxDurability());
            item.m_crafterID = zdo.GetLong(ZCrafterId, 0);
            item.m_crafterName = zdo.GetString(ZCrafterName, "");
            var inventory = player.GetInventory();
            // If CanAddItem or AddItem fails, the world object stays where it is and nothing is
            // lost.
            if (!inventory.CanAddItem(item, -1) || !inventory.AddItem(item))
            {
                Util.Center("No room in your inventory.");
                return;
            }
            // The world object is removed only after the item is in the inventory. Ownership of
            // the networked object is claimed before ZNetScene destroys it.
            ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
            Util.TopLeft("Picked up the boat hook.");
        }

        /// <summary>Lays the held boat hook down, storing its durability, quality, variant and crafter.</summary>
        public static void TryLayDown(Player player, ItemDrop.ItemData hook)
        {
            var prefab = PrefabFactory.Get(Ids.BoatHookGear);
            if (prefab == null || hook == null) return;
            if (!CarryActions.FindPlacement(player, typeof(BoatHookGear), "Boat hook", null,
                    out var at, out var rotation, out var ship)) return;
            var go = Object.Instantiate(prefab, at, rotation);
            var gear = go.GetComponent<BoatHookGear>();
            var zdo = gear != null ? gear.Zdo : null;
            // Without a ZDO there is nowhere to store the hook's state, so the spawned copy is
            // discarded and the item stays with the player.
            if (zdo == null)
            {
                Object.Destroy(go);
                Util.Center("Couldn't put the boat hook down.");
                return;
            }
            zdo.Set(ZDurability, hook.m_durability);
            zdo.Set(ZQuality, hook.m_quality);
            zdo.Set(ZVariant, hook.m_variant);
            zdo.Set(ZCrafterId, hook.m_crafterID);
            zdo.Set(ZCrafterName, hook.m_crafterName ?? "");
            gear.PlaceAt(at, rotation, ship);
            // The item is unequipped and removed only after the placed object holds its state and
            // has been positioned.
            player.UnequipItem(hook, false);
            player.GetInventory().RemoveItem(hook);
            Util.TopLeft(ship != null ? "Laid the boat hook on the deck." : "Laid the boat hook down.");
        }
    }

    /// <summary>Shows the lay-down hint in the empty crosshair text while a boat hook is equipped
    /// and there is a spot to put it.</summary>
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    internal static class BoatHookPrompt
    {
        private static readonly System.Reflection.FieldInfo HoverNameField =
            AccessTools.Field(typeof(Hud), "m_hoverName");
        private static System.Reflection.PropertyInfo _textProp;
        private const float RecheckSeconds = 0.15f;

        private static float _nextCheck;
        private static string _hint;

        private static void Postfix(Hud __instance, Player player)
        {
            // Only the local player's crosshair is changed. The label is reached by reflection
            // through the m_hoverName field.
            if (HoverNameField == null || player == null || player != Player.m_localPlayer) return;
            var label = HoverNameField.GetValue(__instance);
            if (label == null) return;
            if (_textProp == null) _textProp = label.GetType().GetProperty("text");
            // An empty label means nothing else is shown there; any existing text is left alone.
            if (_textProp == null || !string.IsNullOrEmpty(_textProp.GetValue(label) as string)) return;
            // Compute runs at most every 0.15 s, and the last result is reused in between, so
            // placement checks don't run every frame. A null hint writes nothing.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + RecheckSeconds;
                _hint = Compute(player);
            }
            if (_hint != null) _textProp.SetValue(label, _hint);
        }

        private static string Compute(Player player)
        {
            if (!Util.IsEquipped(player, Ids.BoatHook)) return null;
            if (player.IsDead() || player.InPlaceMode() || player.IsAttached() || player.IsSwimming()) return null;
            var animator = player.GetComponent<FishingAnimator>();
            // No hint is shown while the animator is locked, aiming or carrying something.
            if (animator == null || animator.IsLocked || animator.Aiming || animator.Carried != null) return null;
            var hover = player.GetHoverObject();
            // Hovering anything interactable suppresses the hint, so it never replaces that
            // object's own prompt.
            if (hover != null && hover.GetComponentInParent<Interactable>() != null) return null;
            if (!CarryActions.FindPlacement(player, typeof(BoatHookGear), "Boat hook", null,
                    true, out _, out _, out var ship)) return null;
            return Util.Localize(Util.KeyHint(Util.KeyAltUse,
                ship != null ? "Lay the boat hook on the deck" : "Lay the boat hook down"));
        }
    }
}
