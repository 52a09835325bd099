using System;
using System.Collections;
using System.Text;
using UnityEngine;

namespace IxleLio
{
    // Picking up, carrying and putting back the pot, the net and the fish box.
    internal static class CarryActions
    {
        // ---------- top-level actions ----------

        /// Take a gear item out of the inventory (F2 menu).
        public static bool TryTakeOutOfInventory(Player player, ItemDrop.ItemData item)
        {
            // Only the pot, the net and the fish box have a gear prefab. Any other item gives
            // false here and is not handled as carried gear.
            GameObject prefab = GearBase.GearPrefabForItem(Util.ItemPrefabName(item));
            if (prefab == null) return false;
            if (player.IsAttached() || player.InPlaceMode() || player.IsSwimming())
            {
                Util.Center("You can't carry that right now.");
                // The item is gear, so this counts as handled even though only the message is
                // shown.
                return true;
            }

            // ZNetScene.Destroy vetoes an instance whose prefab field is null. The
            // inventory item can't be the prefab source here because it has to be
            // removed first (its equipped visual and stack state) - so spawn a
            // throwaway copy from the registered prefab and move it onto the
            // carrier. Instantiate SETS the prefab hash, which is what
            // Destroy consults.
            Vector3 where = player.transform.position + player.transform.forward * 0.5f + Vector3.up;
            GameObject obj = UnityEngine.Object.Instantiate(prefab, where, player.transform.rotation);
            GearBase gear = obj.GetComponent<GearBase>();
            // No inventory change has happened yet, so a copy that isn't networked is simply
            // thrown away.
            if (gear == null || gear.Zdo == null)
            {
                UnityEngine.Object.Destroy(obj);
                return true;
            }

            // The inventory is only changed after the copy has proved valid.
            if (item.m_equipped) player.UnequipItem(item, false);
            player.GetInventory().RemoveOneItem(item);
            // SetCarrier only writes the carrier's ZDOID; LateUpdate moves the gear into the hands
            // from then on.
            gear.SetCarrier(player);
            player.HideHandItems(false, true); // a pot, a net or a fish box fills both hands
            ShowCarryHint(gear);
            return true;
        }

        /// Start the pick-up animation; the gear joins the carrier straight away.
        public static void StartPickUp(Player player, GearBase gear)
        {
            FishingAnimator fa = player.GetComponent<FishingAnimator>();
            // A locked animator or gear already in hand blocks a second pick-up. TryBeginUse then
            // refuses gear someone else has claimed.
            if (fa == null || fa.IsLocked || fa.Carried != null) return;
            if (!gear.TryBeginUse(player)) return;
            player.GetComponent<LocalFishingInput>().Run(PickUpRoutine(player, fa, gear));
        }

        private static IEnumerator PickUpRoutine(Player player, FishingAnimator fa, GearBase gear)
        {
            fa.Lock();
            try
            {
                FaceTowards(player, gear.transform.position);
                player.HideHandItems(false, true);
                // The carrier is set before the clip starts. TryGetCarryPose returns false until
                // Clips.PickUpGrab, so until then the gear keeps its deck or ground pose and only
                // then moves to the hands.
                gear.SetCarrier(player);

                float len = fa.Play(Clips.PickUp, false, 0.2f, 2.2f);
                yield return new WaitForSeconds(len);
                fa.Stop(0.35f);
            }
            finally
            {
                // The null check covers gear destroyed during the wait. EndUse releases the busy
                // claim TryBeginUse set, so other players can use it again.
                if (gear != null) gear.EndUse();
                fa.Unlock();
            }

            if (gear != null) ShowCarryHint(gear);
        }

