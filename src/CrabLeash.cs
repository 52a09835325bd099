using HarmonyLib;
using UnityEngine;

namespace IxleLio
{
    /// <summary>
    /// Keeps a crab near its spawn point:
    ///
    ///  * free: normal behaviour, but if it strays beyond the leash distance or chases
    ///    a target for too long, it drops the target and walks home
    ///  * returning: ignores targets until it is home or the return times out
    ///  * calm: finds no enemies for a while, then is free again (or at once when hurt)
    ///
    /// State lives in the crab's own ZDO with an expiry time, so a crab saved
    /// mid-return still continues after a reload. The tick only runs for the
    /// instance that owns the crab.
    /// </summary>
    public sealed class CrabLeash : MonoBehaviour
    {
        // ZDO keys, hashed once.
        private static readonly int StateKey = Util.StableHash("MF_CrabLeashState");
        private static readonly int UntilKey = Util.StableHash("MF_CrabLeashUntil");

        // The crab gets this long to walk home before it is considered calm anyway.
        private const float ReturnTimeout = 60f;
        // Target that has not been held for this long stops counting as chasing.
        private const float ChaseForgetTime = 5f;

        /// <summary>
        /// Lets the static patches find the leash for an AI without a GetComponent call. Entries
        /// are added in Awake and removed in OnDestroy.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<BaseAI, CrabLeash> ByAI =
            new System.Collections.Generic.Dictionary<BaseAI, CrabLeash>();

        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreatureRef =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStaticRef =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");

        private static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPointRef =
            AccessTools.FieldRefAccess<BaseAI, Vector3>("m_spawnPoint");

        private static readonly AccessTools.FieldRef<BaseAI, float> RandomMoveTimerRef =
            AccessTools.FieldRefAccess<BaseAI, float>("m_randomMoveUpdateTimer");

        private static readonly System.Action<BaseAI, bool> SetAlertedFn =
            AccessTools.MethodDelegate<System.Action<BaseAI, bool>>(
                AccessTools.Method(typeof(BaseAI), "SetAlerted"));

        private static readonly System.Action<BaseAI, ZDOID> SetTargetInfoFn =
            AccessTools.MethodDelegate<System.Action<BaseAI, ZDOID>>(
                AccessTools.Method(typeof(BaseAI), "SetTargetInfo"));

        private MonsterAI _ai;
        private ZNetView _nview;

        private State _state;
        private long _untilTicks;
        private float _chaseTime;
        private float _noTargetTime;
        private bool _wasOwner;

        private Vector3 Home => SpawnPointRef.Invoke(_ai);

        private float HomeRadius =>
            // Random-move range plus 2 m, but never below 4 m.
            Mathf.Max(4f, _ai.m_randomMoveRange + 2f);

        private bool IsCalmOrReturning => _state != State.Free;

        private void Awake()
        {
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();

            if (_ai != null)
                ByAI[_ai] = this;
        }

        private void OnDestroy()
        {
            if (_ai != null)
                ByAI.Remove(_ai);
        }

        private static bool TryGet(BaseAI ai, out CrabLeash leash)
        {
            leash = null;
            // The Count check keeps the cost low for every other MonsterAI, since these patches
            // run for all of them.
            return ByAI.Count > 0 && ai != null && ByAI.TryGetValue(ai, out leash);
        }

        // ------------------------------------------------------------------
        // State machine, driven from the owner's MonsterAI.UpdateAI tick
        // ------------------------------------------------------------------
        private void Tick(float dt)
        {
            // Only the owner ticks. Clearing _wasOwner makes the state get re-read from the ZDO
            // when ownership returns, because another instance may have changed it meanwhile.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null)
            {
                _wasOwner = false;
                return;
            }

            if (!_wasOwner)
            {
                // Fresh from a save/spawn: read the persisted state instead of resetting it.
                _wasOwner = true;
                var zdo = _nview.GetZDO();
                _state = (State)zdo.GetInt(StateKey, (int)State.Free);
                _untilTicks = zdo.GetLong(UntilKey, 0L);
                _ai.SetHuntPlayer(false);
            }

            long now = ZNet.instance.GetTime().Ticks;
            float dist = FlatDistance(transform.position, Home);
            Character target = _ai.GetTargetCreature();

            switch (_state)
            {
                case State.Free:
                    if (target != null)
                    {
                        _chaseTime += dt;
                        _noTargetTime = 0f;
                    }
                    else if ((_noTargetTime += dt) > ChaseForgetTime)
                    {
                        // A brief loss of target keeps the chase time. For example, a target gone
                        // for 3 s and then back keeps counting, while one gone for over 5 s
                        // restarts it.
                        _chaseTime = 0f;
                    }

                    float leashDist = Plugin.CrabLeashDistance.Value;
                    float maxChase = Plugin.CrabMaxChaseSeconds.Value;
                    // A limit of zero or less turns that check off. Both checks apply only while a
                    // target is held.
                    if (target != null && ((leashDist > 0f && dist > leashDist)
                                            || (maxChase > 0f && _chaseTime > maxChase)))
                    {
                        Log($"gave up on {target.m_name} ({dist:F0} m from home, chased "
                            + $"{_chaseTime:F0} s); walking home.");
                        DropTarget();
                        // Reset the random-move timer so a new move goal is picked on the next tick.
                        RandomMoveTimerRef.Invoke(_ai) = 0f;
                        // The expiry is in network-time ticks, so it survives a reload. For
                        // example, 60 s is 600,000,000 ticks.
                        SetState(State.Returning, now + Ticks(ReturnTimeout));
                    }
                    break;

                case State.Returning:
                    if (target != null) DropTarget(); // hit while going home: ignore it
                    // With a random-move range of 10 the home radius is 12 m. With a range of 1 it
                    // stays at the 4 m floor.
                    if (dist <= HomeRadius || now >= _untilTicks)
                    {
                        Log((dist <= HomeRadius ? "home" : "gave up walking home")
                            + $" ({dist:F0} m out); " + $"calm for {Plugin.CrabCalmSeconds.Value:F0} s.");
                        SetState(State.Calm, now + Ticks(Plugin.CrabCalmSeconds.Value));
                    }
                    break;

                case State.Calm:
                    // FindEnemy returns null while calm, so a target here was set some other way,
                    // which the log reports as hurt.
                    if (target != null || now >= _untilTicks)
                    {
                        Log("calm over (" + (target != null ? "hurt" : "cooldown done") + ").");
                        // Free has no expiry, and Describe shows no time left for it.
                        SetState(State.Free, 0L);
                    }
                    break;
            }
        }

