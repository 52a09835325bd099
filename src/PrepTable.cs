/*
 * A world station that turns whole fish and crabs from the player's inventory into cleaned
 * portions. Interact scans the inventory and cleans the first item that qualifies, and using a
 * specific item on the table cleans that one. Prepare parses species and size from the item's
 * prefab name. It maps crabs to crab toes and other species to their fillet, then swaps one source
 * item for a yield that depends on size.
 */
using HarmonyLib;
using UnityEngine;

namespace IxleLio
{
    public sealed class PrepTable : MonoBehaviour, Hoverable, Interactable
    {
        private float _nextHoldTime;

        public string GetHoverName() => "Preparation table";

        public string GetHoverText() =>
            Util.Localize("Preparation table\n" +
                          Util.KeyHint(Util.KeyUse, "Clean a fish (hold to keep going)") + "\n" +
                          Util.KeyHint("1-8", "Clean a specific fish from your hotbar"));

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!(user is Player player) || player != Player.m_localPlayer) return false;
            // Holding the key repeats at most every 0.5 s, and a plain press also restarts that
            // timer.
            if (hold && Time.time < _nextHoldTime) return false;
            _nextHoldTime = Time.time + 0.5f;
            foreach (var item in player.GetInventory().GetAllItems())
                if (Prepare(player, item)) return true;
            if (!hold) Util.Center("Bring whole fish or crabs to clean.");
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!(user is Player player)) return false;
            if (!Prepare(player, item)) Util.Center("You can only clean whole fish and crabs here.");
            return true;
        }

        private static bool Prepare(Player player, ItemDrop.ItemData item)
        {
            if (!Ids.TryParseCatch(Util.ItemPrefabName(item), out var species, out var size)) return false;
            string result;
            int amount;
            if (species == "Crab")
            {
                result = Ids.CrabToesRaw;
                amount = ItemDefs.CrabToeYield(size);
            }
            else if (species == "Lobster")
            {
                // Lobsters parse as a catch but yield nothing here, so the caller moves on to the
                // next item.
                return false;
            }
            else
            {
                result = Ids.Fillet(species);
                amount = ItemDefs.FilletYield(size);
            }
            var prefab = Util.ItemPrefab(result);
            if (prefab == null) return false;
            var inventory = player.GetInventory();
            var sourceName = Util.ItemPrefabName(item);
            // The source is removed before adding, so its freed slot can take the yield. If the
            // add fails, a fresh copy made from the saved prefab name is put back. That failure
            // still returns true and ends the scan.
            inventory.RemoveOneItem(item);
            if (!inventory.CanAddItem(prefab, amount) || !inventory.AddItem(prefab, amount))
            {
                inventory.AddItem(Util.ItemPrefab(sourceName), 1);
                Util.Center("No room for the fillets.");
                return true;
            }
            Util.TopLeft($"{amount} x {prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name}");
            return true;
        }
    }
}