        /// Put the carried gear down where the player is looking.
        public static void TryPutDown(Player player, GearBase gear)
        {
            FishingAnimator fa = player.GetComponent<FishingAnimator>();
            if (fa == null || fa.IsLocked) return;

            // a cart sitting where you're looking: packing it away is the whole
            // point of owning a cart. Nothing else changes when there isn't one.
            if (TryPutInCart(player, gear)) return;

            Vector3 pos;
            Quaternion rot;
            Ship ship;
            // FindPlacement shows its own refusal text, so nothing more is said here.
            if (!FindPlacement(player, gear, out pos, out rot, out ship)) return;

            player.GetComponent<LocalFishingInput>().Run(PutDownRoutine(player, fa, gear, pos, rot, ship));
        }

        private static IEnumerator PutDownRoutine(
            Player player, FishingAnimator fa, GearBase gear, Vector3 pos, Quaternion rot, Ship ship)
        {
            fa.Lock();
            try
            {
                FaceTowards(player, pos);

                // work in the boat's own frame from here on: a boat can turn or
                // be pushed during the animation.
                Vector3 localPos = ship != null ? ship.transform.InverseTransformPoint(pos) : pos;
                Quaternion localRot = ship != null
                    ? Quaternion.Inverse(ship.transform.rotation) * rot
                    : rot;

                float len = fa.Play(Clips.PutDown, false, 0.2f, 2.5f);
                // Without the clip in the bundle, the gear is released after a fixed 0.30 s.
                float release = ModAssets.Clip(Clips.PutDown) != null ? Clips.PutDownRelease : 0.30f;
                yield return new WaitForSeconds(release);

                // The gear can be destroyed during the release wait; the animation still runs to
                // the end.
                if (gear != null)
                {
                    if (ship != null)
                    {
                        // The spot goes back to world space using the boat's transform at release,
                        // not at the start of the clip.
                        pos = ship.transform.TransformPoint(localPos);
                        rot = ship.transform.rotation * localRot;
                    }
                    gear.PlaceAt(pos, rot, ship);
                    fa.Carried = null;
                }

                // What remains after the release, less 0.30 s for the fade-out. With a length of
                // 2.5 s and a release at 0.30 s, this waits 1.90 s. Max stops a short clip from
                // giving a negative wait.
                yield return new WaitForSeconds(Mathf.Max(0f, len - release - 0.30f));
                fa.Stop(0.30f);
            }
            finally
            {
                fa.Unlock();
                // Runs even when the gear vanished mid-clip, so the hand items always come back.
                Util.ShowHandItems(player);
            }
        }

        // ---------- carts ----------

        /// Pack the carried gear into whatever cart the player is looking at.
        /// Returns false when there isn't one, so the put-down falls through to
        /// the ordinary ground placement.
        public static bool TryPutInCart(Player player, GearBase gear)
        {
            GameObject hover = player.GetHoverObject();
            Vagon cart = hover != null ? hover.GetComponentInParent<Vagon>() : null;
            if (cart == null || cart.m_container == null) return false;

            Container box = cart.m_container;

            // gear that still holds something stays put
            string blocked;
            if (!gear.CanPack(player, out blocked))
            {
                Util.Center(blocked);
                // Refusals still return true, so the put-down doesn't go on to place the gear on
                // the ground beneath the cart.
                return true;
            }
            // someone else has the cart open
            if (cart.InUse())
            {
                Util.Center("Someone is using that cart.");
                return true;
            }

            Inventory inv = box.GetInventory();
            GameObject prefab = Util.ItemPrefab(gear.ItemName);
            // Room is checked before anything changes, so a full cart leaves the gear in the
            // player's hands.
            if (inv == null || prefab == null || !inv.CanAddItem(prefab, 1))
            {
                Util.Center("The cart is full.");
                return true;
            }

            ZNetView view = box.m_rootObjectOverride != null ? box.m_rootObjectOverride : box.GetComponentInParent<ZNetView>();
            // The cart's view is claimed before AddItem changes its inventory.
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();

            // OnPacked runs while the gear object still exists, before the item is added and the
            // gear is destroyed.
            gear.OnPacked(player);
            inv.AddItem(prefab, 1);

            FishingAnimator fa = player.GetComponent<FishingAnimator>();
            if (fa != null) fa.Carried = null;

            // Ownership is taken before the destroy, following the rule that ownership comes
            // before a ZDO write.
            gear.ClaimOwnership();
            ZNetScene.instance.Destroy(gear.gameObject);
            Util.ShowHandItems(player);
            Util.TopLeft("Put the " + gear.DisplayName.ToLowerInvariant() + " in the cart.");
            return true;
        }

