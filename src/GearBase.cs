using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using UnityEngine;

namespace IxleLio
{
    // Common behaviour of the moored pieces of gear: they live on a boat (or free in the water), they
    // can be carried back to the boat to be repacked, and only one person can use them at a time.
    //
    // Where a piece of gear is lives in itself (owned by whoever owns its ZNetView):
    //   - on (or last on) a boat: the boat's ZDOID + the gear's position/rotation relative to that boat
    //   - carried: the carrying player's ZDOID
    //   - free in the water: just an ordinary world position/rotation
    public abstract class GearBase : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every live piece registers in Awake and leaves in OnDestroy. The boat counts and the
        /// console commands read this list.
        /// </summary>
        public static readonly List<GearBase> Instances = new List<GearBase>();

        private const string ZCarrier = "mf_carrier";   // ZDOID of the carrier, None when not carried
        private const string ZShip    = "mf_ship";      // ZDOID of the boat, None when on the water
        private const string ZShipPos = "mf_spos";      // position relative to the ship (object space)
        private const string ZShipRot = "mf_srot";      // rotation relative to the ship
        private const string ZBusy    = "mf_busy";      // long: id of the player using it, 0 = nobody
        private const string ZBusyTime= "mf_busyt";     // long: time stamp of the last use claim

        private const float BlendTime = 0.25f; // seconds to ease between poses when it changes

        public ZNetView NView => m_nview;
        public ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        public abstract string ItemName { get; }
        public abstract string DisplayName { get; }
        public Bounds LocalBounds => _localBounds;
        public Ship BoundShip => _ship;
        public ZDOID BoundShipId => _shipId;

        protected ZNetView m_nview;

        private Collider[] _colliders;
        private Bounds _localBounds;
        private ZDOID _shipId = ZDOID.None;
        private Ship _ship;
        private float _shipMissingTime;
        private ZDOID _carrierId = ZDOID.None;
        private Player _carrier;
        private float _carrierMissingTime;
        /// <summary>
        /// -1 marks that no pose has been applied yet.
        /// </summary>
        private int _poseMode = -1;
        private float _blend = 1f;
        private Vector3 _blendPos;
        private Quaternion _blendRot;
        private float _zdoWriteTimer;
        private Vector3 _hookTarget;
        private bool _hookTargetValid;
        private const string ZShipKind = "mf_shipkind"; // PrefabName of the boat this gear is meant for
        private float _rebindTimer;

        public FishingAnimator CarrierAnimator => _carrier != null ? _carrier.GetComponent<FishingAnimator>() : null;
        public bool IsCarried => !_carrierId.IsNone();

        // the prefab, if any, for a syncable inventory item that is a piece of gear
        public static GameObject GearPrefabForItem(string itemName)
        {
            switch (itemName)
            {
                case Ids.LobsterPot: return PrefabFactory.Get(Ids.LobsterPotGear);
                case Ids.GillNet: return PrefabFactory.Get(Ids.GillNetGear);
                case Ids.FishBox: return PrefabFactory.Get(Ids.FishBoxGear);
                default: return null;
            }
        }

