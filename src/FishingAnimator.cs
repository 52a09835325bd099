/*
 * Plays named animation clips on a humanoid player by blending them over its Animator through a
 * private PlayableGraph, and mirrors that choice to other clients. On the local player, Play
 * writes the clip name, a sequence number, the start time in milliseconds and a loop flag into the
 * player's ZDO, and other copies read them back in Update when the sequence changes and call
 * Apply. Apply crossfades between two mixer slots and sets the output's weight target; Update
 * advances both ramps, wraps repeating clips and destroys the graph after half a second at zero
 * weight. LateUpdate aims a held boat-hook pole and snaps a carried prop to the right hand, and a
 * helper component relays the Animator's IK pass so the hands reach along the pole or onto gear
 * grip points. Two Harmony patches restrict controls and running speed while locked or carrying.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace IxleLio
{
    /// <summary>
    /// Drives custom fishing animations on a player through a Playables mixer graph
    /// bound to the player's own Animator. A separate PlayableGraph is owned here:
    /// a two-input mixer (two slots so clips crossfade) wired to an
    /// AnimationPlayableOutput targeting the same Animator.
    ///
    /// The clip choice comes from the local player and is replayed on other clients
    /// through ZDO values; each client plays the clip on its own copy of the player.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FishingAnimator : MonoBehaviour
    {
        /// <summary>
        /// Keys in the player's ZDO: the local player writes them in Play, SetPaused and
        /// SetHeldItem; remote copies read the clip keys in Update, and every copy reads the held
        /// key in UpdateHeldVisual.
        /// </summary>
        private const string ZClip = "mf_anim";
        private const string ZSeq = "mf_anim_seq";
        private const string ZStart = "mf_anim_t";
        private const string ZLoop = "mf_anim_loop";
        private const string ZHold = "mf_hold";

        /// <summary>
        /// Two mixer inputs: index _activeSlot holds the clip playing or fading in, 1 - _activeSlot
        /// the one fading out, and an empty slot holds a default, invalid playable.
        /// </summary>
        private readonly AnimationClipPlayable[] _slot = new AnimationClipPlayable[2];
        private Player _player;
        private ZNetView _nview;
        private Animator _animator;
        private FishingIK _ik;

        private PlayableGraph _graph;
        private AnimationPlayableOutput _output;
        private AnimationMixerPlayable _mixer;
        /// <summary>
        /// -1 means no clip has been connected since the graph was built; EnsureGraph and
        /// DestroyGraph both reset it.
        /// </summary>
        private int _activeSlot = -1;
        /// <summary>
        /// _mix is the active slot's mixer weight, moved from 0 to 1 at _mixSpeed per second during
        /// a crossfade, while the other slot gets 1 - _mix.
        /// </summary>
        private float _mix = 1f;
        private float _mixSpeed = 1f;
        /// <summary>
        /// _weight is the output's overall blend over the Animator's own animation, moved toward
        /// _weightTarget at _weightSpeed per second; a target of 0 fades the custom animation out
        /// entirely.
        /// </summary>
        private float _weight;
        private float _weightTarget;
        private float _weightSpeed = 4f;
        /// <summary>
        /// Seconds the output has sat at zero weight with a zero target; past 0.5 the graph is
        /// destroyed.
        /// </summary>
        private float _idleTime;

        private string _clip;
        /// <summary>
        /// Start of the current clip on the Util.Now clock; remote copies receive it rounded down
        /// to whole milliseconds.
        /// </summary>
        private double _start;
        private bool _loop;
        /// <summary>
        /// _seq counts local Play calls and is published; _seenSeq is the last sequence applied, so
        /// each published change is applied once. Starting at -1 makes a remote copy's first Update
        /// apply whatever the ZDO holds, even the default 0 with an empty clip, which fades out.
        /// </summary>
        private int _seq;
        private int _seenSeq = -1;
        /// <summary>
        /// Nesting counter: each Lock needs a matching Unlock, and Unlock clamps at zero so an
        /// extra call cannot drive it negative.
        /// </summary>
        private int _lockCount;
        /// <summary>
        /// Whether the last IK pass set hand weights, so ApplyHandIK zeroes them once on release
        /// rather than every frame.
        /// </summary>
        private bool _handIKActive;

        public static FishingAnimator Local
        {
            get
            {
                // Null when there is no local player yet, or when its object carries no
                // FishingAnimator.
                if (!Player.m_localPlayer)
                {
                    return null;
                }

                return Player.m_localPlayer.GetComponent<FishingAnimator>();
            }
        }

        public string CurrentClip { get { return _clip; } }

        /// <summary>
        /// Seconds since the current clip started, measured from _start, so pausing does not stop
        /// it; 0 when no clip is set.
        /// </summary>
        public float ClipTime { get { return _clip != null ? (float)(Util.Now - _start) : 0f; } }

        /// <summary>The player this component belongs to.</summary>
        public Player Player { get { return _player; } }

        /// <summary>True when this is the local player.</summary>
        public bool IsLocal
        {
            get { return _player != null && _player == Player.m_localPlayer; }
        }

        /// <summary>Gear currently carried in the player's hands (drives the hands-grip IK).</summary>
        public GearBase Carried { get; internal set; }

        private void Awake()
        {
            // Only sibling components are fetched here; the Animator is looked up lazily through
            // GetAnimatorCached on first use.
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
        }

        // ---- Public API ----------------------------------------------------

        public bool IsLocked { get { return _lockCount > 0; } }

        /// <summary>Facing the player is held at while locked, if any.</summary>
        public Quaternion? LockedFacing { get; set; }

        public void Lock()
        {
            // While the count is above zero the SetControls patch holds the player still.
            _lockCount++;
        }

        public void Unlock()
        {
            _lockCount = Mathf.Max(0, _lockCount - 1);
            if (_lockCount == 0)
            {
                // The facing pin lapses with the lock.
                LockedFacing = null;
            }
        }

        /// <summary>Drops every lock, the facing pin and aiming at once.</summary>
        public void ClearLocks()
        {
            // Unlike Unlock this ignores nesting, so every earlier Lock is released at once.
            _lockCount = 0;
            LockedFacing = null;
            Aiming = false;
        }

        public bool Aiming { get; set; }

        /// <summary>Starts a clip previously stored in a bundle. Only takes effect on the
        /// local player; remote clients pick it up from ZDO serialization.</summary>
        public float Play(string clipName, bool repeat = false, float fade = 0.2f, float clipMaxSeconds = 1f)
        {
            // Remote copies never start playback themselves; their clip changes only through the
            // ZDO values read in Update, and the caller gets a length of 0.
            if (!IsLocal)
            {
                return 0f;
            }

            // One timestamp serves both the ZDO and the local Apply; it is stored as whole
            // milliseconds, e.g. 12.3456 s becomes 12345.
            double now = Util.Now;
            // Bumped on every call, even for a repeat of the same clip or a stop, so remote copies
            // always see a change and restart.
            _seq++;
            if (_nview != null && _nview.IsValid())
            {
                var z = _nview.GetZDO();
                // A null name, as sent by Stop, is stored as empty; Apply treats both as no clip.
                z.Set(ZClip, clipName ?? string.Empty);
                z.Set(ZSeq, _seq);
                z.Set(ZStart, (long)(now * 1000d));
                z.Set(ZLoop, repeat);
            }

            _seenSeq = _seq; // the local copy gets its own copy of the ZDO back; don't replay
            // Any new clip, a stop included, resumes from pause, and the resume is published too.
            SetPaused(false);
            Apply(clipName, repeat, now, fade);
            return ModAssets.ClipLength(clipName, clipMaxSeconds);
        }

        public void Stop(float fade = 0.3f)
        {
            if (!IsLocal)
            {
                return;
            }

            // A stop is a Play of no clip: it bumps the sequence so remote copies fade out too,
            // and Apply only lowers the output weight over fade seconds.
            Play(null, false, fade, 1f);
        }

        private const string ZPause = "mf_anim_pause";

        private bool _paused;

        /// <summary>Freezes or resumes the currently playing clip; synced to remote clients.</summary>
        public void SetPaused(bool paused)
        {
            // Remote copies follow the ZDO pause flag in Update instead; an unchanged value writes
            // nothing.
            if (!IsLocal || paused == _paused)
            {
                return;
            }

            _paused = paused;
            if (_nview != null && _nview.IsValid())
            {
                _nview.GetZDO().Set(ZPause, paused);
            }

            ApplyPause();
        }

        private void ApplyPause()
        {
            // With no graph or no connected clip there is nothing to freeze; the flag is still
            // kept and Apply gives it to the next clip.
            if (!_graph.IsValid() || _activeSlot < 0 || !_slot[_activeSlot].IsValid())
            {
                return;
            }

            // Speed 0 holds the clip at its current time; 1 continues from there at normal rate.
            _slot[_activeSlot].SetSpeed(_paused ? 0d : 1d);
        }

        /// <param name="catchKey">Entry key of the carried catch prop; empty drops it.
        /// The prop is attached to the right hand locally on every client.</param>
        public void SetHeldItem(string catchKey)
        {
            // Only the local player publishes; every copy, local included, spawns or drops the
            // prop in UpdateHeldVisual when the key changes.
            if (!IsLocal || _nview == null || !_nview.IsValid())
            {
                return;
            }

            // Null is stored as empty, which makes UpdateHeldVisual remove the prop.
            _nview.GetZDO().Set(ZHold, catchKey ?? string.Empty);
        }

        private string _heldKey = string.Empty;
        private GameObject _heldVisual;

        /// <summary>Held-prop placement in the right hand's space.</summary>
        private static readonly Vector3 HeldOffset = new Vector3(0f, -0.05f, 0.08f);
        /// <summary>
        /// The offset lies 5 cm along the hand's negative Y and 8 cm along its Z, and the rotation
        /// turns the prop 90 degrees about the hand's Y axis.
        /// </summary>
        private static readonly Quaternion HeldRotation = Quaternion.Euler(0f, 90f, 0f);

        private void UpdateHeldVisual()
        {
            // Polled every frame; without a valid network view the key reads as empty, which
            // removes any prop.
            string key = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(ZHold, string.Empty) : string.Empty;
            // Compared with the last applied key so the prop is rebuilt only when the published
            // key changes.
            if (key == _heldKey)
            {
                return;
            }

            _heldKey = key;
            if (_heldVisual)
            {
                Object.Destroy(_heldVisual);
            }

            _heldVisual = null;
            // With no humanoid right-hand bone the key is still recorded but no prop is spawned,
            // and nothing retries until the key changes again.
            if (!string.IsNullOrEmpty(key) && Bone(HumanBodyBones.RightHand))
            {
                // Parented to the player root, not the hand, and moved in world space by
                // PlaceHeldVisual each frame.
                _heldVisual = Object.Instantiate(CatchList.Model(key), _player.transform, false);
                _heldVisual.name = "mf_held_" + key;
                // Activated explicitly, since a clone keeps the active state of the model it was
                // made from.
                _heldVisual.SetActive(true);
                foreach (Collider c in _heldVisual.GetComponentsInChildren<Collider>(true))
                {
                    Object.Destroy(c); // purely cosmetic, must never block the player
                }

                // Scale is reset to one rather than keeping the scale copied from the model's
                // root.
                _heldVisual.transform.localScale = Vector3.one;
                // Re-arms the one-time size log for the new prop.
                _heldLogged = false;
                PlaceHeldVisual();
            }
        }

        // Logged once per prop: the measured size and how far it ended up from the hand.
        private bool _heldLogged;

        /// <summary>
        /// Snaps the prop to the right hand in LateUpdate, after animation has posed the bones, and
        /// once when it is spawned.
        /// </summary>
        private void PlaceHeldVisual()
        {
            if (_heldVisual == null)
            {
                return;
            }

            Transform hand = Bone(HumanBodyBones.RightHand);
            if (hand == null)
            {
                return;
            }

            // World position is the hand position plus HeldOffset turned by the hand's rotation,
            // so the offset follows the hand's axes.
            _heldVisual.transform.SetPositionAndRotation(hand.position + hand.rotation * HeldOffset, hand.rotation * HeldRotation);

            // The diagnostic runs only on the local player, once per spawned prop.
            if (!_heldLogged && IsLocal)
            {
                _heldLogged = true;
                Bounds b = default;
                bool any = false;
                foreach (Renderer r in _heldVisual.GetComponentsInChildren<Renderer>())
                {
                    // Bounds start from the first renderer and then grow to contain the rest;
                    // starting from default would stretch the box to the world origin.
                    if (!any) { b = r.bounds; any = true; } else { b.Encapsulate(r.bounds); }
                }

                Plugin.Log.LogInfo("[Held] " + _heldKey + ": " + (any
                    ? $"size {b.size.x:F2}x{b.size.y:F2}x{b.size.z:F2} m, {Vector3.Distance(b.center, hand.position):F2} m from the hand"
                    : "no renderers"));
            }
        }

        // ---- Body geometry for the rig ---------------------------------------

        public Transform Bone(HumanBodyBones bone)
        {
            // Null for a missing or non-humanoid Animator, since humanoid bone lookup needs a
            // humanoid avatar; callers fall back to estimates.
            Animator a = GetAnimatorCached();
            if (a == null || !a.isHuman)
            {
                return null;
            }

            return a.GetBoneTransform(bone);
        }

        /// <summary>Chest anchor on the body's own forward (not the camera) so an
        /// over-the-shoulder camera doesn't drift the anchor sideways.</summary>
        public void GetChestAnchor(out Vector3 pos, out Quaternion rot)
        {
            // Forward flattened onto the ground plane; if the body faces nearly straight up or
            // down the projection is near zero and world forward is used.
            Vector3 fwd = Vector3.ProjectOnPlane(_player.transform.forward, Vector3.up).normalized;
            if (fwd.sqrMagnitude < 0.01f)
            {
                fwd = Vector3.forward;
            }

            rot = Quaternion.LookRotation(fwd, Vector3.up);

            // Tries the upper chest, then the chest, then the spine; without any of them, a point
            // 1.25 m above the player's root is used.
            Transform spine = Bone(HumanBodyBones.UpperChest) ?? Bone(HumanBodyBones.Chest) ?? Bone(HumanBodyBones.Spine);
            Vector3 basePos = spine != null ? spine.position : _player.transform.position + Vector3.up * 1.25f;
            // The anchor sits 14 cm ahead of and 12 cm below that point; e.g. a chest bone at
            // height 1.4 gives an anchor at 1.28, 0.14 m along the flattened forward.
            pos = basePos + fwd * 0.14f + Vector3.down * 0.12f;
        }

        /// <summary>Midpoint between the wrists (hand bone position), or a torso estimate.</summary>
        public bool GetHandsMid(out Vector3 pos)
        {
            Transform lh = Bone(HumanBodyBones.LeftHand);
            Transform rh = Bone(HumanBodyBones.RightHand);
            // Without both bones the result is an estimate 0.4 m in front of and 1 m above the
            // root, and false tells the caller so.
            if (lh == null || rh == null)
            {
                pos = _player.transform.position + _player.transform.forward * 0.4f + Vector3.up * 1f;
                return false;
            }

            pos = (lh.position + rh.position) * 0.5f;
            return true;
        }

        /// <summary>Yaw derived from the body's own forward, not the camera, so scripted
        /// gear still points where the character faces while the third-person camera orbits.</summary>
        public Quaternion BodyYaw()
        {
            Vector3 fwd = Vector3.ProjectOnPlane(_player.transform.forward, Vector3.up);
            // Falls back to identity when the flattened forward is nearly zero, so LookRotation
            // never gets a zero vector.
            return fwd.sqrMagnitude > 1e-3f ? Quaternion.LookRotation(fwd.normalized) : Quaternion.identity;
        }

        // ---- Drive --------------------------------------------------------

        private void Update()
        {
            // The IK relay and the held prop are handled on every copy, local or remote, before
            // playback state.
            EnsureIK();
            UpdateHeldVisual();

            // Remote copies mirror the local player's choices; the local copy already applied them
            // in Play and SetPaused.
            if (!IsLocal && _nview != null && _nview.IsValid())
            {
                var z = _nview.GetZDO();

                int seq = z.GetInt(ZSeq, 0);
                if (seq != _seenSeq)
                {
                    _seenSeq = seq;
                    string clipName = z.GetString(ZClip, string.Empty);
                    // Milliseconds back to seconds; Apply skips into the clip by the time already
                    // elapsed, so a copy that sees the change late starts part way in.
                    double start = z.GetLong(ZStart, 0L) / 1000d;
                    bool loop = z.GetBool(ZLoop, false);
                    // Remote crossfades always last 0.2 s, since the fade given to Play is not
                    // published.
                    Apply(clipName, loop, start, 0.2f);
                }

                // Pause is polled apart from the sequence, so freezing or resuming without a new
                // clip still reaches remote copies.
                bool paused = z.GetBool(ZPause, false);
                if (paused != _paused)
                {
                    _paused = paused;
                    ApplyPause();
                }
            }

            if (!_graph.IsValid())
            {
                return;
            }

            // If the Animator was destroyed, disabled or replaced, the graph is dropped, and the
            // next Apply builds a fresh one.
            if (_animator == null || !_animator.isActiveAndEnabled || _output.GetTarget() != _animator)
            {
                DestroyGraph();
                return;
            }

            float dt = Time.deltaTime;
            // Example: fade 0.2 gives a speed of 5 per second, so at 60 fps the weight climbs
            // about 0.083 per frame and reaches 1 in 0.2 s.
            _weight = Mathf.MoveTowards(_weight, _weightTarget, _weightSpeed * dt);
            _output.SetWeight(_weight);

            // A crossfade runs only after Apply set _mix below 1; when it completes the outgoing
            // clip is disconnected and destroyed.
            if (_mix < 1f && _activeSlot >= 0)
            {
                _mix = Mathf.MoveTowards(_mix, 1f, _mixSpeed * dt);
                _mixer.SetInputWeight(_activeSlot, _mix);
                _mixer.SetInputWeight(1 - _activeSlot, 1f - _mix);
                if (_mix >= 1f)
                {
                    ClearSlot(1 - _activeSlot);
                }
            }

            // A clip that isn't authored as looping holds its last frame; a repeat starts it over.
            if (_loop && _activeSlot >= 0 && _slot[_activeSlot].IsValid())
            {
                AnimationClip clip = _slot[_activeSlot].GetAnimationClip();
                double time = _slot[_activeSlot].GetTime();
                // Clips authored as looping wrap by themselves; others are wrapped here, keeping
                // the overshoot, e.g. length 2 s at time 2.03 s restarts at 0.03 s.
                if (!clip.isLooping && clip.length > 0f && time >= clip.length)
                {
                    _slot[_activeSlot].SetTime(time % clip.length);
                }
            }

            // Half a second at zero weight with a zero target frees the graph; any fade-in target
            // resets the timer.
            if (_weight <= 0f && _weightTarget <= 0f)
            {
                _idleTime += dt;
                if (_idleTime > 0.5f)
                {
                    DestroyGraph();
                }
            }
            else
            {
                _idleTime = 0f;
            }
        }

        private void Apply(string clipName, bool loop, double start, float fade)
        {
            // Empty or unknown names yield no clip, which fades the output out; _clip still keeps
            // a non-empty name even when no clip was found.
            AnimationClip clip = string.IsNullOrEmpty(clipName) ? null : ModAssets.Clip(clipName);
            _clip = string.IsNullOrEmpty(clipName) ? null : clipName;
            _start = start;
            _loop = loop;
            Plugin.Debug($"{_player?.GetPlayerName()}: play '{clipName}' loop={loop}");

            // Fade seconds become a per-second rate used for both the weight and the crossfade;
            // fades under 0.05 s count as 0.05, capping the rate at 20, and fade 0.3 gives about
            // 3.33.
            float speed = 1f / Mathf.Max(0.05f, fade);
            // With no clip only the output weight fades; slots stay connected until the idle timer
            // in Update destroys the graph.
            if (clip == null)
            {
                _weightTarget = 0f;
                _weightSpeed = speed;
                return;
            }

            // Without a humanoid Animator nothing plays, though the clip fields above are already
            // updated.
            if (!EnsureGraph())
            {
                return;
            }

            // The first clip goes into slot 0 and later ones into the slot not in use, after
            // clearing any clip still fading out there.
            int dest = _activeSlot < 0 ? 0 : 1 - _activeSlot;
            ClearSlot(dest);

            AnimationClipPlayable playable = AnimationClipPlayable.Create(_graph, clip);
            playable.SetApplyFootIK(true);
            playable.SetApplyPlayableIK(false);

            // Starts part way in by the time since start, never negative, and a one-shot clip is
            // clamped to its end; e.g. started 1.5 s ago, a 1 s non-looping clip begins at t = 1.
            float t = Mathf.Max(0f, (float)(Util.Now - start));
            if (!loop && !clip.isLooping)
            {
                t = Mathf.Min(t, clip.length);
            }

            playable.SetTime(t);
            _graph.Connect(playable, 0, _mixer, dest);
            _slot[dest] = playable;
            // Follows the current pause flag, so a paused remote copy starts the new clip frozen
            // until the flag changes.
            playable.SetSpeed(_paused ? 0d : 1d);

            // A crossfade is needed only while something is visibly playing; at or near zero
            // output weight the new clip cuts in at full mix.
            bool wasActive = _activeSlot >= 0 && _weight > 0.01f;
            _activeSlot = dest;

            if (wasActive)
            {
                // The new slot starts at weight 0 while the old one keeps its weight until Update
                // moves _mix up and sets both inputs.
                _mix = 0f;
                _mixSpeed = speed;
                _mixer.SetInputWeight(dest, 0f);
            }
            else
            {
                _mix = 1f;
                _mixer.SetInputWeight(dest, 1f);
                // No fade is needed, so the other slot is emptied at once.
                ClearSlot(1 - dest);
            }

            _weightTarget = 1f;
            _weightSpeed = speed;
        }

        private Animator GetAnimatorCached()
        {
            if (_animator == null)
            {
                // Cached after the first lookup; Unity's null check treats a destroyed Animator as
                // missing, so it is looked up again.
                _animator = Util.GetAnimator(_player);
            }

            return _animator;
        }

        private bool EnsureGraph()
        {
            // Reused while valid, and built only for the first clip after start-up or after
            // DestroyGraph.
            if (_graph.IsValid())
            {
                return true;
            }

            Animator animator = GetAnimatorCached();
            // Nothing is cached on failure, so the warning repeats on every attempt to play a
            // clip.
            if (animator == null || !animator.isHuman)
            {
                Plugin.Log.LogWarning("Player animator missing or not Humanoid; fishing animations disabled.");
                return false;
            }

            _graph = PlayableGraph.Create("BradatroFishing_" + (_player != null ? _player.GetPlayerName() : "player"));
            // Game time advances the graph with scaled time, so a changed timescale changes the
            // clips' pace too.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _mixer = AnimationMixerPlayable.Create(_graph, 2);
            _output = AnimationPlayableOutput.Create(_graph, "BradatroFishing", animator);
            _output.SetSourcePlayable(_mixer);
            // The output starts at weight 0 and Update fades it in, so the first clip blends over
            // the Animator's pose instead of snapping.
            _output.SetWeight(0f);
            _weight = 0f;
            _activeSlot = -1;
            _graph.Play();
            return true;
        }

        private void ClearSlot(int slot)
        {
            // A slot of -1 or a destroyed graph returns without change.
            if (slot < 0 || !_graph.IsValid())
            {
                return;
            }

            if (_slot[slot].IsValid())
            {
                _graph.Disconnect(_mixer, slot);
                _slot[slot].Destroy();
            }

            // Reset even when the playable was already invalid, and its input weight zeroed, so
            // the slot reads as empty afterwards.
            _slot[slot] = default(AnimationClipPlayable);
            _mixer.SetInputWeight(slot, 0f);
        }

        private void DestroyGraph()
        {
            if (_graph.IsValid())
            {
                // Destroying the graph destroys its playables and output with it, so the slots are
                // only reset to defaults here.
                _graph.Destroy();
            }

            _slot[0] = default(AnimationClipPlayable);
            _slot[1] = default(AnimationClipPlayable);
            _activeSlot = -1;
            _weight = 0f;
            _weightTarget = 0f;
            _idleTime = 0f;
        }

        private void EnsureIK()
        {
            // Added once, on the Animator's object, since OnAnimatorIK is only delivered to
            // scripts beside the Animator; an existing FishingIK is reused.
            if (_ik != null)
            {
                return;
            }

            Animator animator = GetAnimatorCached();
            if (animator == null)
            {
                return;
            }

            _ik = animator.GetComponent<FishingIK>() ?? animator.gameObject.AddComponent<FishingIK>();
            _ik.Owner = this;
        }

        private void OnDestroy()
        {
            // The graph and the held prop are owned here and released with the component; Carried
            // is cleared only while the gear still names this animator as its carrier.
            DestroyGraph();
            if (_heldVisual)
            {
                Object.Destroy(_heldVisual);
            }

            if (Carried != null && Carried.CarrierAnimator == this)
            {
                Carried = null;
            }
        }

        // ---- Tip aiming ------------------------------------------------------
        // While the buoy pull-in clip plays, the held boat hook's pole is rotated so
        // its tip points at the busy gear's hook target; HookTip exposes where the
        // tip ends up.
        public Vector3 HookTip { get; private set; }
        public bool HookTipValid { get; private set; }

        /// <summary>
        /// Last computed aim as a rotation in the pole parent's space; it is kept when the target
        /// is too close, so the pole holds its previous aim.
        /// </summary>
        private Quaternion _aimLocal = Quaternion.identity;
        /// <summary>
        /// Shared across all instances and computed on first use; 0 means not yet computed.
        /// </summary>
        private static int _boatHookHash;
        private VisEquipment _vis;

        /// <summary>
        /// Harmony field accessors for VisEquipment's private right-hand instance and item hash.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItemInstanceRef = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightItemHashRef = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        private Transform _pole;
        private Transform _poleModel;
        /// <summary>
        /// _poleBase is the pole's local rotation when it was first found, the unaimed pose every
        /// frame starts from; _poleWeight blends from it toward the aim.
        /// </summary>
        private Quaternion _poleBase;
        private float _poleWeight;

        /// <summary>
        /// Runs after animation so the aim and the prop use this frame's posed bones.
        /// </summary>
        private void LateUpdate()
        {
            UpdatePoleAim();
            PlaceHeldVisual();
        }

        private void UpdatePoleAim()
        {
            // Cleared first so a frame with no hook or an incomplete blend never reports a tip.
            HookTipValid = false;
            Transform hook = FindHeldHook();
            if (!hook)
            {
                _pole = null;
                _poleWeight = 0f;
                return;
            }

            Transform pole = hook.parent;
            // A different pole instance means a new equip: its rest rotation is captured and the
            // aim starts over from zero weight.
            if (pole != _pole)
            {
                _pole = pole;
                _poleModel = hook;
                _poleBase = pole.localRotation;
                _poleWeight = 0f;
                _aimLocal = Quaternion.identity;
            }

            // Measure the unaimed offset from the base pose, not from last frame's aim.
            pole.localRotation = _poleBase;

            Vector3 target = default;
            bool hooked = false;
            bool busy = false;
            // Only the buoy pull-in clip aims the pole, and only when some gear lists this player
            // as busy and yields a hook target.
            if (_clip == Clips.PullInBuoy)
            {
                GearBase gear = FindGearBusyForMe();
                busy = gear != null && gear.TryGetHookTarget(out target, out hooked);
            }

            // A hooked buoy follows the tip, so it skips the rotation.
            if (busy && !hooked && pole.parent)
            {
                // The hook axis in world space is turned onto the target direction, and that
                // rotation is conjugated into the parent's frame so that applying it before
                // _poleBase in local space gives the same world turn.
                Vector3 dir = _poleModel.TransformDirection(BoatHookModel.HookDir);
                Vector3 want = target - pole.position;
                // Targets within 0.2 m of the pole (0.04 squared) or a degenerate hook axis keep
                // the previous aim.
                if (want.sqrMagnitude > 0.04f && dir.sqrMagnitude > 1e-4f)
                {
                    Quaternion delta = Quaternion.FromToRotation(dir.normalized, want.normalized);
                    Quaternion parent = pole.parent.rotation;
                    _aimLocal = Quaternion.Inverse(parent) * delta * parent;
                }
            }

            // The weight moves 1/0.3 per second, a full blend in 0.3 s, and SmoothStep eases the
            // slerp at both ends.
            _poleWeight = Mathf.MoveTowards(_poleWeight, busy ? 1f : 0f, Time.deltaTime / 0.3f);
            if (_poleWeight > 0f)
            {
                pole.localRotation = Quaternion.Slerp(Quaternion.identity, _aimLocal, Mathf.SmoothStep(0f, 1f, _poleWeight)) * _poleBase;
            }

            // Taken from the model after the rotation, so the tip reflects the blended aim.
            HookTip = _poleModel.TransformPoint(BoatHookModel.HookEnd);
            HookTipValid = _poleWeight > 0.95f; // the pull only runs at full extension
        }

        /// <summary>Transform of the carried boat-hook model, or null. The cached
        /// right-item hash is checked before the instance is looked up.</summary>
        private Transform FindHeldHook()
        {
            if (!_vis)
            {
                _vis = GetComponent<VisEquipment>();
            }

            if (!_vis)
            {
                return null;
            }

            if (_boatHookHash == 0)
            {
                _boatHookHash = Util.StableHash(Ids.BoatHook);
            }

            if (RightItemHashRef(_vis) != _boatHookHash)
            {
                return null;
            }

            GameObject inst = RightItemInstanceRef(_vis);
            // The child named held is the pole model, and its parent is the transform
            // UpdatePoleAim rotates.
            return inst ? inst.transform.Find("held") : null;
        }

        /// <summary>The gear whose busy player is this player, or null.</summary>
        private GearBase FindGearBusyForMe()
        {
            // A missing player or an ID of 0 matches no gear.
            long me = _player ? _player.GetPlayerID() : 0L;
            if (me == 0L)
            {
                return null;
            }

            // Returns the first match in GearBase.Instances order; destroyed entries fail the
            // Unity bool check and are skipped.
            foreach (GearBase g in GearBase.Instances)
            {
                if (g && g.BusyPlayer == me)
                {
                    return g;
                }
            }

            return null;
        }

        // ---- Hand grips IK -----------------------------------------------------
        // Blends the hands onto the grip points published by the carried gear.

        internal void ApplyHandIK(Animator animator)
        {
            // Pole-tip pull: the left hand reaches along the pole toward the aimed tip,
            // blended by the aim weight.
            if (_poleWeight > 0.01f && _pole && (HookTip - _pole.position).sqrMagnitude > 0.01f)
            {
                _handIKActive = true;
                Vector3 d = (HookTip - _pole.position).normalized;
                // The left hand targets a point 0.55 m from the pole origin toward the tip,
                // weighted up to 0.85, while the right hand's IK is zeroed so only the animation
                // poses it.
                animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, Mathf.SmoothStep(0f, 0.85f, _poleWeight));
                animator.SetIKPosition(AvatarIKGoal.LeftHand, _pole.position + d * 0.55f);
                animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, 0f);
                animator.SetIKPositionWeight(AvatarIKGoal.RightHand, 0f);
                animator.SetIKRotationWeight(AvatarIKGoal.RightHand, 0f);
                // Returning here skips the gear grips while the pole is aimed.
                return;
            }

            GearBase gear = Carried;
            float amount = gear != null ? gear.HandIKWeight(this) : 0f;
            // No carried gear, a weight near zero or no grip points all release the hands.
            if (amount <= 0.001f || !gear.GetGripPoints(out Vector3 left, out Vector3 right, out Quaternion grip))
            {
                // Weights are zeroed once on release, and later passes return without touching IK.
                if (!_handIKActive)
                {
                    return;
                }

                _handIKActive = false;
                animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, 0f);
                animator.SetIKPositionWeight(AvatarIKGoal.RightHand, 0f);
                animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, 0f);
                animator.SetIKRotationWeight(AvatarIKGoal.RightHand, 0f);
                return;
            }

            _handIKActive = true;
            animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, amount);
            animator.SetIKPositionWeight(AvatarIKGoal.RightHand, amount);
            animator.SetIKPosition(AvatarIKGoal.LeftHand, left);
            animator.SetIKPosition(AvatarIKGoal.RightHand, right);
            // Rotation follows at 85% of the position weight; e.g. amount 0.6 gives position 0.6
            // and rotation 0.51.
            animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, amount * 0.85f);
            animator.SetIKRotationWeight(AvatarIKGoal.RightHand, amount * 0.85f);
            // The hand roll is mirrored per hand.
            animator.SetIKRotation(AvatarIKGoal.LeftHand, grip * Quaternion.Euler(0f, 0f, 90f));
            animator.SetIKRotation(AvatarIKGoal.RightHand, grip * Quaternion.Euler(0f, 0f, -90f));
        }

        // A locked player stands still, facing LockedFacing; a carrying one can't jump or dodge.
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class PlayerSetControls
        {
            /// <summary>
            /// Harmony prefix that rewrites the inputs before the original applies them; players
            /// without a FishingAnimator are left alone.
            /// </summary>
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool jump, ref bool dodge)
            {
                var fa = __instance.GetComponent<FishingAnimator>();
                if (fa == null) return;
                if (fa.IsLocked)
                {
                    movedir = Vector3.zero;
                    attack = attackHold = false;
                    // Writes the yaw through a field reference so the body turns to the pinned
                    // facing on every control update.
                    if (fa.LockedFacing.HasValue) Util.LookYawRef.Invoke(__instance) = fa.LockedFacing.Value;
                }
                if (fa.IsLocked || fa.Carried != null) jump = dodge = false;
            }
        }

        // Running while carrying is CarryRunSpeedPenalty m/s slower (the game runs at m_runSpeed * this factor).
        [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
        private static class PlayerRunSpeed
        {
            /// <summary>
            /// Postfix that subtracts the penalty as a fraction of run speed, clamped at 0; e.g. a
            /// penalty of 1 with m_runSpeed 7 lowers a factor of 1 to about 0.857, i.e. 6 m/s.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                var fa = __instance.GetComponent<FishingAnimator>();
                if (fa != null && fa.Carried != null)
                    __result = Mathf.Max(0f, __result - Plugin.CarryRunSpeedPenalty.Value / __instance.m_runSpeed);
            }
        }
    }

    /// <summary>Relays Unity's OnAnimatorIK onto the owning FishingAnimator.</summary>
    public sealed class FishingIK : MonoBehaviour
    {
        /// <summary>
        /// Set by FishingAnimator.EnsureIK; until then the IK pass does nothing.
        /// </summary>
        internal FishingAnimator Owner;
        private Animator _animator;

        private void OnAnimatorIK(int layerIndex)
        {
            if (Owner == null)
            {
                return;
            }

            if (_animator == null)
            {
                // Cached on the first callback; this component sits on the Animator's own object,
                // so GetComponent finds it there.
                _animator = GetComponent<Animator>();
            }

            // Called for each IK pass the Animator runs, and hand goals written here apply to that
            // pass.
            Owner.ApplyHandIK(_animator);
        }
    }
}