        /// Set the inventory item down beside the player (boat deck or ground)
        /// instead of carrying it - used when the hand is already full.
        public static bool SetDownAtFeet(Player player, ItemDrop.ItemData item)
        {
            GameObject prefab = GearBase.GearPrefabForItem(Util.ItemPrefabName(item));
            if (prefab == null) return false;

            // 0.7 m to the player's right and 0.5 m ahead, so the item doesn't land where the
            // player stands.
            Vector3 want = player.transform.position + player.transform.right * 0.7f + player.transform.forward * 0.5f;

            Vector3 pos = player.transform.position;
            Ship ship = null;
            // The ray starts 1.5 m above the spot and runs 4 m down, so it reaches 2.5 m below it.
            // Nearest first means the highest surface that isn't skipped wins. With no hit, the
            // player's own position and no ship are used.
            RaycastHit[] below = Physics.RaycastAll(want + Vector3.up * 1.5f, Vector3.down, 4f, Util.PlaceMask, QueryTriggerInteraction.Ignore);
            Array.Sort(below, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in below)
            {
                if (h.collider.GetComponentInParent<Character>() != null || h.collider.GetComponentInParent<GearBase>() != null) continue;
                pos = h.point;
                ship = h.collider.GetComponentInParent<Ship>();
                break;
            }
            Quaternion rot = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);

            // ZNetScene.Destroy vetoes an instance whose prefab field is null,
            // so the thrown-away copy has to be a real registered prefab (the
            // inventory item can't be the source here - it's removed first).
            GameObject obj = UnityEngine.Object.Instantiate(prefab, pos, rot);
            GearBase gear = obj.GetComponent<GearBase>();
            // A copy that isn't networked is thrown away, and the inventory item is left
            // untouched.
            if (gear == null || gear.Zdo == null)
            {
                UnityEngine.Object.Destroy(obj);
                return false;
            }
            // The gear is placed before the item leaves the inventory, so a failure above never
            // costs the item.
            gear.PlaceAt(pos, rot, ship);

            if (item.m_equipped) player.UnequipItem(item, false);
            player.GetInventory().RemoveOneItem(item);
            Util.Center("You can only carry one at a time - the " + gear.DisplayName.ToLowerInvariant() + " is beside you.");
            return true;
        }

        // ---------- placement ----------

        public static bool FindPlacement(
            Player player, GearBase gear, out Vector3 pos, out Quaternion rot, out Ship ship)
        {
            return FindPlacement(player, gear.GetType(), gear.DisplayName, gear, out pos, out rot, out ship);
        }

        /// <summary>Where a carried gear of this kind could be put down: the
        /// first surface straight ahead (camera ray, so what you see is what
        /// you get), reach-limited, not steep, not inside another piece.
        /// On a boat deck it ends up a child of the boat.</summary>
        public static bool FindPlacement(
            Player player, Type gearType, string displayName, GearBase self,
            out Vector3 pos, out Quaternion rot, out Ship ship)
        {
            return FindPlacement(player, gearType, displayName, self, false, out pos, out rot, out ship);
        }