        private void DropTarget()
        {
            // Clears every place the AI keeps a target (creature, static target, alert flag and
            // target info), so nothing re-acquires the old one.
            TargetCreatureRef.Invoke(_ai) = null;
            TargetStaticRef.Invoke(_ai) = null;
            SetAlertedFn.Invoke(_ai, false);
            SetTargetInfoFn.Invoke(_ai, ZDOID.None);
            _chaseTime = 0f;
            _noTargetTime = 0f;
        }

        private void SetState(State state, long untilTicks)
        {
            _state = state;
            _untilTicks = untilTicks;
            _chaseTime = 0f;
            _noTargetTime = 0f;

            // Only called from Tick after the owner check, so writing to the ZDO here happens on
            // the owner.
            var zdo = _nview.GetZDO();
            zdo.Set(StateKey, (int)state);
            zdo.Set(UntilKey, untilTicks);
        }

        private void Log(string msg) =>
            Plugin.Log.LogInfo($"[CrabLeash] {Util.PrefabName(gameObject)} {_nview.GetZDO().m_uid}: {msg}");

        // DateTime ticks are 100 ns.
        private static long Ticks(float seconds) => (long)(Mathf.Max(0f, seconds) * 10_000_000f);

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>Human-readable status for the debug console command.</summary>
        internal string Describe(Vector3 from)
        {
            // Reads the ZDO rather than the fields, so it also reports on instances that do not
            // own the crab.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null)
                return $"{name}: no ZDO";

            var zdo = _nview.GetZDO();
            var state = (State)zdo.GetInt(StateKey, (int)State.Free);
            long until = zdo.GetLong(UntilKey, 0L);
            // Expired times show as 0 s rather than a negative value.
            string untilText = state == State.Free
                ? "" : $" {Mathf.Max(0f, (until - ZNet.instance.GetTime().Ticks) / 10_000_000f):F0} s left";

            Character target = _ai.GetTargetCreature();
            return $"{Util.PrefabName(gameObject)} {FlatDistance(from, transform.position):F0} m away: {state}{untilText}, "
                + $"{FlatDistance(transform.position, Home):F1} m from home (home radius {HomeRadius:F0} m), "
                + $"target {(target != null ? target.m_name : "none")}, hunt {_ai.HuntPlayer()}, alerted {_ai.IsAlerted()}"
                + (_nview.IsOwner() ? "" : " (not owner)");
        }

        /// <summary>
        /// This is a live view of the map. Enumerating it while crabs are created or destroyed
        /// throws.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<CrabLeash> All => ByAI.Values;

        /// <summary>
        /// Stored in the ZDO as an int, so reordering or inserting members changes what saved
        /// values mean.
        /// </summary>
        private enum State
        {
            Free,
            Returning,
            Calm
        }

        // ------------------------------------------------------------------
        // Patches
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class MonsterAIUpdateAI
        {
            /// <summary>
            /// Runs before UpdateAI, so a target dropped here is already gone for this update.
            /// </summary>
            private static void Prefix(MonsterAI __instance, float dt)
            {
                if (TryGet(__instance, out CrabLeash leash))
                    leash.Tick(dt);
            }
        }

        // A leashed crab that is calm or returning finds no enemy at all.
        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        private static class BaseAIFindEnemy
        {
            private static bool Prefix(BaseAI __instance, ref Character __result)
            {
                // Crabs that are not leashed, and leashed ones that are free, use the game's own
                // search.
                if (!TryGet(__instance, out CrabLeash leash) || !leash.IsCalmOrReturning)
                    return true;

                // null = no target.
                __result = null;
                return false; // skip the original
            }
        }

        // While returning, damage does not trigger MonsterAI's own reaction.
        [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
        private static class MonsterAIOnDamaged
        {
            private static bool Prefix(MonsterAI __instance)
            {
                // Damage while calm is left to MonsterAI, so the crab can pick up its attacker and
                // become free on the next tick.
                return !TryGet(__instance, out CrabLeash leash) || leash._state != State.Returning;
            }
        }

        // Nearby projectile hits are ignored while calm or returning.
        [HarmonyPatch(typeof(MonsterAI), "RPC_OnNearProjectileHit")]
        private static class MonsterAINearProjectileHit
        {
            private static bool Prefix(MonsterAI __instance)
            {
                return !TryGet(__instance, out CrabLeash leash) || !leash.IsCalmOrReturning;
            }
        }
    }
}
