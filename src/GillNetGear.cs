/*
 * Runs a two-buoy gill net whose whole lifecycle lives in its networked ZDO: a State value plus
 * buoy positions, paid-out length, timestamps and haul progress. OnInteract branches on that
 * state. Idle leads to carrying, catch sorting or DeployRoutine, Deployed leads to HaulRoutine,
 * and a Feeding or Hauling net left by someone else gets reset. Both coroutines run on the
 * player's LocalFishingInput, claim ownership of the ZDO before writing, and release the gear
 * through EndUse in their finally blocks. LateUpdate reads the same ZDO every frame and rebuilds
 * the pile, buoys, catch display and stretched net model from it, so every client draws the net
 * from shared data alone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace IxleLio
{
    /// <summary>Two buoys joined by a net the player pays out from a boat. Once the end buoy is dropped the net soaks, and from
    /// the boat it's hauled back in with a boat hook for whatever it caught.</summary>
    public sealed class GillNetGear : GearBase
    {
        /// <summary>
        /// Stored in the ZDO as its int value under ZState, so the numbers must stay fixed; a
        /// missing key reads as 0, which is Idle.
        /// </summary>
        private enum State { Idle = 0, Feeding = 1, Deployed = 2, Hauling = 3 }

        /// <summary>
        /// World-space positions, except ZHaulPos, which is in the hauling boat's local space.
        /// ZThrowTime and ZPullTime hold milliseconds (Util.Now × 1000), while ZDeployTime holds
        /// whole seconds.
        /// </summary>
        private const string ZState = "mf_state", ZStart = "mf_bstart", ZEnd = "mf_bend", ZLength = "mf_len", ZDeployTime = "mf_deployt",
            ZThrowTime = "mf_throwt", ZThrowFrom = "mf_throwfrom", ZHaul = "mf_haul", ZHaulEnd = "mf_hend", ZHaulShip = "mf_hship", ZHaulPos = "mf_hpos",
            ZPullTime = "mf_pullt";

        /// <summary>
        /// Repositioned each LateUpdate from the ZDO; never authoritative themselves.
        /// </summary>
        private BuoyVisual _startBuoy, _endBuoy;
        /// <summary>
        /// _pile is the child named "visual", shown only in Idle and Feeding; _net is the
        /// instantiated model stretched between the buoys.
        /// </summary>
        private GameObject _pile, _net;
        // the natural pose and size of whatever net model is loaded, so a stretched net scales the right way
        private Vector3 _netAxis = Vector3.right;
        /// <summary>
        /// Set by MeasureNetModel and floored at 0.1 there; they keep 1 when the model has no
        /// meshes, so PlaceNet never divides by zero.
        /// </summary>
        private float _netModelLength = 1f, _netModelHeight = 1f;
        private Vector3 _netBaseScale = Vector3.one;
        private CatchDisplay _catch;

        // the boat the pulled-in end is anchored to while it's being hauled (ZDOID is a struct - track its id, not a null check)
        private ZDOID _haulShipId = ZDOID.None;
        /// <summary>
        /// Cached Ship resolved from _haulShipId; HaulAnchor drops it whenever the id in the ZDO
        /// changes.
        /// </summary>
        private Ship _haulShip;

        /// <summary>
        /// Throw distance in metres: ComputeAim clamps every target to 3..14 from the player.
        /// </summary>
        private const float MinThrow = 3f, MaxThrow = 14f;
        private const float BombThrowRelease = 0.45f;    // when the throw_bomb animation lets go of the buoy

        public override string ItemName => Ids.GillNet;
        public override string DisplayName => "Gill net";
        /// <summary>
        /// A null Zdo also yields Idle.
        /// </summary>
        private State CurrentState => (State)(Zdo?.GetInt(ZState, 0) ?? 0);

        protected override void Awake()
        {
            base.Awake();
            // base.Awake can disable the component; none of the visuals are then built, and
            // LateUpdate bails out on the null _startBuoy.
            if (!enabled) return;
            _pile = transform.Find("visual")?.gameObject;
            _startBuoy = new BuoyVisual(transform, "buoy_start");
            _endBuoy = new BuoyVisual(transform, "buoy_end");
            // The radius passed is the gear's local x extent, but at least 0.35, and the height
            // sits 0.03 above the bottom of its local bounds.
            _catch = new CatchDisplay(transform, 8, Mathf.Max(0.35f, LocalBounds.extents.x), LocalBounds.min.y + 0.03f);
            // the net model, one long side laid along local X, with its colliders taken off
            _net = Object.Instantiate(ModAssets.Model(Ids.ModelNetDeployed,
                new Vector3(10f, 2f, 0.05f)), transform, false);
            _net.name = "net";
            foreach (Collider c in _net.GetComponentsInChildren<Collider>(true)) Destroy(c);
            _net.SetActive(true);
            // The net stays inactive after measuring until PlaceNet activates it for a long enough
            // span.
            MeasureNetModel();
            _net.SetActive(false);
        }

        // the loaded net model - its long side, its natural scale and its natural height - so a rope of any length can be laid out
        private void MeasureNetModel()
        {
            // The root is reset to the parent's origin before its base scale is captured.
            _net.transform.localPosition = Vector3.zero;
            _net.transform.localRotation = Quaternion.identity;
            _netBaseScale = _net.transform.localScale;
            Bounds b = new Bounds();
            bool any = false;
            foreach (MeshFilter mf in _net.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // Maps each child mesh's space into the net root's space, so meshes on nested,
                // offset or rotated children still land in one shared box.
                Matrix4x4 toLocal = _net.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving all 8 corners. For
                    // example, i = 5 (binary 101) is +x, -y, +z.
                    Vector3 c = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 l = toLocal.MultiplyPoint3x4(c);
                    // The first corner seeds the box so that a default Bounds centred on the
                    // origin never gets encapsulated.
                    if (!any) { b = new Bounds(l, Vector3.zero); any = true; }
                    else b.Encapsulate(l);
                }
            }
            // With no meshes found, the defaults (X axis, length and height 1) stand.
            if (!any) return;
            // the long side of a net is always the horizontal one
            _netAxis = b.size.x >= b.size.z ? Vector3.right : Vector3.forward;
            // The length is the box's size along the chosen axis. A model measuring 4 × 1.5 × 0.2
            // gives axis X, length 4 and height 1.5.
            _netModelLength = Mathf.Max(0.1f, Vector3.Scale(b.size, _netAxis).magnitude);
            _netModelHeight = Mathf.Max(0.1f, b.size.y);
        }

        protected override void AppendHoverText(StringBuilder sb)
        {
            ZDO zdo = Zdo;
            switch (CurrentState)
            {
                case State.Idle:
                    // An Idle net offers its catch first. The alt action becomes sorting when a
                    // fish box is within 4.5 m, taking otherwise, and throwing only when the catch
                    // is empty.
                    List<string> caught = CatchList.Get(zdo);
                    if (caught.Count > 0) sb.Append("\nCatch: " + CatchList.Describe(caught));
                    sb.Append(Key(KeyUse, "Carry"));
                    sb.Append(caught.Count > 0 ? Key(KeyAltUse, CatchSorting.FindBoxNear(transform.position, 4.5f) != null ? "Sort catch into fish box" : "Take catch")
                                               : Key(KeyAltUse, "Aim and throw the first buoy"));
                    break;
                case State.Deployed:
                    // ZDeployTime is in seconds, so a net set 900 s ago reads as 15 min.
                    // AddSoakMinutes moves this value back to lengthen the figure.
                    float mins = (float)(Util.Now - zdo.GetLong(ZDeployTime, 0L)) / 60f;
                    float len = zdo.GetFloat(ZLength, 0f);
                    Player local = Player.m_localPlayer;
                    sb.Append($"\n<color=#aaaaaa>{len:F0} m of net, soaking for {mins:F0} min</color>");
                    // The hook hint is measured at whichever buoy is nearer the local player, or
                    // at the gear itself when there is no local player.
                    sb.Append(HookHint(local, local != null ? NearestEnd(zdo, local.transform.position) : transform.position));
                    break;
                // Case order matters: the paying-out player matches here first, and everyone else
                // falls through to the "Left half-way" text below.
                case State.Feeding when IsMine(Player.m_localPlayer):
                    sb.Append("\n<color=#aaaaaa>Paying out - sail away from the first buoy</color>");
                    break;
                case State.Feeding:
                case State.Hauling:
                    sb.Append("\n<color=#aaaaaa>Left half-way</color>" + Key(KeyUse, "Reset"));
                    break;
            }
        }

        public override string GetHoverName() => CurrentState == State.Idle ? DisplayName : "Net buoy";

        /// <summary>
        /// BusyPlayer 0 means nobody is using the gear, so it never matches.
        /// </summary>
        private bool IsMine(Player p) => p != null && BusyPlayer != 0 && BusyPlayer == p.GetPlayerID();

        private Vector3 NearestEnd(ZDO zdo, Vector3 from)
        {
            Vector3 a = zdo.GetVec3(ZStart, transform.position), b = zdo.GetVec3(ZEnd, transform.position);
            // Ties go to the start buoy; missing keys fall back to the gear's own position.
            return Vector3.Distance(from, a) <= Vector3.Distance(from, b) ? a : b;
        }

        // with a boat hook equipped, a set net's buoys can be reached from further away
        public override float GetHoverOffset()
        {
            // The extra reach applies only to a Deployed net and only while the local player holds
            // a boat hook.
            if (CurrentState != State.Deployed || !Util.IsEquipped(Player.m_localPlayer, Ids.BoatHook)) return 0f;
            return Plugin.HookReachBonus.Value;
        }

        protected override bool OnInteract(Player player, bool alt)
        {
            switch (CurrentState)
            {
                case State.Idle:
                    if (!alt)
                    {
                        CarryActions.StartPickUp(player, this);
                        return true;
                    }
                    // Alt use empties an existing catch before a new throw is allowed.
                    if (CatchList.Get(Zdo).Count > 0) CatchSorting.Start(player, this);
                    else TryDeploy(player);
                    return true;
                case State.Deployed:
                    TryHaul(player);
                    return true;
                case State.Feeding when IsMine(player):
                    Util.Center("Sail away from the first buoy to pay the net out, then press Shift+E to drop the end buoy.");
                    return true;
                // The hauling player's own presses are swallowed while the routine runs, so they
                // can't reset their own haul.
                case State.Hauling when IsMine(player) && player.GetComponent<LocalFishingInput>().IsRunning:
                    return true;
                case State.Feeding:
                case State.Hauling:
                    // A stranded Hauling net goes back to Deployed with its buoy positions and
                    // deploy time untouched, while a stranded Feeding net goes back to Idle.
                    // Either way haul progress is zeroed.
                    ClaimOwnership(); Zdo.Set(ZHaul, 0f); Zdo.Set(ZState, CurrentState == State.Hauling ? (int)State.Deployed : (int)State.Idle);
                    Util.Center("The net was left half-way; it's been reset.");
                    return true;
            }
            return false;
        }

        public override bool CanPack(Player player, out string reason)
        {
            // Packing is refused while any catch remains; a null reason means allowed.
            reason = CatchList.Get(Zdo).Count > 0 ? "Empty the catch first." : null;
            return reason == null;
        }

        /// <summary>Throw the first buoy, then pay the net out as the boat moves on.</summary>
        private void TryDeploy(Player player)
        {
            FishingAnimator fa = player.GetComponent<FishingAnimator>();
            // Starting is refused while the animator is locked or already aiming, which also
            // blocks a second deploy during aiming.
            if (fa == null || fa.IsLocked || fa.Aiming) return;
            Ship ship = player.GetStandingOnShip();
            // The net must be bound to the very ship the player is standing on, not just any boat.
            if (ship == null || BoundShip != ship) { Util.Center("Put the net on your boat and stand on the boat to set it."); return; }
            // TryBeginUse claims the gear; the coroutine's finally releases it with EndUse.
            if (!TryBeginUse(player)) return;
            player.GetComponent<LocalFishingInput>().Run(DeployRoutine(player, fa, ship));
        }

        private IEnumerator DeployRoutine(Player player, FishingAnimator fa, Ship ship)
        {
            ZDO zdo = Zdo;
            AimPreview preview = new AimPreview();
            bool finished = false;
            // Tracks whether fa.Lock was called, so the finally block unlocks only in that case.
            bool locked = false;
            try
            {
                // step 1: aim the first buoy, then throw it
                fa.Aiming = true;
                player.HideHandItems(false, true);
                fa.SetHeldItem("Buoy");

                Vector3 target = default;
                bool thrown = false;
                while (true)
                {
                    // Leaving the boat, dying or a destroyed player ends aiming as a cancel, since
                    // thrown stays false.
                    if (player == null || player.IsDead() || !ship.IsPlayerInBoat(player)) break;
                    bool ok = ComputeAim(player, ship, out target, out string why);
                    Transform hand = fa.Bone(HumanBodyBones.RightHand);
                    preview.Show(hand != null ? hand.position : player.transform.position + Vector3.up * 1.5f, target, ok);
                    HaulHud.Prompt((ok ? "Aim the buoy at open water" : $"<color=#ff9977>{why}</color>") +
                        "\n" + Util.KeyHint("$KEY_Attack", "Throw") + "      " + Util.KeyHint("$KEY_Block", "Cancel"));
                    if (ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock")) break;
                    // A throw needs a valid aim; pressing Attack on a bad spot does nothing and
                    // the loop continues.
                    if (ok && Util.TakeInput(player) && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"))) { thrown = true; break; }
                    yield return null;
                }
                preview.Hide();
                HaulHud.Prompt(null);

                // Cancelling before the throw writes nothing to the ZDO, so the net stays Idle.
                if (!thrown) { fa.Aiming = false; fa.SetHeldItem(null); Util.Center("You put the buoy back."); yield break; }

                // throw it
                ZSyncAnimation sync = player.GetComponent<ZSyncAnimation>();
                if (sync != null) sync.SetTrigger("throw_bomb");
                // This waits until the point in throw_bomb where the buoy leaves the hand, so the
                // arc starts from where the hand actually is.
                yield return new WaitForSeconds(BombThrowRelease);
                Transform handBone = fa.Bone(HumanBodyBones.RightHand);
                fa.SetHeldItem(null);
                fa.Aiming = false;

                // Both buoys start at the landing spot with length 0 and an empty catch, and the
                // state switches to Feeding only after these are in place.
                ClaimOwnership();
                zdo.Set(ZThrowFrom, handBone != null ? handBone.position : player.transform.position + Vector3.up * 1.5f);
                // Kept in milliseconds; LateUpdate divides by 1000 to run ThrowArc from this
                // moment.
                zdo.Set(ZThrowTime, (long)(Util.Now * 1000.0));
                zdo.Set(ZStart, target);
                zdo.Set(ZEnd, target);
                zdo.Set(ZLength, 0f);
                zdo.Set(ZHaul, 0f);
                CatchList.Set(zdo, new List<string>());
                zdo.Set(ZState, (int)State.Feeding);
                Util.ShowHandItems(player);

                float min = Plugin.NetMinLength.Value, max = Plugin.NetMaxLength.Value;
                float write = 0f, cancelHeld = 0f, offBoat = 0f;
                Vector3 feed = target;

                // step 2: sail away from the dropped buoy
                while (true)
                {
                    float dt = Time.deltaTime;
                    if (player == null || player.IsDead()) break;
                    offBoat = ship.IsPlayerInBoat(player) ? 0f : offBoat + dt;
                    if (offBoat > 3f) { Util.Center("You left the boat - the net was pulled back aboard."); break; }

                    // the end of the net trails just behind the player, on the side away from the first buoy
                    Vector3 toGap = target - player.transform.position;
                    toGap.y = 0f;
                    // The feed point sits 0.9 m from the player in the direction of the first
                    // buoy. Within 0.1 m horizontally of that buoy, the player's forward is used
                    // instead.
                    Vector3 astern = toGap.sqrMagnitude > 0.01f ? toGap.normalized : player.transform.forward;
                    feed = player.transform.position + astern * 0.9f;
                    feed.y = Water.Level(feed);
                    // Only the horizontal distance counts. First buoy at (0, 0) and feed at (12,
                    // 5) gives 13 m.
                    float length = Vector3.Distance(new Vector3(target.x, 0f, target.z), new Vector3(feed.x, 0f, feed.z));
                    write -= dt;
                    // ZDO writes are throttled to one every 0.2 s; the local length still updates
                    // each frame.
                    if (write <= 0f) { write = 0.2f; ClaimOwnership(); zdo.Set(ZEnd, feed); zdo.Set(ZLength, length); }

                    bool longEnough = length >= min;
                    HaulHud.Prompt(
                        $"Net paid out: <b>{length:F0} m</b>" + (longEnough ? "" : $" (needs {min:F0} m)") +
                        "\nSail away from the first buoy to pay the net out.\n" +
                        Util.KeyHint(KeyAltUse, longEnough ? "Drop the end buoy" : $"Drop the end buoy (from {min:F0} m)") +
                        "\nHold " + Util.KeyHint("$KEY_Block", "Pull the net back in"));

                    bool holding = Util.TakeInput(player) && (ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"));
                    // Block must be held for over 1 s without a break; releasing resets the timer.
                    cancelHeld = holding ? cancelHeld + dt : 0f;
                    if (cancelHeld > 1f) break;

                    bool altHeld = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
                    // Dropping needs AltPlace held while Use is pressed.
                    bool drop = Util.TakeInput(player) && altHeld && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"));
                    if (drop && !longEnough) HaulHud.Flash($"Not yet - the net needs at least {min:F0} m");
                    // Reaching the configured maximum ends paying out on its own, as if the end
                    // buoy had been dropped.
                    if (length >= max || (drop && longEnough)) { finished = true; zdo.Set(ZLength, length); break; }
                    yield return null;
                }
                HaulHud.Prompt(null);

                // Pulling back or leaving the boat sets Idle, and LateUpdate then hides both buoys
                // and the net.
                if (!finished) { ClaimOwnership(); zdo.Set(ZState, (int)State.Idle); Util.Center("You pulled the net back aboard."); yield break; }

                // drop the end buoy
                float outro = 0f;
                // The outro plays only when the player isn't attached. The ZDO update lands 60% of
                // the way through the clip and the rest plays out afterwards.
                if (player != null && !player.IsAttached())
                {
                    fa.Lock();
                    locked = true;
                    outro = fa.Play(Clips.FeedOutro, false, 0.15f, 0.5f);
                    yield return new WaitForSeconds(outro * 0.6f);
                }
                ClaimOwnership();
                // The final feed point is written directly because the last throttled write may be
                // up to 0.2 s old.
                zdo.Set(ZEnd, feed);
                zdo.Set(ZDeployTime, (long)Util.Now);

                // the net visual sits halfway between the buoys, sunk a touch so it reads as submerged
                Vector3 mid = (target + feed) * 0.5f;
                mid.y = Water.Level(mid) - 1.5f;
                Vector3 along = feed - target; along.y = 0f;
                // The gear itself moves to the net's midpoint 1.5 m below the surface, turned
                // along the net, or unrotated if the buoys nearly coincide.
                SetFreePose(mid, along.sqrMagnitude > 0.01f ? Quaternion.LookRotation(along.normalized) : Quaternion.identity);

                zdo.Set(ZState, (int)State.Deployed);

                if (locked) { yield return new WaitForSeconds(outro * 0.4f); fa.Stop(0.3f); }
                Util.TopLeft($"Net set: {zdo.GetFloat(ZLength, 0f):F0} m. Come back later with a boat hook.");
            }
            finally
            {
                // This runs on every exit, including yield break and cancels, so aim preview,
                // prompts, held item, use claim and hands are always restored.
                preview.Destroy();
                HaulHud.Prompt(null);
                fa.Aiming = false;
                fa.SetHeldItem(null);
                EndUse();
                if (locked) fa.Unlock();
                Util.ShowHandItems(player);
            }
        }

        // ---- aiming ----------------------------------------------------------------------------------------------------------------
        /// <summary>Where the camera is looking, sunk to the water, clamped to the throw range and checked against the world.</summary>
        private static bool ComputeAim(Player player, Ship ship, out Vector3 target, out string why)
        {
            why = null;
            Vector3 origin = player.transform.position;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            Vector3 look = cam != null ? cam.forward : player.transform.forward;
            Vector3 camPos = cam != null ? cam.position : origin + Vector3.up * 1.6f;
            Vector3 flat = new Vector3(look.x, 0f, look.z);
            if (flat.sqrMagnitude < 1e-4f) flat = player.transform.forward;
            flat.Normalize();

            // Looking level or upward leaves the distance at the 14 m maximum.
            float water = Water.Level(origin), dist = MaxThrow;
            if (look.y < -0.02f)
            {
                // Intersects the view ray with the water plane. With the camera 3 m above the
                // water and look.y = -0.3, the ray travels 10 units, and that hit point is then
                // measured horizontally from the player.
                Vector3 aim = camPos + look * ((camPos.y - water) / -look.y) - origin;
                aim.y = 0f;
                if (aim.sqrMagnitude > 0.01f) flat = aim.normalized;
                dist = aim.magnitude;
            }
            // The direction follows the view and the distance is clamped to 3..14 m, so looking
            // straight down still lands 3 m away.
            target = origin + flat * Mathf.Clamp(dist, MinThrow, MaxThrow);
            target.y = Water.Level(target);

            // anything solid at the spot - the boat's own hull included - is in the way
            if (Physics.Raycast(target + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 8.5f, Util.SolidMask, QueryTriggerInteraction.Ignore))
            {
                // A hit on the player's own ship gets its own message.
                why = hit.collider.GetComponentInParent<Ship>() == ship ? "Aim past the side of the boat" : "Something's in the way there";
                return false;
            }
            // Checks run in a fixed order (solid hit, depth, shore distance), and only the first
            // failure is reported.
            float depth = Water.Depth(target);
            if (depth < Plugin.MinNetDepth.Value) { why = $"Too shallow there ({depth:F1} m - the net needs {Plugin.MinNetDepth.Value:F0} m)"; return false; }
            if (Water.ShoreDistance(target, 60f) < Plugin.MinShoreDistance.Value) { why = "Too close to shore - sail further out"; return false; }
            return true;
        }

        private void TryHaul(Player player)
        {
            FishingAnimator fa = player.GetComponent<FishingAnimator>();
            if (fa == null || fa.IsLocked) return;
            if (!Util.IsEquipped(player, Ids.BoatHook))
            {
                Util.Center("You need a boat hook equipped to reach the buoy.");
                return;
            }
            Ship ship = player.GetStandingOnShip();
            // Unlike deploying, hauling works from any ship, not only the one the net is bound to.
            if (ship == null) { Util.Center("Haul it from a boat."); return; }
            // Reach is checked against whichever buoy is nearer.
            if (!CheckHookReach(player, NearestEnd(Zdo, player.transform.position), true)) return;
            if (!TryBeginUse(player)) return;
            player.GetComponent<LocalFishingInput>().Run(HaulRoutine(player, fa, ship));
        }

        private IEnumerator HaulRoutine(Player player, FishingAnimator fa, Ship ship)
        {
            // Locked up front; the finally block always unlocks.
            fa.Lock();
            HaulLoop.Result result = new HaulLoop.Result();
            ItemDrop.ItemData stowedHook = null;
            try
            {
                ZDO zdo = Zdo;
                Vector3 s = zdo.GetVec3(ZStart, transform.position), e = zdo.GetVec3(ZEnd, transform.position);
                // The end buoy is taken only when strictly nearer, so ties pick the start buoy,
                // matching NearestEnd.
                bool endAbaft = Vector3.Distance(player.transform.position, e) < Vector3.Distance(player.transform.position, s);
                Vector3 buoy = endAbaft ? e : s;

                // reach across to the buoy with the boat hook
                Vector3 toward = buoy - player.transform.position;
                toward.y = 0f;
                toward = toward.sqrMagnitude > 0.01f ? toward.normalized : player.transform.forward;
                // The hooked buoy is held 0.9 m toward it and 0.3 m up from the player.
                Vector3 grab = player.transform.position + toward * 0.9f + Vector3.up * 0.3f;

                ClaimOwnership();
                // 1 means the end buoy is hooked and 0 the start buoy. The grab point is stored in
                // the ship's local space so it moves with the boat. Hauling is written last.
                zdo.Set(ZHaulEnd, endAbaft ? 1 : 0);
                zdo.Set(ZHaulShip, ship.GetComponent<ZNetView>().GetZDO().m_uid);
                zdo.Set(ZHaulPos, ship.transform.InverseTransformPoint(grab));
                zdo.Set(ZPullTime, (long)(Util.Now * 1000.0));
                zdo.Set(ZHaul, 0f);
                zdo.Set(ZState, (int)State.Hauling);

                CarryActions.FaceTowards(player, buoy);
                // fa.Play returns the clip length, so the loop starts once the reach animation is
                // done.
                yield return new WaitForSeconds(fa.Play(Clips.PullInBuoy, false, 0.2f, 1.5f));
                // Whatever FreeHands stowed goes back through RestoreHands in finally.
                stowedHook = Util.FreeHands(player);
                // Each progress step p is written to ZHaul; GetEnds uses it to pull the far buoy
                // toward the boat.
                yield return HaulLoop.Run(player, fa, "Hauling the net", Plugin.NetHaulTaps.Value, 0f, Clips.NetIntro, Clips.NetLoop, p => { ClaimOwnership(); Zdo.Set(ZHaul, p); }, result);

                if (!result.Completed)
                {
                    // Letting go keeps the buoy positions and ZDeployTime, so the net keeps
                    // soaking as if never touched.
                    ClaimOwnership(); zdo.Set(ZHaul, 0f); zdo.Set(ZState, (int)State.Deployed);
                    fa.Stop(0.4f);
                    Util.Center("You let go - the net drifts back out.");
                    yield break;
                }

                // got it: the catch depends on how long the net soaked, how long it was and where it's hauled
                float soakMinutes = (float)(Util.Now - zdo.GetLong(ZDeployTime, 0L)) / 60f;
                List<string> caught = CatchList.RollNet(soakMinutes, zdo.GetFloat(ZLength, 20f), player.transform.position);

                float outro = fa.Play(Clips.NetOutro, false, 0.2f, 1f);
                yield return new WaitForSeconds(outro * 0.5f);

                Vector3 landing = player.transform.position + player.transform.forward * 0.8f;
                Ship aboard = ship;
                // A short downward ray from 1.5 m above a point 0.8 m ahead finds the deck. On a
                // hit the gear lands there and takes the Ship of the hit collider, which can be
                // null; otherwise it keeps the haul ship and the unsnapped point.
                if (Physics.Raycast(landing + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3f, Util.PlaceMask, QueryTriggerInteraction.Ignore))
                {
                    landing = hit.point;
                    aboard = hit.collider.GetComponentInParent<Ship>();
                }
                ClaimOwnership();
                PlaceAt(landing, fa.BodyYaw(), aboard);
                zdo.Set(ZState, (int)State.Idle);
                zdo.Set(ZHaul, 0f);
                // Clearing the haul ship lets HaulAnchor drop its cached Ship on the next read.
                zdo.Set(ZHaulShip, ZDOID.None);
                CatchList.Set(zdo, caught);
                // The rest of the outro is split around the placement, ending 0.2 s before the
                // clip does.
                yield return new WaitForSeconds(outro * 0.5f - 0.2f);
                fa.Stop(0.3f);
                Util.Center(caught.Count == 0 ? "The net came up empty. Leave it longer next time." : $"Net hauled: {CatchList.Describe(caught)}. Sort it into a fish box.");
            }
            finally
            {
                EndUse();
                fa.Unlock();
                Util.RestoreHands(player, stowedHook);
            }
        }

        // ---- visuals ---------------------------------------------------------------------------------------------------------------
        // while a line is being wound in, the hooked end sits at its spot on the boat
        private Vector3 HaulAnchor(ZDO zdo, Vector3 fallback)
        {
            ZDOID id = zdo.GetZDOID(ZHaulShip);
            // ZDOID is a struct, so a change is detected by comparing ids. The cache is then
            // cleared and looked up again only while the ship is unknown.
            if (id != _haulShipId) { _haulShipId = id; _haulShip = null; }
            if (_haulShip == null && !id.IsNone() && ZNetScene.instance != null)
            {
                GameObject ho = ZNetScene.instance.FindInstance(id);
                _haulShip = ho != null ? ho.GetComponent<Ship>() : null;
            }
            // The stored boat-local grab point is turned back into world space. If the ship isn't
            // loaded here, the buoy's own position is used.
            return _haulShip != null ? _haulShip.transform.TransformPoint(zdo.GetVec3(ZHaulPos, Vector3.zero)) : fallback;
        }

        /// <summary>The two buoy positions and which ends are on a boat's rail, from the shared ZDO. While one is hooked it's
        /// pulled over to the boat over ~4 s, and the other end follows as the net is hauled.</summary>
        private void GetEnds(ZDO zdo, State state, out Vector3 a, out Vector3 b, out bool aAtRail, out bool bAtRail)
        {
            a = zdo.GetVec3(ZStart, transform.position);
            b = zdo.GetVec3(ZEnd, transform.position);
            aAtRail = bAtRail = false;
            if (state != State.Hauling) return;
            bool hooked = zdo.GetInt(ZHaulEnd, 0) == 1;
            Vector3 grab = HaulAnchor(zdo, hooked ? b : a);
            // Precedence divides only the millisecond stamp by 1000, so this is seconds since the
            // pull began. InverseLerp gives 0 until 1 s and 1 at 5 s; at 3 s it is 0.5, and
            // SmoothStep keeps 0.5.
            float f = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, 5f, (float)(Util.Now - zdo.GetLong(ZPullTime, 0L) / 1000.0)));     // the hook reaches for ~1 s before the wind-in starts
            float haul = zdo.GetFloat(ZHaul, 0f);
            // The hooked buoy moves by the time curve f, while the far buoy follows haul progress,
            // reaching the grab point at progress 1.
            if (hooked) { b = Vector3.Lerp(b, grab, f); a = Vector3.Lerp(a, grab, haul); bAtRail = f > 0.99f; }
            else        { a = Vector3.Lerp(a, grab, f); b = Vector3.Lerp(b, grab, haul); aAtRail = f > 0.99f; }
        }

        // while hauling, the gear sits under the water halfway between the two ends
        protected override bool TryGetCustomPose(out Vector3 pos, out Quaternion rot)
        {
            // The out values are always set; only Hauling returns true and overrides the pose.
            pos = transform.position;
            rot = transform.rotation;
            if (CurrentState != State.Hauling) return false;
            ZDO zdo = Zdo;
            GetEnds(zdo, State.Hauling, out Vector3 s, out Vector3 e, out _, out _);
            pos = (s + e) * 0.5f;
            pos.y = Water.Level(pos) - 1.5f;
            return true;
        }

        /// <summary>
        /// Colliders exist only while Idle, so a set or moving net doesn't block anything.
        /// </summary>
        protected override bool CollidersWanted() => CurrentState == State.Idle;

        protected override void LateUpdate()
        {
            base.LateUpdate();
            ZDO zdo = Zdo;
            // _startBuoy is null when Awake returned early.
            if (zdo == null || _startBuoy == null) return;
            State state = CurrentState;
            // The catch shows only on an Idle net that isn't being carried.
            _catch.Refresh(CatchList.Get(zdo), state == State.Idle && !IsCarried);

            bool visible = state == State.Idle || state == State.Feeding;
            if (_pile != null && _pile.activeSelf != visible) _pile.SetActive(visible);
            // while feeding, shrink the pile as the net pays out
            if (_pile != null && state == State.Feeding)
            {
                // The pile shrinks to at most 40% height: 20 m paid out of a 40 m maximum gives 1
                // − 0.6 × 0.5 = 0.7. The maximum is floored at 1 to avoid dividing by zero.
                float left = 1f - 0.6f * Mathf.Clamp01(zdo.GetFloat(ZLength, 0f) / Mathf.Max(1f, Plugin.NetMaxLength.Value));
                _pile.transform.localScale = new Vector3(1f, left, 1f);
            }
            else if (_pile != null) _pile.transform.localScale = Vector3.one;

            // An Idle net hides its buoys and net and clears any hook target.
            if (state == State.Idle) { ClearHookTarget(); _startBuoy.Show(false); _endBuoy.Show(false); _net.SetActive(false); return; }

            GetEnds(zdo, state, out Vector3 a, out Vector3 b, out bool aAtRail, out bool bAtRail);
            if (state == State.Hauling)
            {
                bool hooked = zdo.GetInt(ZHaulEnd, 0) == 1;
                Vector3 grab = HaulAnchor(zdo, hooked ? b : a);
                long pt = zdo.GetLong(ZPullTime, 0L);
                if (hooked) b = HookedBuoyPosition(b, grab, pt); else a = HookedBuoyPosition(a, grab, pt);
            }
            else ClearHookTarget();

            _startBuoy.Show(true);
            // During Feeding the start buoy rides the throw arc while Evaluate reports it still in
            // flight, then floats at its spot.
            if (state == State.Feeding && ThrowArc.Evaluate(zdo.GetVec3(ZThrowFrom, a), a, zdo.GetLong(ZThrowTime, 0L) / 1000.0, out Vector3 inAir))
                _startBuoy.Place(inAir);
            else if (state == State.Hauling && (aAtRail || zdo.GetInt(ZHaulEnd, 0) == 0)) _startBuoy.Place(inAir = a);
            else inAir = _startBuoy.Float(a);

            Vector3 endShown = b;
            // The end buoy stays hidden while paying out; the net then runs straight to the raw
            // feed point in ZEnd.
            bool endVisible = state != State.Feeding;
            _endBuoy.Show(endVisible);
            if (endVisible)
            {
                if (state == State.Hauling && (bAtRail || zdo.GetInt(ZHaulEnd, 0) == 1)) _endBuoy.Place(endShown = b);
                else endShown = _endBuoy.Float(b);
            }
            PlaceNet(inAir, state == State.Feeding ? b : endShown);

            _startBuoy.HideRope(); _endBuoy.HideRope();
        }

        private void PlaceNet(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            d.y = 0f;
            float len = d.magnitude;
            // Spans under 0.5 m horizontally hide the net rather than scaling it toward zero.
            if (len < 0.5f) { _net.SetActive(false); return; }
            _net.SetActive(true);
            Vector3 mid = (a + b) * 0.5f;
            // Lowered by half the measured model height plus 0.1 m below the water at the
            // midpoint.
            mid.y = Water.Level(mid) - _netModelHeight * 0.5f - 0.1f;
            // The right-hand rotation first turns the model's long axis onto forward, then
            // LookRotation turns forward along the horizontal span.
            Quaternion rot = Quaternion.LookRotation(d / len, Vector3.up) * Quaternion.FromToRotation(_netAxis, Vector3.forward);
            _net.transform.SetPositionAndRotation(mid, rot);
            // stretch the model out to match the rope's length, along its long side only
            float factor = len / _netModelLength;
            // Only the long axis is scaled. A 4 m model across a 12 m span gives factor 3, so with
            // axis X the scale becomes base × (3, 1, 1).
            _net.transform.localScale = Vector3.Scale(_netBaseScale, Vector3.one + _netAxis * (factor - 1f));
        }

        // ---- interop ---------------------------------------------------------------------------------------------------------------
        /// <summary>Counts extra soak time on a set net.</summary>
        internal void AddSoakMinutes(float minutes)
        {
            if (CurrentState != State.Deployed) return;
            ClaimOwnership();
            // Moving the deploy time back adds soak: 30 minutes moves it back 1800 s. It has no
            // effect unless Deployed.
            Zdo.Set(ZDeployTime, Zdo.GetLong(ZDeployTime, 0L) - (long)(minutes * 60f));
        }

        internal void ResetToIdleAt(Vector3 pos, Quaternion rot, Ship ship)
        {
            // Forces Idle and releases the use claim without touching buoy positions or catch,
            // then places the gear.
            ClaimOwnership();
            Zdo.Set(ZState, (int)State.Idle);
            Zdo.Set(ZHaul, 0f);
            EndUse();
            PlaceAt(pos, rot, ship);
        }

        /// <summary>
        /// The enum name, e.g. "Hauling", read from the ZDO.
        /// </summary>
        internal string StateName => CurrentState.ToString();
    }
}