        /// <summary>As above; <paramref name="quiet"/> keeps the selector light
        /// probe for the ghost from spamming the debug log and the on-screen
        /// "Put it down where..." prompt every frame.</summary>
        public static bool FindPlacement(
            Player player, Type gearType, string displayName, GearBase self, bool quiet,
            out Vector3 pos, out Quaternion rot, out Ship ship)
        {
            pos = Vector3.zero;
            rot = default(Quaternion);
            ship = null;

            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return false;

            // The 12 m ray only finds candidates; the actual limit is the horizontal PlaceReach
            // check further down.
            RaycastHit[] hits = Physics.RaycastAll(
                cam.position, cam.forward, 12f, Util.PlaceMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            StringBuilder diag = new StringBuilder(
                string.Format("[Placement] Put down {0}: {1} hit(s)", displayName, hits.Length));
            string refusal = "Look at the deck or the ground where you want to put it.";
            bool found = false;

            // Hits are sorted nearest first. The first hit that isn't skipped decides the outcome,
            // because every refusal breaks out of the loop, so a farther surface is never tried
            // behind a refused one.
            foreach (RaycastHit h in hits)
            {
                Collider c = h.collider;
                diag.Append(string.Format(" | {0} [{1}] {2:F1}m", c.name, LayerMask.LayerToName(c.gameObject.layer), h.distance));

                // characters and the thing you're carrying (its own collider)
                if (c.GetComponentInParent<Character>() != null) { diag.Append(" skip:character"); continue; }
                if (c.GetComponentInParent<GearBase>() != null) { diag.Append(" skip:gear"); continue; }
                // free-floating world items would eat the drop before the ray
                // reached the deck
                if (c.GetComponentInParent<ItemDrop>() != null) { diag.Append(" skip:item"); continue; }
                // creatures can carry a collider that the ray otherwise lands on
                // before the deck under them
                if (c.GetComponentInParent<SeabedCreature>() != null) { diag.Append(" skip:creature"); continue; }

                Ship hitShip = c.GetComponentInParent<Ship>();
                Vector3 point;
                Vector3 deckNormal;

                if (hitShip != null)
                {
                    deckNormal = hitShip.transform.up;
                    Vector3 deck;
                    if (!FindDeckUnder(player, hitShip, h.point, out deck))
                    {
                        refusal = "Aim at the floor of the boat.";
                        diag.Append(" ship:" + Util.PrefabName(hitShip.gameObject) + " REFUSED: no deck under that spot");
                        break;
                    }
                    point = deck;
                    diag.Append(string.Format(" ship:{0} deck@{1:F2}", Util.PrefabName(hitShip.gameObject), deck.y));
                }
                else
                {
                    // ground / rock / raft: only reach-limited, not steep, not in the water
                    deckNormal = h.normal;
                    point = h.point;
                    // normal.y 0.7 is a slope of about 45.6 degrees; anything steeper is refused.
                    if (h.normal.y < 0.7f)
                    {
                        refusal = "That's too steep.";
                        diag.Append(string.Format(" REFUSED: steep (normal.y {0:F2})", h.normal.y));
                        break;
                    }
                    float water = Water.Level(point);
                    // Allows the spot to sit up to 0.2 m below the water surface, for example on a
                    // wet shore.
                    if (point.y < water - 0.2f)
                    {
                        refusal = "Not in the water.";
                        diag.Append(string.Format(" REFUSED: under water ({0:F2} < {1:F2})", point.y, water));
                        break;
                    }
                }

                // Only horizontal distance counts: a point 3 m to the side and 4 m ahead is 5 m
                // away, whatever its height.
                Vector3 toPoint = point - player.transform.position;
                toPoint.y = 0f;
                if (toPoint.magnitude > Plugin.PlaceReach.Value)
                {
                    refusal = "Too far - move closer to where you want to put it.";
                    diag.Append(string.Format(" REFUSED: {0:F1}m away (reach {1:F1}m)", toPoint.magnitude, Plugin.PlaceReach.Value));
                    break;
                }

                // a boat takes only so many of each kind
                if (hitShip != null)
                {
                    ZNetView shipView = hitShip.GetComponent<ZNetView>();
                    int limit = GearBase.ShipGearLimit(hitShip);
                    // self is left out of the count, so moving a piece that is already on this
                    // boat doesn't count against the limit.
                    if (shipView != null && shipView.IsValid() && GearBase.CountGearOnShip(gearType, shipView.GetZDO().m_uid, self) >= limit)
                    {
                        // For example, with limit 1: "This boat can only carry 1 fish box."
                        refusal = string.Format("This boat can only carry {0} {1}{2}.", limit, displayName.ToLowerInvariant(), limit == 1 ? "" : "s");
                        diag.Append(string.Format(" REFUSED: boat limit {0}", limit));
                        break;
                    }
                }

                Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, deckNormal);
                // When the player's forward nearly lines up with the surface normal, its
                // projection is shorter than 0.1. The boat's forward, or world forward on land,
                // gives the heading instead.
                if (forward.sqrMagnitude < 0.01f)
                    forward = Vector3.ProjectOnPlane(hitShip != null ? hitShip.transform.forward : Vector3.forward, deckNormal);

                // The surface normal is the piece's up, so gear on a tilted deck sits flush with
                // it.
                rot = Quaternion.LookRotation(forward.normalized, deckNormal);
                pos = point;
                ship = hitShip;
                found = true;
                diag.Append(" ACCEPTED");
                break;
            }

            if (!quiet) Plugin.Log.LogInfo(diag.ToString());
            if (!found && !quiet) Util.Center(refusal);
            return found;
        }

