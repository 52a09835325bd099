/*
 * Wraps a carryable fish box around a child Container. Plain interaction opens that container,
 * while alt interaction hands the box to CarryActions.StartPickUp. CanPack refuses packing into a
 * cart while Count is above zero. Store adds fish only after CanStore finds the container ready,
 * not open and the box not being carried. LateUpdate turns the stored count into a fill level and
 * shows the matching fill model.
 */
using System.Text;
using UnityEngine;

namespace IxleLio
{
    // The fish box is a gear item even though it has a Container: you can carry it
    // and set it down on the deck or the ground to be opened or have fish put in.
    // Putting it in a cart is refused while it holds fish.
    public sealed class FishBoxGear : GearBase
    {
        private Container _container;
        private GameObject[] _fills;
        // fill levels, so the crate visibly fills as you land fish in it
        private static readonly int[] FillThresholds = { 1, 16, 41 };
        /// <summary>
        /// Starts at -1 because a computed level is never below zero, so the first LateUpdate
        /// always applies the visuals.
        /// </summary>
        private int _shownFill = -1;

        public override string ItemName { get { return Ids.FishBox; } }
        public override string DisplayName { get { return "Fish box"; } }
        public Container Container { get { return _container; } }

        protected override void Awake()
        {
            base.Awake();
            // When the base Awake has disabled the component, _fills stays null and LateUpdate
            // returns early.
            if (!enabled) return;
            _container = GetComponentInChildren<Container>(true);
            // One slot per fill model, looked up as children fill0, fill1 and so on; a missing
            // child stays null and is skipped later.
            _fills = new GameObject[Ids.FishBoxFillModels.Length];
            for (int i = 0; i < _fills.Length; i++)
                _fills[i] = transform.Find("fill" + i)?.gameObject;
        }

        public int Count
        {
            get
            {
                Inventory inv = _container != null ? _container.GetInventory() : null;
                // Counts single items across all stacks, so stacks of 10 and 5 give 15.
                return inv != null ? inv.NrOfItemsIncludingStacks() : 0;
            }
        }

        protected override void AppendHoverText(StringBuilder sb)
        {
            sb.Append(string.Format("\n<color=#aaaaaa>{0} fish</color>", Count));
            sb.Append(Key(KeyUse, "Open"));
            sb.Append(Key(KeyAltUse, "Carry"));
        }

        protected override bool OnInteract(Player player, bool alt)
        {
            if (alt) { CarryActions.StartPickUp(player, this); return true; }
            return _container != null && _container.Interact(player, false, false);
        }

        protected override bool OnUseItem(Player player, ItemDrop.ItemData item)
        {
            return _container != null && _container.UseItem(player, item);
        }

        public override bool CanPack(Player player, out string reason)
        {
            reason = Count > 0 ? "Empty the fish box first." : null;
            return reason == null;
        }

        /// Whether items can be stored in the box right now.
        public bool CanStore(out string why)
        {
            why = null;
            if (_container == null || _container.GetInventory() == null)
                why = "The fish box isn't ready.";
            else if (_container.IsInUse())
                why = "Someone has the fish box open.";
            else if (IsCarried)
                why = "Put the fish box down first.";
            return why == null;
        }

        public int Store(string itemName, int amount)
        {
            if (!CanStore(out string why)) return 0;
            GameObject prefab = Util.ItemPrefab(itemName);
            if (prefab == null) return 0;

            // Ownership is claimed before the inventory is written.
            ClaimOwnership();
            Inventory inv = _container.GetInventory();
            int stored = 0;
            // Adds one item at a time so a partial fit reports what went in: asking for 5 with
            // room for 3 returns 3.
            for (int i = 0; i < amount; i++)
            {
                if (!inv.CanAddItem(prefab, 1)) break;
                if (!inv.AddItem(prefab, 1)) break;
                stored++;
            }
            return stored;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (_fills == null) return;
            int count = Count, level = 0;
            // Count 0 gives level 0, 1 to 15 gives 1, 16 to 40 gives 2, and 41 or more gives 3.
            for (int i = 0; i < FillThresholds.Length; i++)
                if (count >= FillThresholds[i]) level = i + 1;
            // Leaves the models alone until the level actually changes, so SetActive isn't called
            // every frame.
            if (level == _shownFill) return;
            _shownFill = level;
            // Only the model whose index equals the level is active; all others are hidden.
            for (int i = 0; i < _fills.Length; i++)
                if (_fills[i] != null) _fills[i].SetActive(i == level);
        }
    }
}
