/*
 * Runs a lobster pot whose whole state sits in its networked ZDO, so every client draws the same
 * pose, buoy and catch from the stored values. Interaction moves the pot through three states. It
 * is Idle while carried, baited or emptied, Deployed once DeployRoutine throws it from a slow
 * boat, and Hauling while HaulRoutine pulls it up with a boat hook and taps. Both routines run
 * through LocalFishingInput, lock the FishingAnimator, and release the lock and the use claim in a
 * finally block. Each frame, TryGetCustomPose and LateUpdate turn the stored times and positions
 * into the throw arc, sinking, rising, buoy and rope. The catch is rolled only at the end of a
 * completed haul, from the soak time and the bait multiplier.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace IxleLio
{
    /// <summary>A lobster/crab pot: carried on deck, thrown over the side beside the boat (animated throw,
    /// pot sinks, buoy floats behind), soaked for real time, then hauled back with a boat hook with its own
    /// timed animation.</summary>
    public sealed class LobsterPotGear : GearBase
    {
        /// <summary>
        /// Keys of the values kept in the pot's ZDO. ZThrowTime and ZPullTime hold milliseconds,
        /// ZDeployTime holds whole seconds, and ZState holds the State enum as an int.
        /// </summary>
        private const string ZState = "mf_state";
        private const string ZBait = "mf_bait";
        private const string ZBaitMult = "mf_baitmult";
        private const string ZDeployTime = "mf_deployt";
        private const string ZSeabed = "mf_seabed";
        private const string ZBuoy = "mf_buoy";
        private const string ZThrowTime = "mf_throwt";
        private const string ZThrowFrom = "mf_throwfrom";
        private const string ZSinkFrom = "mf_sinkfrom";
        private const string ZHaul = "mf_haul";
        private const string ZHaulShip = "mf_hship";
        private const string ZHaulPos = "mf_hpos";
        private const string ZPullTime = "mf_pullt";

        /// <summary>Seconds from the throw until the pot rests on the seabed.</summary>
        private const float SinkTime = 4f;

        /// <summary>Accepted bait prefab names and how good each one is. Dead bugs don't count as bait.</summary>
        private static readonly (string prefab, float multiplier, string label)[] Baits =
        {
            ("Entrails", 1.4f, "excellent"), ("FishingBait", 1.3f, "excellent"),
            ("FishRaw", 1.3f, "good"), ("Fish", 1.25f, "good"), ("NeckTail", 1.2f, "good"),
            ("RawMeat", 1.0f, "decent"), ("DeerMeat", 1.0f, "decent"), ("SerpentMeat", 1.1f, "good"),
            ("LoxMeat", 1.0f, "decent"),
        };

        public override string ItemName => Ids.LobsterPot;
        public override string DisplayName => "Lobster pot";

        /// <summary>
        /// Saved as its int value under ZState, so the member order is part of the stored data: 0
        /// Idle, 1 Deployed, 2 Hauling.
        /// </summary>
        private enum State { Idle, Deployed, Hauling }

        private BuoyVisual _buoy;
        private CatchDisplay _catch;

        /// <summary>
        /// A missing ZDO reads as Idle, and so does a ZDO with no state key, through the default of
        /// 0.
        /// </summary>
        private State CurrentState => Zdo == null ? State.Idle : (State)Zdo.GetInt(ZState, 0);

        protected override void Awake()
        {
            base.Awake();
            if (!enabled) return;
            // Nothing is built when base.Awake disabled the component.
            _buoy = new BuoyVisual(transform, "buoy");
            // Shows up to six catch items on a ring whose radius is half the model's half-width,
            // 0.08 above the bottom of its local bounds.
            _catch = new CatchDisplay(transform, max: 6, radius: LocalBounds.extents.x * 0.5f, height: LocalBounds.min.y + 0.08f);
        }

        protected override void AppendHoverText(StringBuilder sb)
        {
            var zdo = Zdo;
            switch (CurrentState)
            {
                case State.Idle:
                    var catchList = CatchList.Get(zdo);
                    var bait = zdo.GetString(ZBait, string.Empty);
                    // An empty bait string means unbaited; a baited pot shows the quality label
                    // from Baits.
                    if (bait.Length > 0) sb.Append($"\n<color=#aaddaa>Baited ({BaitLabel(bait)})</color>");
                    else sb.Append("\n<color=#aaaaaa>No bait - use bait on it from your hotbar</color>");
                    if (catchList.Count > 0)
                        sb.Append($"\nCatch: {CatchList.Describe(catchList)}");
                    sb.Append(Key(KeyUse, "Carry"));
                    // The alt action offers catch handling first; throwing is offered only when
                    // the pot is empty and baited, the same order OnInteract uses.
                    if (catchList.Count > 0)
                    {
                        // Same nearby-box rule as the net: sort into a placed fish box, else take it out.
                        sb.Append(Key(KeyAltUse, CatchSorting.FindBoxNear(transform.position, 4.5f) != null
                            ? "Sort catch into fish box" : "Take catch"));
                    }
                    else if (bait.Length > 0)
                        sb.Append(Key(KeyAltUse, "Throw overboard"));
                    break;
                case State.Deployed:
                    // Soak time comes from the current time minus the stored deploy second, e.g.
                    // 1800 s ago reads as 30 min; the display is rounded to whole minutes.
                    var minutes = (float)(Util.Now - zdo.GetLong(ZDeployTime, 0)) / 60f;
                    sb.Append($"\n<color=#aaaaaa>Soaking for {minutes:F0} min</color>");
                    // The hook hint is measured against the buoy spot, since the pot itself lies
                    // on the seabed.
                    sb.Append(HookHint(Player.m_localPlayer, zdo.GetVec3(ZBuoy, transform.position)));
                    break;
                case State.Hauling:
                    sb.Append("\n<color=#aaaaaa>Left half-hauled</color>").Append(Key(KeyUse, "Let it back down"));
                    break;
            }
        }

        public override string GetHoverName() => CurrentState == State.Idle ? DisplayName : "Lobster pot buoy";

        /// <summary>
        /// Reaches further only for a deployed pot while the local player holds a boat hook, using
        /// HookReachBonus (default 3 m).
        /// </summary>
        public override float GetHoverOffset() =>
            CurrentState == State.Deployed && Util.IsEquipped(Player.m_localPlayer, Ids.BoatHook)
                ? Plugin.HookReachBonus.Value : 0f;

        protected override bool OnInteract(Player player, bool alt)
        {
            switch (CurrentState)
            {
                case State.Idle:
                    if (alt)
                    {
                        // An idle pot holding a catch sorts or empties it on alt use; only an
                        // empty pot can be thrown.
                        if (CatchList.Get(Zdo).Count > 0) CatchSorting.Start(player, this);
                        else TryDeploy(player);
                    }
                    else CarryActions.StartPickUp(player, this);
                    return true;
                case State.Deployed:
                    TryHaul(player);
                    return true;
                // The player whose haul routine is still running gets no reset, so an extra press
                // during the taps does not drop the pot.
                case State.Hauling when BusyPlayer == player.GetPlayerID() && player.GetComponent<LocalFishingInput>().IsRunning:
                    return true;
                // Anyone else, or the same player once their routine has ended, finds the pot left
                // half-hauled. It goes back to Deployed with zero progress, and its bait and
                // deploy time are kept.
                case State.Hauling:
                    ClaimOwnership();
                    Zdo.Set(ZHaul, 0f);
                    Zdo.Set(ZState, (int)State.Deployed);
                    Util.Center("The pot was left half-hauled; it's back on the seabed.");
                    return true;
            }
            return false;
        }

        /// <summary>Using bait on an idle pot baits it; any other item is refused.</summary>
        protected override bool OnUseItem(Player player, ItemDrop.ItemData item)
        {
            // Returns false only for a pot that isn't idle. Every refusal below still returns
            // true, so the use is consumed without taking the item.
            if (CurrentState != State.Idle) return false;
            var prefab = Util.ItemPrefabName(item);
            var multiplier = BaitMultiplier(prefab);
            // A zero multiplier marks an item that matches no entry in Baits, or one named with
            // this mod's own prefix.
            if (multiplier <= 0f)
            {
                Util.Center("That's no good as bait. Try raw fish, entrails or meat.");
                return true;
            }
            // A pot that already holds bait refuses a second one before anything is removed from
            // the inventory.
            if (Zdo.GetString(ZBait, string.Empty).Length > 0)
            {
                Util.Center("The pot is already baited.");
                return true;
            }
            // Ownership is claimed before the item is removed and the ZDO is written.
            ClaimOwnership();
            player.GetInventory().RemoveOneItem(item);
            Zdo.Set(ZBait, prefab);
            Zdo.Set(ZBaitMult, multiplier);
            Util.Center($"Baited the pot ({BaitLabel(prefab)} bait).");
            return true;
        }

        public override bool CanPack(Player player, out string reason)
        {
            reason = null;
            // A pot holding any catch cannot be packed, which keeps the catch list from being lost
            // with it.
            if (CatchList.Get(Zdo).Count > 0)
            {
                reason = "Empty the catch first.";
                return false;
            }
            return true;
        }

        public override void OnPacked(Player player)
        {
            var bait = Zdo.GetString(ZBait, string.Empty);
            // The stored bait prefab goes back to the packer as one item; the ZDO bait key is not
            // cleared here.
            if (bait.Length > 0) Util.GiveOrDrop(player, bait, 1);
        }

        private void TryDeploy(Player player)
        {
            var fa = player.GetComponent<FishingAnimator>();
            if (fa == null || fa.IsLocked) return;
            var ship = player.GetStandingOnShip();
            // The pot must be bound to the very ship the player stands on, not just to any boat.
            if (ship == null || BoundShip != ship)
            {
                Util.Center("Put the pot on your boat and stand on the boat to throw it.");
                return;
            }
            // Uses the absolute speed, so reversing faster than MaxDeployShipSpeed (default 3 m/s)
            // also blocks the throw.
            if (Mathf.Abs(ship.GetSpeed()) > Plugin.MaxDeployShipSpeed.Value)
            {
                Util.Center("Slow the boat down first.");
                return;
            }
            if (Zdo.GetString(ZBait, string.Empty).Length == 0)
            {
                Util.Center("Bait the pot first: use raw fish, entrails or meat on it from your hotbar.");
                return;
            }
            // The pot lands 5.5 m ahead of the player, and that spot must also pass the
            // MinPotDepth check.
            if (!FindThrowTarget(player, ship, 5.5f, out var target)) return;
            if (!Water.CheckDeploySpot(target, Plugin.MinPotDepth.Value, "pot")) return;
            // TryBeginUse is the last gate, so a failed check above never leaves the pot claimed.
            if (!TryBeginUse(player)) return;
            player.GetComponent<LocalFishingInput>().Run(DeployRoutine(player, fa, target));
        }

        /// <summary>Where a gear piece chucked in the direction the player is looking lands: at the player
        /// plus <paramref name="distance"/> along the horizontal part of the look, on the water surface.
        /// Rejects a blocked landing spot.</summary>
        internal static bool FindThrowTarget(Player player, Ship ship, float distance, out Vector3 target)
        {
            var look = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.transform.forward;
            look.y = 0f;
            // A look nearly straight up or down leaves a horizontal part shorter than 0.1 (squared
            // under 0.01), so the player's facing is used instead.
            look = look.sqrMagnitude > 0.01f ? look.normalized : player.transform.forward;
            target = player.transform.position + look * distance;
            target.y = Water.Level(target);

            // The ray starts 8 m above the target and runs 8.5 m down, covering the space to 0.5 m
            // under the water surface. Any solid hit rejects the spot, and a hit on the player's
            // own ship means they are aiming at the deck.
            if (Physics.Raycast(target + Vector3.up * 8f, Vector3.down, out var hit, 8.5f,
                Util.SolidMask, QueryTriggerInteraction.Ignore))
            {
                Util.Center(hit.collider.GetComponentInParent<Ship>() == ship
                    ? "Face the water to throw it over the side."
                    : "There's something in the way.");
                return false;
            }
            return true;
        }

        /// <summary>Pick up, throw (the arc needs real clip time), sink, buoy floats from then on.</summary>
        private IEnumerator DeployRoutine(Player player, FishingAnimator fa, Vector3 target)
        {
            fa.Lock();
            try
            {
                CarryActions.FaceTowards(player, target);
                player.HideHandItems(false, true);
                // Without the pick-up clip, a fixed 0.6 s wait is used.
                var hasPickUp = ModAssets.Clip(Clips.PickUp) != null;
                SetCarrier(player);
                fa.Play(Clips.PickUp, repeat: false, fade: 0.2f, clipMaxSeconds: 2.2f);
                yield return new WaitForSeconds(hasPickUp ? Clips.PickUpSettled : 0.6f);

                var throwLen = fa.Play(Clips.ThrowBuoy, repeat: false, fade: 0.25f, clipMaxSeconds: 2f);
                var hasThrowClip = ModAssets.Clip(Clips.ThrowBuoy) != null;
                // The release moment is the clip's own release time, or 0.5 s when the throw clip
                // is missing.
                var release = hasThrowClip ? Clips.ThrowRelease : 0.5f;
                yield return new WaitForSeconds(release);

                // The pot's carried position starts the sink path; the right hand, when found,
                // starts the buoy's throw arc.
                var from = transform.position;
                var holdPoint = from;
                var rightHand = fa.Bone(HumanBodyBones.RightHand);
                if (rightHand != null) holdPoint = rightHand.position;
                // Resting pose the pot settles into on the seabed.
                var seabed = Water.SeabedBelow(target) + Vector3.up * 0.05f;

                // Ownership is claimed, and every throw value is written before ZState flips to
                // Deployed. The throw time keeps milliseconds for the animation, while the deploy
                // time keeps whole seconds for the soak clock.
                var now = Util.Now;
                ClaimOwnership();
                var zdo = Zdo;
                ClearCarrier();
                fa.Carried = null;
                zdo.Set(ZSinkFrom, from);
                zdo.Set(ZThrowFrom, holdPoint);
                zdo.Set(ZThrowTime, (long)(now * 1000));
                zdo.Set(ZBuoy, target);
                zdo.Set(ZSeabed, seabed);
                zdo.Set(ZDeployTime, (long)now);
                zdo.Set(ZHaul, 0f);
                // Starts the soak with an empty catch list.
                CatchList.Set(zdo, new List<string>());
                // The resting pose gets a random heading around the vertical axis.
                SetFreePose(seabed, Quaternion.Euler(0, Random.Range(0, 360f), 0));
                zdo.Set(ZState, (int)State.Deployed);

                // Lets the rest of the throw clip play out, at least 0.2 s; e.g. a 2 s clip with a
                // 0.5 s release waits 2 - 0.5 - 0.3 = 1.2 s.
                yield return new WaitForSeconds(Mathf.Max(0.2f, throwLen - release - 0.3f));
                fa.Stop(0.3f);
            }
            finally
            {
                // Cancelled before the release: the throw never happened, so the pot is put back down.
                if (IsCarried && CurrentState == State.Idle)
                {
                    var ship = player != null ? player.GetStandingOnShip() : null;
                    PlaceAt(transform.position, Quaternion.Euler(0f, transform.eulerAngles.y, 0f), ship);
                    if (fa != null) fa.Carried = null;
                }
                // Runs on completion and on cancellation alike, releasing the use claim, the
                // animator lock and the hand items.
                EndUse();
                fa.Unlock();
                Util.ShowHandItems(player);
            }
            // Reached only when the routine runs to its end; a stopped coroutine runs the finally
            // block but not this line.
            Util.TopLeft("Pot away. Come back later with a boat hook to haul it.");
        }

        private void TryHaul(Player player)
        {
            var fa = player.GetComponent<FishingAnimator>();
            if (fa == null || fa.IsLocked) return;
            if (!Util.IsEquipped(player, Ids.BoatHook))
            {
                Util.Center("You need a boat hook equipped to reach the buoy.");
                return;
            }
            var ship = player.GetStandingOnShip();
            if (ship == null)
            {
                Util.Center("Haul it from a boat.");
                return;
            }
            // Reach is checked against the stored buoy spot, not the pot on the seabed.
            if (!CheckHookReach(player, Zdo.GetVec3(ZBuoy, transform.position), true)) return;
            // Claimed last, so a refused check never holds the pot.
            if (!TryBeginUse(player)) return;
            player.GetComponent<LocalFishingInput>().Run(HaulRoutine(player, fa, ship));
        }

        /// <summary>Extra heading for the pot's model while it is carried.</summary>
        protected override float CarryYaw => 180f;

        /// <summary>Hook the buoy, haul it up with taps, then lift the pot aboard and put it down on deck
        /// with its catch.</summary>
        private IEnumerator HaulRoutine(Player player, FishingAnimator fa, Ship ship)
        {
            fa.Lock();
            // Filled in by HaulLoop.Run; only its Completed flag is read afterwards.
            var result = new HaulLoop.Result();
            // Stays null until the hands are freed, and is handed back to RestoreHands in the
            // finally block.
            ItemDrop.ItemData stowedHook = null;
            try
            {
                var zdo = Zdo;
                var buoy = zdo.GetVec3(ZBuoy, transform.position);
                // Where the line comes aboard: a step from the player towards the buoy, stored relative
                // to the boat.
                var toBuoy = buoy - player.transform.position;
                toBuoy.y = 0f;
                toBuoy = toBuoy.sqrMagnitude > 0.01f ? toBuoy.normalized : player.transform.forward;
                // The boarding point is 0.9 m towards the buoy and 0.3 m up from the player's
                // position.
                var board = player.transform.position + toBuoy * 0.9f + Vector3.up * 0.3f;
                ClaimOwnership();
                // Saved as the ship's ZDO id plus a point in the ship's local space, so HaulAnchor
                // on any client can rebuild a world point that moves with the boat.
                zdo.Set(ZHaulShip, ship.GetComponent<ZNetView>().GetZDO().m_uid);
                zdo.Set(ZHaulPos, ship.transform.InverseTransformPoint(board));
                zdo.Set(ZPullTime, (long)(Util.Now * 1000));
                zdo.Set(ZHaul, 0f);
                // State flips to Hauling only after the ship, point and pull time are stored.
                zdo.Set(ZState, (int)State.Hauling);

                CarryActions.FaceTowards(player, buoy);
                var pullLen = fa.Play(Clips.PullInBuoy, repeat: false, fade: 0.2f, clipMaxSeconds: 1.5f);
                yield return new WaitForSeconds(pullLen);

                // Free the hands, then the haul taps.
                stowedHook = Util.FreeHands(player);
                // Progress is written to ZHaul on every tap, so each client's TryGetCustomPose
                // raises the pot by the same fraction.
                yield return HaulLoop.Run(player, fa, "Hauling the pot", Plugin.PotHaulTaps.Value, startProgress: 0f,
                    Clips.PotIntro, Clips.PotLoop,
                    progress =>
                    {
                        ClaimOwnership();
                        Zdo.Set(ZHaul, progress);
                    }, result);
                // On a failed haul, the bait and deploy time are left alone, so the soak simply
                // goes on.
                if (!result.Completed)
                {
                    ClaimOwnership();
                    Zdo.Set(ZHaul, 0f);
                    Zdo.Set(ZState, (int)State.Deployed);
                    fa.Stop(0.4f);
                    Util.Center("You let go - the pot sinks back down.");
                    yield break;
                }

                // Hauled: the catch is rolled now, from how long the pot soaked.
                var minutes = (float)(Util.Now - zdo.GetLong(ZDeployTime, 0)) / 60f;
                // A missing bait multiplier reads as 0.5. For example, a pot soaked 30 minutes
                // with FishRaw bait rolls with 30 and 1.3.
                var caught = CatchList.RollPot(minutes, zdo.GetFloat(ZBaitMult, 0.5f));
                var lift = fa.Play(Clips.PotLift, repeat: false, fade: 0.2f, clipMaxSeconds: 1.5f);
                var clipOk = ModAssets.Clip(Clips.PotLift) != null;
                // Each clipOk wait falls back to a fixed shorter time when the lift clip is
                // missing.
                yield return new WaitForSeconds(clipOk ? Clips.PotLiftGrab : 0.3f);

                // From here the pot follows the player as carried until it is set down.
                SetCarrier(player);
                yield return new WaitForSeconds(clipOk ? 1.9333334f : 0.6f);

                // The pot is put on deck before the state returns to Idle. Bait and multiplier are
                // cleared, so the next throw needs fresh bait.
                PlaceOnDeck(player, ship);
                ClaimOwnership();
                zdo.Set(ZState, (int)State.Idle);
                zdo.Set(ZHaul, 0f);
                zdo.Set(ZBait, string.Empty);
                zdo.Set(ZBaitMult, 0f);
                zdo.Set(ZHaulShip, ZDOID.None);
                CatchList.Set(zdo, caught);
                fa.Carried = null;
                // Waits out the lift clip minus its set-down point and 0.1 s, never less than
                // zero. For example, a 2.5 s lift with no clip waits 2.5 - 0.9 - 0.1 = 1.5 s.
                yield return new WaitForSeconds(Mathf.Max(0f, lift - (clipOk ? Clips.PotLiftSetDown : 0.9f) - 0.1f));

                fa.Play(Clips.PotOutro, repeat: false, fade: 0.15f, clipMaxSeconds: 0.5f);
                yield return new WaitForSeconds(Mathf.Max(ModAssets.ClipLength(Clips.PotOutro, 0.5f) - 0.3f, 0f));
                fa.Stop(0.3f);
                Util.Center(caught.Count == 0
                    ? "The pot came up empty. Leave it down longer next time."
                    : $"Pot hauled: {CatchList.Describe(caught)}.");
            }
            finally
            {
                // Runs on success, on a let-go and on cancellation.
                EndUse();
                fa.Unlock();
                Util.RestoreHands(player, stowedHook);
            }
        }

        /// <summary>Puts the hauled pot down on whatever is below the hands. Falls back to a step out in
        /// front of the player on the given boat.</summary>
        private void PlaceOnDeck(Player player, Ship ship)
        {
            var fa = player.GetComponent<FishingAnimator>();
            var probe = transform.position + Vector3.up * 0.5f;
            // The probe starts 0.3 m above the hands when they are found, else 0.5 m above the
            // pot.
            if (fa != null && fa.GetHandsMid(out var mid)) probe = mid + Vector3.up * 0.3f;

            var fallback = player.transform.position + player.transform.forward * 0.7f;
            var fallbackShip = ship;
            // RaycastAll returns hits in no set order, so they are sorted nearest first. The
            // nearest hit that is neither this pot nor a player wins.
            var hits = Physics.RaycastAll(probe, Vector3.down, 3f, Util.PlaceMask, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                if (hit.collider.GetComponentInParent<GearBase>() == this) continue;
                if (hit.collider.GetComponentInParent<Player>() != null) continue;
                fallback = hit.point;
                // The surface's own ship is passed, which is null when the surface belongs to
                // none.
                fallbackShip = hit.collider.GetComponentInParent<Ship>();
                break;
            }
            // Faces the player's body heading when the animator exists.
            PlaceAt(fallback, fa != null ? fa.BodyYaw() : transform.rotation, fallbackShip);
        }

        /// <summary>The pot's pose while thrown, sinking, resting on the seabed or being hauled up.</summary>
        protected override bool TryGetCustomPose(out Vector3 pos, out Quaternion rot)
        {
            pos = transform.position;
            rot = transform.rotation;
            var zdo = Zdo;
            var st = CurrentState;
            // An idle pot returns false, leaving its pose to the base class.
            if (st == State.Idle) return false;
            var seabed = zdo.GetVec3(ZSeabed, transform.position);
            rot = zdo.GetRotation();
            if (st == State.Deployed)
            {
                // Seconds since the throw: the stored milliseconds are turned back into seconds
                // and taken from the current time.
                var since = (float)(Util.Now - zdo.GetLong(ZThrowTime, 0) / 1000.0);
                if (since < SinkTime)
                {
                    var from = zdo.GetVec3(ZSinkFrom, seabed);
                    var buoy = zdo.GetVec3(ZBuoy, seabed);
                    // Sinking starts 0.4 m below the water surface at the buoy spot.
                    buoy.y = Water.Level(buoy) - 0.4f;
                    if (since < 1.2f)
                    {
                        // Up and over the side in an arc, tumbling as it goes.
                        var arc = since / 1.2f;
                        // The arc lasts 1.2 s, and its height term 5.2·a·(1−a) peaks at 1.3 m
                        // halfway (a = 0.5). Over the flight it tumbles up to 70° and 25°.
                        pos = Vector3.Lerp(from, buoy, arc) + Vector3.up * (5.2f * arc * (1f - arc));
                        rot = rot * Quaternion.Euler(arc * 70f, 0f, arc * 25f);
                    }
                    else
                        // Sinks from just below the surface to its resting pose.
                        pos = Vector3.Lerp(buoy, seabed, Mathf.SmoothStep(0f, 1f, (since - 1.2f) / 2.8f));
                    return true;
                }
                pos = seabed;
                return true;
            }
            // Hauling: rises from the seabed towards the spot below where the line comes aboard.
            var slot = HaulAnchor(zdo);
            var t = zdo.GetFloat(ZHaul, 0f);
            // The pot rises from the seabed to 0.9 m below the boarding point; at progress 0.5 it
            // sits midway.
            pos = Vector3.Lerp(seabed, slot + Vector3.down * 0.9f, t);
            return true;
        }

        /// <summary>
        /// Caches the hauling ship together with the id it was looked up for.
        /// </summary>
        private ZDOID _haulShipId = ZDOID.None;
        private Ship _haulShip;

        /// <summary>Where the line comes aboard, riding with the hauling boat; the buoy spot when that boat
        /// isn't loaded.</summary>
        private Vector3 HaulAnchor(ZDO zdo)
        {
            var shipId = zdo.GetZDOID(ZHaulShip);
            // A changed id, including a change to None, drops the cached ship.
            if (shipId != _haulShipId)
            {
                _haulShipId = shipId;
                _haulShip = null;
            }
            // While the ship is not found, the lookup repeats on every call.
            if (_haulShip == null && !shipId.IsNone() && ZNetScene.instance != null)
            {
                var go = ZNetScene.instance.FindInstance(shipId);
                _haulShip = go != null ? go.GetComponent<Ship>() : null;
            }
            return _haulShip != null
                ? _haulShip.transform.TransformPoint(zdo.GetVec3(ZHaulPos, Vector3.zero))
                : zdo.GetVec3(ZBuoy, transform.position);
        }

        /// <summary>
        /// Colliders are requested only in the Idle state.
        /// </summary>
        protected override bool CollidersWanted() => CurrentState == State.Idle;

        protected override void LateUpdate()
        {
            base.LateUpdate();
            var zdo = Zdo;
            if (zdo == null || _buoy == null) return;
            var st = CurrentState;
            // Catch items are drawn only on an idle pot that nobody is carrying.
            _catch.Refresh(CatchList.Get(zdo), st == State.Idle && !IsCarried);
            if (st == State.Idle)
            {
                ClearHookTarget();
                _buoy.Show(false);
                return;
            }
            _buoy.Show(true);
            var anchor = zdo.GetVec3(ZBuoy, transform.position);
            Vector3 top;
            if (st == State.Deployed)
            {
                ClearHookTarget();
                // The throw start comes from the stored wall-clock time, so every client sees the same arc.
                var throwTime = zdo.GetLong(ZThrowTime, 0) / 1000.0;
                var from = zdo.GetVec3(ZThrowFrom, anchor);
                // While ThrowArc reports the buoy in flight, it is placed on the arc; afterwards
                // Float(anchor) gives the top point the rope ties to.
                if (ThrowArc.Evaluate(from, anchor, throwTime, out top))
                    _buoy.Place(top);
                else
                    top = _buoy.Float(anchor);
            }
            else
            {
                var slot = HaulAnchor(zdo);
                // The buoy is drawn up to the boat over the first seconds of the pull.
                var pt = zdo.GetLong(ZPullTime, 0);
                var pullTime = (float)(Util.Now - pt / 1000.0);
                // The buoy starts moving 1 s into the pull and reaches the boat at 5 s. For
                // example, at 3 s InverseLerp gives 0.5, and smoothstep keeps 0.5, so it sits
                // halfway.
                var surface = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, 5f, pullTime));
                var bottom = anchor;
                bottom.y = Water.Level(anchor) - 0.15f;    // just below the surface
                top = HookedBuoyPosition(Vector3.Lerp(bottom, slot, surface), slot, pt);
                _buoy.Place(top);
            }
            // The rope runs from the buoy top to the top of the pot's local bounds.
            _buoy.Rope(top, transform.position + Vector3.up * LocalBounds.max.y);
        }

        private static float BaitMultiplier(string prefabName)
        {
            // Matching is by prefix in the order of Baits, so the first listed match wins. For
            // example, "FishRaw" gets 1.3 before the shorter "Fish" entry is reached, and a name
            // starting with this mod's prefix gets 0.
            if (string.IsNullOrEmpty(prefabName) || prefabName.StartsWith(Ids.Prefix)) return 0f;
            foreach (var bait in Baits)
                if (prefabName.StartsWith(bait.prefab)) return bait.multiplier;
            return 0f;
        }

        /// <summary>
        /// Same prefix order as BaitMultiplier; any name with no match is labelled "poor".
        /// </summary>
        private static string BaitLabel(string prefabName)
        {
            foreach (var bait in Baits)
                if (prefabName.StartsWith(bait.prefab)) return bait.label;
            return "poor";
        }

        internal void AddSoakMinutes(float minutes)
        {
            // Works only on a deployed pot.
            if (CurrentState != State.Deployed) return;
            ClaimOwnership();
            // Moves the deploy time back by whole seconds, so the pot reads as soaked longer. For
            // example, 10 minutes shifts it 600 s earlier.
            Zdo.Set(ZDeployTime, Zdo.GetLong(ZDeployTime, 0) - (long)(minutes * 60f));
        }

        /// <summary>Puts the pot back to idle at the given spot.</summary>
        internal void ResetToIdleAt(Vector3 pos, Quaternion rot, Ship ship)
        {
            // Only the state, haul progress and use claim are reset; bait, catch, deploy time and
            // stored ship id stay as they were.
            ClaimOwnership();
            Zdo.Set(ZState, (int)State.Idle);
            Zdo.Set(ZHaul, 0f);
            EndUse();
            PlaceAt(pos, rot, ship);
        }

        internal string StateName => CurrentState.ToString();
    }
}