        /// <summary>Find the deck under a point on a ship, whatever else is in
        /// the way (furniture, the gear's own ghost). The aimed hit is kept as
        /// the point and the deck is looked for in its column and a few close
        /// offsets; on board the surface nearest the player's height wins,
        /// otherwise the highest upward-facing one.</summary>
        private static bool FindDeckUnder(Player player, Ship ship, Vector3 aim, out Vector3 deck)
        {
            deck = default(Vector3);
            Vector3 up = ship.transform.up;
            Vector3 lateral = ship.transform.right * 0.15f;
            Vector3 longitudinal = ship.transform.forward * 0.15f;
            Vector3[] offsets = { Vector3.zero, lateral, -lateral, longitudinal, -longitudinal };

            bool onBoard = ship.IsPlayerInBoat(player) || player.GetStandingOnShip() == ship;
            float reachFrom = player.transform.position.y;
            bool found = false;
            float best = float.MaxValue;

            foreach (Vector3 off in offsets)
            {
                // Each ray starts 0.6 m above the aim along the boat's up and runs 3 m, so it
                // finds decks from 0.6 m above to 2.4 m below the aimed point.
                RaycastHit[] hits = Physics.RaycastAll(
                    aim + off + up * 0.6f, -up, 3f, Util.PlaceMask, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit h in hits)
                {
                    if (h.collider.GetComponentInParent<Ship>() != ship) continue;
                    // A dot below 0.5 means the surface tilts more than 60 degrees from the boat's
                    // up, so it is a wall or side rather than deck.
                    if (Vector3.Dot(h.normal, up) < 0.5f) continue;
                    // On board, the hit closest to the player's foot height wins. Off board, -y
                    // makes the highest hit win, so a lower floor under furniture loses to the top
                    // surface.
                    float dist = onBoard ? Mathf.Abs(h.point.y - reachFrom) : -h.point.y;
                    if (dist < best)
                    {
                        best = dist;
                        // The offset is subtracted back so the result stays in the aimed column;
                        // only its height comes from the hit.
                        deck = h.point - off;
                        found = true;
                    }
                }
                // The centre ray is tried first. The four 0.15 m offsets are only probed when it
                // finds no deck, for example when it passes through a gap. best carries over
                // between offsets, so the nearest hit across all the probed rays wins.
                if (found && off == Vector3.zero) break;
            }

            return found;
        }

        public static void FaceTowards(Player player, Vector3 target)
        {
            Util.Face(player, target - player.transform.position);
        }

        private static void ShowCarryHint(GearBase gear)
        {
            Util.Center(Util.Localize(
                "Carrying the " + gear.DisplayName.ToLowerInvariant() + "\n" +
                Util.KeyHint(Util.KeyUse, "Put it down - on the deck, the ground or in a cart") + "\n" +
                "Hold " + Util.KeyHint("$KEY_Block", "Face where you look while walking")));
        }
    }
}
