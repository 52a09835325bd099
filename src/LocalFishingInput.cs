using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IxleLio
{
    // The local player's own key handling for carrying gear.
    public sealed class LocalFishingInput : MonoBehaviour
    {
        private Player _player;
        private FishingAnimator _fa;
        private Coroutine _running;
        private float _inventoryScan;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _fa = GetComponent<FishingAnimator>();
        }

        public bool IsRunning { get { return _running != null; } }

        public void Run(IEnumerator routine)
        {
            // A second routine is ignored, not queued, while one is still running.
            if (_running != null) return;
            _running = StartCoroutine(Wrap(routine));
        }

        /// <summary>
        /// Clears the running flag once the routine ends, so IsRunning stays true for the routine's
        /// whole length.
        /// </summary>
        private IEnumerator Wrap(IEnumerator routine)
        {
            yield return routine;
            _running = null;
        }

        private void OnDisable()
        {
            _running = null;
            if (_fa != null) _fa.ClearLocks();
        }

        private void Update()
        {
            // Every player has this component, but only the local one reads keys or moves
            // inventory items.
            if (_player != Player.m_localPlayer || _fa == null) return;

            _inventoryScan -= Time.deltaTime;
            // The inventory scan runs every 0.25 s rather than every frame. It comes before the
            // input checks, so it also runs on frames with no key press.
            if (_inventoryScan <= 0f)
            {
                _inventoryScan = 0.25f;
                MoveBigGearOutOfInventory();
            }

            // Any lock, a running routine, or the UI holding input swallows the key.
            if (_fa.IsLocked || _running != null || !Util.TakeInput(_player)) return;
            // GetButtonDown is the input system's own "was pressed this frame"
            if (!ZInput.GetButtonDown("Use") && !ZInput.GetButtonDown("JoyUse")) return;

            bool alt = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");

            // carrying gear: put it down
            GearBase carried = _fa.Carried;

            // Use while carrying always puts the gear down, even with AltPlace held.
            if (carried != null)
            {
                CarryActions.TryPutDown(_player, carried);
                return;
            }

            // holding AltPlace lays down the boat hook
            if (alt)
            {
                TryLayDownHook();
            }
        }

        /// <summary>Big gear acquired through the F2 inventory menu must leave it.</summary>
        private void MoveBigGearOutOfInventory()
        {
            // Skips during locks, aiming, a routine, or states where carrying can't start; the
            // next scan tries again.
            if (_fa.IsLocked || _fa.Aiming || _running != null) return;
            if (_player.IsDead() || _player.IsTeleporting() || _player.IsSwimming()) return;
            if (InventoryGui.IsVisible()) return;

            Inventory inv = _player.GetInventory();
            if (inv == null) return;

            ItemDrop.ItemData item = null;
            // Only the first matching item is handled per scan; further ones are moved on later
            // scans, one every 0.25 s.
            foreach (ItemDrop.ItemData candidate in inv.GetAllItems())
            {
                if (candidate == null) continue;
                if (GearBase.GearPrefabForItem(Util.ItemPrefabName(candidate)) == null) continue;
                item = candidate;
                break;
            }
            if (item == null) return;

            // nothing carried yet: carry this one
            if (_fa.Carried == null)
            {
                // Attached or in place mode: the item stays in the inventory until a later scan.
                if (_player.IsAttached() || _player.InPlaceMode()) return;
                CarryActions.TryTakeOutOfInventory(_player, item);
                return;
            }

            // the hands are already full: set the inventory copy down beside
            // the player instead of carrying it.
            CarryActions.SetDownAtFeet(_player, item);
        }

        private void TryLayDownHook()
        {
            if (_player.InPlaceMode() || _player.IsAttached()) return;
            GameObject hover = _player.GetHoverObject();
            // don't steal the key from something interactable under the cursor
            if (hover != null && hover.GetComponentInParent<Interactable>() != null) return;

            // find the boat hook among the equipped items
            foreach (ItemDrop.ItemData item in _player.GetInventory().GetEquippedItems())
            {
                // Only the first equipped boat hook found is laid down.
                if (Util.ItemPrefabName(item) != Ids.BoatHook) continue;
                BoatHookGear.TryLayDown(_player, item);
                return;
            }
        }

        // Every player gets the animator (other clients' copies replay its clips); the input acts for the local one only.
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwake
        {
            private static void Postfix(Player __instance)
            {
                __instance.gameObject.AddComponent<FishingAnimator>();
                __instance.gameObject.AddComponent<LocalFishingInput>();
            }
        }
    }
}