        protected virtual void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            _colliders = GetComponentsInChildren<Collider>(true);
            _localBounds = ComputeLocalBounds();
            Instances.Add(this);
        }

        protected virtual void OnDestroy()
        {
            Instances.Remove(this);
            var a = CarrierAnimator;
            // Stops the carrier's animator from keeping a reference to a destroyed piece.
            if (a != null && a.Carried == this) a.Carried = null;
        }

        private Bounds ComputeLocalBounds()
        {
            var first = false;
            // With no mesh renderer, the bounds fall back to a 0.4 m cube at the origin.
            var b = new Bounds(Vector3.zero, Vector3.one * 0.4f);
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh renderers count, so particles or other renderers don't inflate the
                // bounds.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                var wb = r.bounds;
                var c = transform.InverseTransformPoint(wb.center);
                var e = transform.InverseTransformVector(wb.extents);
                e = new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z));
                var lb = new Bounds(c, e * 2f);
                if (!first) { b = lb; first = true; }
                else b.Encapsulate(lb);
            }
            return b;
        }

        // ----- pose -------------------------------------------------------------------------------

        protected virtual void LateUpdate()
        {
            var zdo = Zdo;
            if (zdo == null) return;

            ResolveCarrier(zdo);
            ResolveShip(zdo);

            int mode;
            Vector3 pos;
            Quaternion rot;
            // Poses come in priority order: carried (modes 0-3), custom (10), on a boat (20), free
            // (30).
            if (TryGetCarryPose(out pos, out rot, out mode))
            {
            }
            else if (TryGetCustomPose(out pos, out rot))
            {
                mode = 10;
            }
            else if (TryGetShipPose(zdo, out pos, out rot))
            {
                mode = 20;
            }
            else
            {
                mode = 30;
                pos = zdo.GetPosition();
                rot = zdo.GetRotation();
            }

            // A change of mode eases from the current transform over BlendTime. The first pose,
            // from _poseMode -1, is applied with no blend.
            if (mode != _poseMode)
            {
                if (_poseMode >= 0) { _blend = 0f; _blendPos = transform.position; _blendRot = transform.rotation; }
                _poseMode = mode;
            }
            if (_blend < 1f)
            {
                // At 60 fps, with BlendTime 0.25 s, the blend takes 15 frames.
                _blend = Mathf.Min(1f, _blend + Time.deltaTime / BlendTime);
                var t = Mathf.SmoothStep(0f, 1f, _blend);
                pos = Vector3.Lerp(_blendPos, pos, t);
                rot = Quaternion.Slerp(_blendRot, rot, t);
            }
            transform.SetPositionAndRotation(pos, rot);
            SetCollidersEnabled(!IsCarried && CollidersWanted());

            // The owner copies the computed world pose into the ZDO every 0.5 s, so a piece on a
            // boat or in the hands keeps a current world position. This is the position
            // FindSavedShip compares against later. In free mode the ZDO position is itself the
            // source, so nothing is written.
            if (m_nview.IsOwner() && mode != 30)
            {
                _zdoWriteTimer -= Time.deltaTime;
                if (_zdoWriteTimer <= 0f)
                {
                    _zdoWriteTimer = 0.5f;
                    zdo.SetPosition(pos);
                    zdo.SetRotation(rot);
                }
            }
        }

        // ----- carrier ----------------------------------------------------------------------------

        private void ResolveCarrier(ZDO zdo)
        {
            var cid = zdo.GetZDOID(ZCarrier);
            // When the carrier changes, the previous player's animator lets go of this piece
            // before the new carrier is looked up.
            if (cid != _carrierId)
            {
                var prev = CarrierAnimator;
                if (prev != null && prev.Carried == this) prev.Carried = null;
                _carrierId = cid; _carrier = null; _carrierMissingTime = 0f;
            }
            if (_carrierId.IsNone()) return;

            if (_carrier == null && ZNetScene.instance != null)
            {
                var go = ZNetScene.instance.FindInstance(_carrierId);
                _carrier = go != null ? go.GetComponent<Player>() : null;
            }

            if (_carrier == null || _carrier.IsDead())
            {
                _carrierMissingTime += Time.deltaTime;
                // After the carrier has been missing or dead for more than 2 s, the owner drops
                // the piece where it hangs.
                if (_carrierMissingTime > 2f && m_nview.IsOwner()) DropAtCurrentPosition();
                return;
            }

            var anim = _carrier.GetComponent<FishingAnimator>();
            // Set every frame, so the animator picks up the piece once the carrier loads on this
            // peer.
            if (anim != null) anim.Carried = this;
        }

        // The rigid carry poses are all authored in body space and then re-oriented with the
        // body: the lifted anchor is the point between the hands, carrying drapes from the chest.
        private bool TryGetCarryPose(out Vector3 pos, out Quaternion rot, out int mode)
        {
            pos = transform.position; rot = transform.rotation; mode = 0;
            if (_carrierId.IsNone() || _carrier == null) return false;
            var fa = _carrier.GetComponent<FishingAnimator>();
            if (fa == null) return false;

            var anchor = _localBounds.center;
            var lb = _localBounds.size;
            var clip = fa.CurrentClip;
            var time = fa.ClipTime;
            var yaw = Quaternion.Euler(0f, CarryYaw, 0f);

            // Before the grab moment this returns false, so the piece keeps its deck or ground
            // pose until the hands reach it.
            if (clip == Clips.PickUp && time < Clips.PickUpGrab) return false;

            // throw a buoy: rides on the right hand until the throw is released
            if (clip == Clips.ThrowBuoy && time < 3.55f)
            {
                var tip = fa.Bone(HumanBodyBones.RightHand);
                if (tip != null)
                {
                    rot = fa.BodyYaw() * yaw;
                    // The grip point is set 20% of the piece's height above its bounds centre.
                    pos = tip.position - rot * new Vector3(anchor.x, anchor.y + lb.y * 0.2f, anchor.z);
                    mode = 3;
                    return true;
                }
            }

            // picking up, putting down and hauling a pot: held between the hands
            bool liftOrPlace = (clip == Clips.PickUp && time < Clips.PickUpSettled) ||
                (clip == Clips.PutDown && time < 2.0333333f) ||
                (clip == Clips.PotLift && time < 4.4333334f);
            if (liftOrPlace)
            {
                fa.GetHandsMid(out var above);

                rot = fa.BodyYaw() * yaw;
                var up = new Vector3(anchor.x, anchor.y + lb.y * 0.2f, anchor.z);
                pos = above - rot * up;
                mode = 1;
                return true;
            }

            fa.GetChestAnchor(out var cp, out var cr);
            rot = cr * yaw;
            // With CarryYaw 0, a piece 0.6 m deep ends up with its bounds centre 0.3 m ahead of
            // the chest anchor, so its back face rests on the chest.
            var localDown = Quaternion.Inverse(yaw) * Vector3.back;
            var centerOff = anchor + Vector3.Scale(localDown, lb * 0.5f);
            pos = cp - rot * centerOff;
            mode = 2;
            return true;
        }

        // extra rotation of this piece around its anchor while carried
        protected virtual float CarryYaw => 0f;

        // blend of the HandIK pull-down (0 chest drape .. 1 hanging at body level)
        public float HandIKWeight(FishingAnimator fa)
        {
            if (fa == null || _carrier == null || fa.Player != _carrier) return 0f;
            var clip = fa.CurrentClip;
            // The weight is 0 until PickUpSettled, then rises to 1 over 0.3 s; 0.15 s after
            // settling it is 0.5. Any other clip gives 0, and no clip gives 1.
            if (clip == Clips.PickUp) return Mathf.Clamp01((fa.ClipTime - Clips.PickUpSettled) / 0.3f);
            if (clip == Clips.PutDown) return 0f;
            if (clip != null) return 0f;
            return 1f;
        }

        // either end of the bar the hands hold: the far side of the bounds' longer axis,
        // picked so the end under THIS player's right hand is `right`
        public bool GetGripPoints(out Vector3 left, out Vector3 right, out Quaternion rot)
        {
            var anchor = _localBounds.center;
            var ext = _localBounds.extents;
            var fa = CarrierAnimator;
            rot = fa != null ? fa.BodyYaw() : transform.rotation;
            var axis = rot * Vector3.right; // the player's right (identical far ends)
            // rotation-independent half-length of the bar: how far the collider extents
            // reach in body-right
            float half = Mathf.Abs(Vector3.Dot(transform.right, axis)) * ext.x +
                         Mathf.Abs(Vector3.Dot(transform.forward, axis)) * ext.z;
            var mid = transform.TransformPoint(new Vector3(anchor.x, anchor.y + ext.y * 0.3f, anchor.z));
            const float Overhang = 0.03f; // keep the hands off the very ends of the crossbar
            left = mid - axis * (half + Overhang);
            right = mid + axis * (half + Overhang);
            return true;
        }

        // where the buoy being hauled in is, and whether the hook has reached it;
        // false if none is being hauled
        public bool TryGetHookTarget(out Vector3 target, out bool hooked)
        {
            target = _hookTarget; hooked = _hookedAt >= 0f;
            return _hookTargetValid;
        }

        protected void ClearHookTarget() { _hookTargetValid = false; _hookedAt = -1f; }

        // ease `timed` towards `anchor` once the carrier's hook has reached the buoy;
        // otherwise `timed` leads all the way
        // hookedAt: Time.time when the carrier's hook tip first came within reach of the buoy;
        // <0 while not yet reached
        private long _hookStamp = -1; private float _hookedAt = -1f;
        protected Vector3 HookedBuoyPosition(Vector3 timed, Vector3 anchor, long pullStamp)
        {
            // pullStamp is in milliseconds and Util.Now in seconds. The hook target is only valid
            // from 0 to 5.5 s after the pull.
            var pullTime = (float)(Util.Now - pullStamp / 1000.0);
            // A new pull forgets that the previous one was hooked.
            if (pullStamp != _hookStamp) { _hookStamp = pullStamp; _hookedAt = -1f; }
            _hookTarget = timed;
            _hookTargetValid = pullTime >= 0f && pullTime <= 5.5f;
            if (!_hookTargetValid) return timed;
            var busy = BusyAnimator();
            if (busy == null) return timed;

            var tip = busy.Bone(HumanBodyBones.RightHand);
            // once the hook comes round and taps the buoy, it follows the hook tip
            if (_hookedAt < 0f && busy.HookTipValid && tip != null && pullTime < 5f &&
                Vector3.Distance(tip.position, timed) <= 2f) _hookedAt = Time.time;
            if (_hookedAt < 0f || !busy.HookTipValid) return timed;
            var offTip = Vector3.Lerp(timed, busy.HookTip, Mathf.Clamp01((Time.time - _hookedAt) / BlendTime));
            // From 5.0 to 5.4 s it eases from the hook to the anchor; at 5.2 s the blend is 0.5.
            var blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5f, 5.4f, pullTime));
            return Vector3.Lerp(offTip, anchor, blend);
        }

        // the animator of the player this piece is busy with (claimed by them)
        protected FishingAnimator BusyAnimator()
        {
            var id = BusyPlayer;
            if (id == 0) return null;
            // Matched by player ID. Null when the busy player isn't loaded on this peer.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == id)
                    return p.GetComponent<FishingAnimator>();
            }
            return null;
        }

        // the hook reach check: close enough to hook the buoy
        protected static bool CheckHookReach(Player player, Vector3 buoy, bool showMessage)
        {
            var toBuoy = buoy - player.transform.position; toBuoy.y = 0f;
            var d = toBuoy.magnitude;
            // Only horizontal distance counts, so a buoy below the deck is still in reach.
            if (d <= Plugin.HookReach.Value) return true;
            if (showMessage) Util.Center($"Too far to hook the buoy ({d:F1} m) - get within {Plugin.HookReach.Value:F1} m of it.");
            return false;
        }

        // the hover line: Use hooks the buoy from within reach (needs a boat hook equipped)
        protected static string HookHint(Player player, Vector3 buoy)
        {
            if (player == null || !Util.IsEquipped(player, Ids.BoatHook))
                return "\n<color=#aaaaaa>Equip a boat hook to haul it in</color>";
            if (!CheckHookReach(player, buoy, false))
                return $"\n<color=#ffaa66>Too far to hook - get within {Plugin.HookReach.Value:F1} m of the buoy</color>";
            return Key(KeyUse, "Hook the buoy and haul");
        }

        // ----- ship ---------------------------------------------------------------------------------

        private void ResolveShip(ZDO zdo)
        {
            var sid = zdo.GetZDOID(ZShip);
            if (sid != _shipId)
            {
                // A new ship ID waits 0.5 s before any rebinding search.
                _shipId = sid; _ship = null; _shipMissingTime = 0f; _rebindTimer = 0.5f;
            }
            if (_shipId.IsNone()) return;

            if (_ship == null && ZNetScene.instance != null)
            {
                var go = ZNetScene.instance.FindInstance(_shipId);
                _ship = go != null ? go.GetComponent<Ship>() : null;
                if (_ship != null)
                {
                    IgnoreShipCollisions(_ship);
                    // Only the owner corrects the deck position, because it is a ZDO write.
                    if (m_nview.IsOwner()) SnapOntoDeck(zdo, _ship);
                }
            }
            if (_ship != null) return;

            _shipMissingTime += Time.deltaTime;
            if (!m_nview.IsOwner()) return;

            _rebindTimer -= Time.deltaTime;
            if (_rebindTimer > 0f) return;
            _rebindTimer = 0.5f;

            // The owner looks every 0.5 s for a loaded ship that matches the saved one. The new ID
            // is written to the ZDO, and the next frame resolves it through the change branch
            // above.
            var candidate = FindSavedShip(zdo);
            var cView = candidate != null ? candidate.GetComponent<ZNetView>() : null;
            if (cView != null && cView.IsValid())
            {
                Plugin.Log.LogInfo(DisplayName + ": found its " + Util.PrefabName(candidate.gameObject) + " again after a reload; keeping its saved spot on deck.");
                zdo.Set(ZShip, cView.GetZDO().m_uid);
            }
            else if (_shipMissingTime > 60f && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(transform.position))
            {
                Plugin.Log.LogWarning(DisplayName + ": its boat hasn't turned up in a minute (destroyed or moved away); leaving it where it is.");
                zdo.Set(ZShip, ZDOID.None);
            }
        }

        // the boat it was on, when its load isn't there yet (after a restart)
        private Ship FindSavedShip(ZDO zdo)
        {
            var spos = zdo.GetVec3(ZShipPos, Vector3.zero);
            var pos = zdo.GetPosition();
            var kind = zdo.GetString(ZShipKind, "");
            Ship best = null;
            // A candidate matches when the saved relative position, placed on it, lands within 6 m
            // of the last written world position. The closest candidate wins.
            var bestD = 6f; // meters from the world position it was last written at
            foreach (var s in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
            {
                if (s == null) continue;
                // An empty kind accepts a ship of any prefab.
                if (kind.Length > 0 && Util.PrefabName(s.gameObject) != kind) continue;
                var d = Vector3.Distance(s.transform.TransformPoint(spos), pos);
                if (d < bestD) { bestD = d; best = s; }
            }
            return best;
        }

        private void SnapOntoDeck(ZDO zdo, Ship ship)
        {
            var spos = zdo.GetVec3(ZShipPos, Vector3.zero);
            var world = ship.transform.TransformPoint(spos);
            var up = ship.transform.up;
            var best = float.MaxValue;
            var bestPoint = default(Vector3);
            foreach (var h in Physics.RaycastAll(world + up * 3f, -up, 3.2f, Util.PlaceMask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.GetComponentInParent<Ship>() != ship) continue;
                if (Vector3.Dot(h.normal, up) < 0.5f) continue; // not walkable deck
                // h0 is a hit's height above the saved point along the boat's up. The rays reach
                // from 3 m above to 0.2 m below it. Hits more than 0.1 m below are ignored, and
                // the lowest one at or above the point is kept.
                var h0 = Vector3.Dot(h.point - world, up);
                if (h0 < -0.1f || h0 >= best) continue;
                best = h0; bestPoint = h.point;
            }
            // Hits less than 0.15 m above the point leave it alone. A point 0.5 m under the deck
            // is moved up by 0.5 m.
            if (best == float.MaxValue || best < 0.15f) return; // nothing buried in the deck
            zdo.Set(ZShipPos, ship.transform.InverseTransformPoint(bestPoint));
            zdo.SetPosition(bestPoint);
            Plugin.Log.LogInfo(DisplayName + ": was " + best.ToString("F2") + " m under the deck of " +
                Util.PrefabName(ship.gameObject) + "; moved back on top.");
        }

        // the instance's pose relative to the ship
        private bool TryGetShipPose(ZDO zdo, out Vector3 pos, out Quaternion rot)
        {
            pos = transform.position; rot = transform.rotation;
            if (_shipId.IsNone()) return false;
            // The ship is bound but not loaded. Returning true keeps the last pose instead of
            // falling back to free mode at the ZDO position.
            if (_ship == null) return true; // load in progress - keep the last pose

            pos = _ship.transform.TransformPoint(zdo.GetVec3(ZShipPos, Vector3.zero));
            rot = _ship.transform.rotation * zdo.GetQuaternion(ZShipRot, Quaternion.identity);
            return true;
        }

        // ----- ship rules -------------------------------------------------------------------------

        private static int ShipMask => Util.VehicleMask | LayerMask.GetMask("piece");

        // the boat deck the point sits on (from above, for points pushed through pieces)
        public static Ship FindShipBelow(Vector3 pos)
        {
            // The ray starts 0.5 m above the point and goes 3 m down. If it hits no ship, a 2 m
            // sphere is checked and the first ship found is returned.
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out var hit, 3f, ShipMask, QueryTriggerInteraction.Ignore))
            {
                var s = hit.collider.GetComponentInParent<Ship>();
                if (s != null) return s;
            }
            foreach (var c in Physics.OverlapSphere(pos, 2f, ShipMask))
            {
                var s = c.GetComponentInParent<Ship>();
                if (s != null) return s;
            }
            return null;
        }

        // no collisions between this transportable and its boat (pushing it along)
        private readonly HashSet<Ship> _ignoredShips = new HashSet<Ship>();

        private void IgnoreShipCollisions(Ship ship)
        {
            // The HashSet makes sure each ship's collider pairs are only ignored once.
            if (!_ignoredShips.Add(ship)) return;
            var sc = ship.GetComponentsInChildren<Collider>(true);
            foreach (var a in _colliders)
            foreach (var b in sc)
            {
                if (a != null && b != null) Physics.IgnoreCollision(a, b, true);
            }
        }

        // how many of this type of gear is on the boat
        public int CountGearOnShip(ZDOID ship)
        {
            return CountGearOnShip(GetType(), ship, this);
        }

        public static int CountGearOnShip(Type type, ZDOID ship, GearBase except)
        {
            var n = 0;
            foreach (var g in Instances)
            {
                // Matches the exact type only, and uses the ship ID as this peer last resolved it
                // in LateUpdate.
                if (g != except && g.GetType() == type && g.BoundShipId == ship) n++;
            }
            return n;
        }

        // how much fits on a boat
        public static int ShipGearLimit(Ship ship)
        {
            // Checks run in order, so a name containing "raft" gives 1 even if it also contains a
            // later word. Any other name gives 3.
            var n = Util.PrefabName(ship.gameObject).ToLowerInvariant();
            if (n.Contains("raft")) return 1;
            if (n.Contains("karve")) return 3;
            if (n.Contains("ashlands")) return 6;
            if (n.Contains("vikingship")) return 5; // longboat
            return 3; // salvaged boats, modded hulls
        }

        // ownership must be in hand BEFORE a ZDO write
        public void ClaimOwnership()
        {
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        }

        public void SetCarrier(Player player)
        {
            ClaimOwnership();
            var nv = player != null ? player.GetComponent<ZNetView>() : null;
            // A player without a valid view writes None, which is the same as clearing the
            // carrier.
            Zdo.Set(ZCarrier, nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None);
        }

        public void ClearCarrier()
        {
            ClaimOwnership();
            Zdo.Set(ZCarrier, ZDOID.None);
        }

        public void SetShipPose(Ship ship, Vector3 worldPos, Quaternion worldRot)
        {
            ClaimOwnership();
            var zdo = Zdo;
            var nv = ship.GetComponent<ZNetView>();
            zdo.Set(ZShip, nv.GetZDO().m_uid);
            zdo.Set(ZShipKind, Util.PrefabName(ship.gameObject));
            zdo.Set(ZShipPos, ship.transform.InverseTransformPoint(worldPos));
            zdo.Set(ZShipRot, Quaternion.Inverse(ship.transform.rotation) * worldRot);
            // The world pose is also stored, so the free-mode fallback and FindSavedShip have a
            // position to work from.
            zdo.SetPosition(worldPos);
            zdo.SetRotation(worldRot);
        }

        public void SetFreePose(Vector3 worldPos, Quaternion worldRot)
        {
            ClaimOwnership();
            var zdo = Zdo;
            zdo.Set(ZShip, ZDOID.None);
            zdo.SetPosition(worldPos);
            zdo.SetRotation(worldRot);
        }

        public void PlaceAt(Vector3 worldPos, Quaternion worldRot, Ship ship)
        {
            // The carrier is cleared first; otherwise LateUpdate would keep the carry pose over
            // the new spot.
            ClearCarrier();
            if (ship != null) SetShipPose(ship, worldPos, worldRot);
            else SetFreePose(worldPos, worldRot);
        }

        private void DropAtCurrentPosition()
        {
            var pos = transform.position;
            // Only the yaw is kept, so a dropped piece stands upright.
            var yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            var ship = FindShipBelow(pos);
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out var hit, 4f, Util.PlaceMask, QueryTriggerInteraction.Ignore))
                pos = hit.point;
            PlaceAt(pos, yaw, ship);
        }

        // ----- ownership --------------------------------------------------------------------------

        public bool TryBeginUse(Player player)
        {
            if (IsBusyForOthers(player))
            {
                Util.Center("Someone is using the " + DisplayName.ToLowerInvariant() + ".");
                return false;
            }
            ClaimOwnership();
            Zdo.Set(ZBusy, player.GetPlayerID());
            // A time stamp in seconds; IsBusyForOthers lets claims older than 90 s expire.
            Zdo.Set(ZBusyTime, (long)Util.Now);
            return true;
        }

        public void EndUse()
        {
            if (Zdo == null) return;
            ClaimOwnership();
            // Clears the claim whoever made it.
            Zdo.Set(ZBusy, 0L);
        }

        public long BusyPlayer => Zdo != null ? Zdo.GetLong(ZBusy, 0L) : 0L;

        public bool IsBusyForOthers(Player player)
        {
            var zdo = Zdo;
            // Without a valid ZDO the piece counts as busy, so nobody can use it.
            if (zdo == null) return true; // not networked: nobody may use it
            var busy = zdo.GetLong(ZBusy, 0L);
            if (busy == 0L || busy == player.GetPlayerID()) return false;
            // stale claims (the owner logged off or crashed) free up after a while
            return Util.Now - zdo.GetLong(ZBusyTime, 0L) < 90.0;
        }

        // ----- interaction ------------------------------------------------------------------------

        public virtual string GetHoverName() { return DisplayName; }

        protected abstract void AppendHoverText(StringBuilder sb);
        protected abstract bool OnInteract(Player player, bool alt);

        public string GetHoverText()
        {
            var sb = new StringBuilder(DisplayName);
            var player = Player.m_localPlayer;
            // Carried pieces only show their name and the carrier, never actions.
            if (IsCarried)
            {
                if (_carrier != null && _carrier != player) sb.Append("\n<color=#aaaaaa>Carried by ").Append(_carrier.GetPlayerName()).Append("</color>");
                return sb.ToString();
            }
            if (player != null && IsBusyForOthers(player))
            {
                sb.Append("\n<color=#aaaaaa>In use</color>");
                return sb.ToString();
            }
            AppendHoverText(sb);
            return Util.Localize(sb.ToString());
        }

        // the keys the hover hints are shown for
        protected const string KeyUse = Util.KeyUse;
        protected const string KeyAltUse = Util.KeyAltUse;

        protected static string Key(string key, string action) { return "\n" + Util.KeyHint(key, action); }

        public virtual float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            // Holding is ignored. Only the local player can interact, and a carried piece takes no
            // interaction.
            if (hold || player == null || player != Player.m_localPlayer || IsCarried) return false;
            if (IsBusyForOthers(player))
            {
                Util.Center("Someone is using the " + DisplayName.ToLowerInvariant() + ".");
                return false;
            }
            return OnInteract(player, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            var player = user as Player;
            if (player == null || player != Player.m_localPlayer || IsCarried || IsBusyForOthers(player)) return false;
            return OnUseItem(player, item);
        }

        protected virtual bool OnUseItem(Player player, ItemDrop.ItemData item) { return false; }

        // optional special pose (10), overriding ship mode (20) and free mode (30)
        protected virtual bool TryGetCustomPose(out Vector3 pos, out Quaternion rot)
        {
            pos = default; rot = default; return false;
        }

        // whether the colliders are on while the piece is not carried
        protected virtual bool CollidersWanted() { return true; }

        // ----- packing ------------------------------------------------------------------------------

        public virtual bool CanPack(Player player, out string reason) { reason = null; return true; }

        public virtual void OnPacked(Player player) { }

        private bool _collidersOn = true;
        private void SetCollidersEnabled(bool on)
        {
            // _collidersOn starts true, so an early call asking for colliders on changes nothing.
            if (on == _collidersOn) return;
            _collidersOn = on;
            foreach (var c in _colliders)
            {
                // Always-on colliders stay enabled, even while the piece is carried.
                if (c != null && !IsAlwaysOnCollider(c)) c.enabled = on;
            }
        }

        protected virtual bool IsAlwaysOnCollider(Collider c) { return false; }
    }
}
