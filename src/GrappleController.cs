/*
 * Runs the local player's grappling rope as a three-state machine: a ramped, steerable pull, a
 * rope that only shortens, one jump, and kept momentum after release. Per-frame calls
 * (CaptureInput, GrappleFrame) track the live hook and store steering, jump and release input in
 * static fields. Each physics tick must run BeginTick, PrepareMotion, BeforeWalking, BeforeSync,
 * then EndTick, because the middle three act only while BeginTick's flag is set for that same
 * player. PrepareMotion checks and ends states, and BeforeSync uses the stored input and writes
 * velocity and position. It also fires the hook from an off-hand key, holds reloading to a
 * cooldown, sets the hook's stamina cost, waives fall damage during a grace period and shows a
 * reach dot on the crosshair.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace GrappleMomentum
{
    internal static class GrappleController
    {
        /// <summary>
        /// Epsilon guards every division by a length. MinRopeLength is the floor in metres for the
        /// tracked rope length. MaxCorrection is the largest positional pull back toward the anchor
        /// applied in one tick.
        /// </summary>
        private const float Epsilon = 0.0001f, MinRopeLength = 1, MaxCorrection = 0.05f;
        private const string HookItemName = "$item_graplinghook", SparkPrefab = "vfx_HitSparks";
        /// <summary>
        /// PullLift moves the pull target 0.6 above the hook point, because StepPull receives
        /// offset minus up times PullLift. PassSpeed is the outward speed that PassedAnchor must
        /// exceed for an arrival.
        /// </summary>
        private const float PullLift = 0.6f, PassSpeed = 0.5f;
        /// <summary>
        /// TraceSeconds is the debug trace window after attaching and TraceInterval is the spacing
        /// of velocity samples in it. PlayerGrapplingTtl is written into the player's grappling
        /// timer on every hook frame.
        /// </summary>
        private const float TraceSeconds = 2, TraceInterval = 0.1f, PlayerGrapplingTtl = 0.2f;
        internal static bool IsFinite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Finite(Vector3 value)
            => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        /// <summary>
        /// The squares are summed in double so large components do not overflow float before the
        /// root. A result still too large for float comes back as infinity, which callers reject
        /// with IsFinite.
        /// </summary>
        private static float Length(Vector3 value)
            => (float)Math.Sqrt((double)value.x * value.x + (double)value.y * value.y + (double)value.z * value.z);
        private static float HorizontalSpeed(Vector3 v)
            => Length(new Vector3(v.x, 0, v.z));
        private static float Clamp01(float value)
            => Math.Max(0, Math.Min(1, value));
        /// <summary>
        /// Time of the last off-hand shot, or of the first reload attempt. Negative infinity lets
        /// the first shot and the first load skip the cooldown.
        /// </summary>
        private static float _lastShotAt = float.NegativeInfinity;

        /// <summary>
        /// The current state and everything tracked for one attachment are static, so there is a
        /// single shared controller for the local player.
        /// </summary>
        private static State _state;
        private static Player _player, _tickPlayer;
        private static GrapplingPoint _hook;
        private static GameObject _anchor;
        private static Collider _anchorCollider;
        /// <summary>
        /// These record whether AfterImpact saw an anchor object or collider. A later false
        /// reference can then be told apart from an attachment that never had one.
        /// </summary>
        private static bool _hadAnchor, _hadCollider;
        /// <summary>
        /// _ignoredHookId is a hook that Reset let go of. Track refuses that id until a scene or
        /// destroy reset clears it, so a hook that is still alive is not picked up again on the
        /// next tick.
        /// </summary>
        private static int _hookId, _ignoredHookId;
        /// <summary>
        /// _inTick marks the span from BeginTick to EndTick. _walkingReplaced means BeforeWalking
        /// skipped walking this tick. _breaking hides the hook's own break callback during Detach.
        /// _abortQueued defers a soft reset to BeforeSync.
        /// </summary>
        private static bool _inTick, _walkingReplaced, _breaking, _abortQueued;
        private static Reason _abortReason;
        private static bool _initialPending, _releaseRequested, _jumpRequested, _jumpUsed, _groundedOnAttach;
        /// <summary>
        /// All of these are in Time.fixedTime seconds. _pullAt and _jumpUntil come from the attach
        /// time plus the configured pull delay and jump window. _fallUntil ends the fall-damage
        /// grace period in Inertia.
        /// </summary>
        private static float _attachedAt, _pullAt, _jumpUntil, _jumpPressedAt, _rampSeconds, _ropeLength, _fallUntil;
        private static float _nextLogTime;
        private static bool _numericErrorLogged;
        /// <summary>
        /// While _ownsFallCap is set, the hook's status effect has its fall-speed cap replaced by
        /// 0. The original value is kept in _savedFallCap for RestoreHookPresentation.
        /// </summary>
        private static bool _ownsFallCap;
        private static SE_Stats _ownedEffect;
        private static float _savedFallCap, _effectReleaseTtl;
        private static Color _savedTipColor;
        /// <summary>
        /// Horizontal vector from the body to the hook at attachment, which PassedAnchor uses to
        /// decide which side counts as "beyond".
        /// </summary>
        private static Vector3 _approach;
        /// <summary>
        /// _lateJumpUntil is above zero only in Inertia after an arrival, and gives the deadline
        /// for the jump window that carries over. _attachY is the reference height for trace
        /// output.
        /// </summary>
        private static float _lateJumpUntil, _attachY, _traceUntil, _traceNext;
        private static int _lastJumpTraceFrame;
        private static bool _colorSaved, _colorRestored;
        /// <summary>
        /// _steer is horizontal movement input clamped to length 1. _look is the camera look
        /// direction. Both are captured per frame and used by the next physics tick.
        /// </summary>
        private static Vector3 _steer, _look;
        /// <summary>
        /// Settings snapshot taken at BeginTick, so every step of one tick reads the same values.
        /// </summary>
        private static Plugin.Settings _tickSettings;
        private static bool _reloadPending;
        private static EffectList _spark;
        private static bool _sparkMissingLogged;
        private static int _dotMask;
        private static Image _dot;
        private static Sprite _dotSprite;

        /// <summary>
        /// Returns false on a non-finite vector or a limit that is not a positive finite number,
        /// leaving result as the input. Otherwise it scales the vector down to the limit. For
        /// example, (30, 0, 40) has length 50, so with limit 25 the scale is 0.5 and the result is
        /// (15, 0, 20). A vector at or under the limit is returned unchanged.
        /// </summary>
        internal static bool TryLimitVelocity(Vector3 velocity, float limit, out Vector3 result)
        {
            result = velocity;
            if (!Finite(velocity) || !IsFinite(limit) || limit <= 0) return false;
            double square = (double)velocity.x * velocity.x + (double)velocity.y * velocity.y +
                (double)velocity.z * velocity.z;
            if (square > (double)limit * limit)
            {
                double scale = limit / Math.Sqrt(square);
                result = new Vector3((float)(velocity.x * scale), (float)(velocity.y * scale),
                    (float)(velocity.z * scale));
            }
            return Finite(result);
        }

        /// <summary>
        /// Linear ramp from start to end that clamps at both ends. With start 10, end 30, duration
        /// 2 and elapsed 0.5 it gives 15. The duration floor of Epsilon makes a zero duration jump
        /// straight to end once any time has passed.
        /// </summary>
        internal static float RampSpeed(float elapsed, float duration, float start, float end)
            => start + (end - start) * Clamp01(elapsed / Math.Max(Epsilon, duration));

        /// <summary>
        /// offset is body minus target, so -toward points at the anchor. How squarely the look
        /// faces the anchor (0 to 1, or 1 with no look) scales the speed cap between swingFactor
        /// and 1 of target. For example, target 20 with swingFactor 0.5 gives a cap of 10 when
        /// looking sideways and 20 when looking at it. Closing speed is topped up toward the cap by
        /// at most acceleration times dt. With closing 8, cap 10, acceleration 40 and dt 0.02, add
        /// is 0.8. Steering is added only perpendicular to the rope.
        /// </summary>
        internal static Vector3 StepPull(Vector3 velocity, Vector3 offset, Vector3 steer, Vector3 look,
            float target, float acceleration, float airAcceleration, float swingFactor, float dt)
        {
            float distance = Length(offset);
            if (!IsFinite(distance) || distance <= Epsilon) return velocity;
            Vector3 toward = offset / distance;
            float lookLength = Length(look);
            float alignment = lookLength > Epsilon ? Clamp01(Vector3.Dot(look / lookLength, -toward)) : 1;
            float maximum = target * (swingFactor + (1 - swingFactor) * alignment);
            float closing = Vector3.Dot(velocity, -toward);
            // One-sided acceleration: acceleration from travelling away owes nothing, and never
            // converts into a push back along the rope.
            float add = Math.Max(0, Math.Min(acceleration * dt, maximum - closing));
            Vector3 lateral = steer - toward * Vector3.Dot(steer, toward);
            return velocity - toward * add + lateral * (airAcceleration * dt);
        }

        /// <summary>
        /// Acts only when the rope is taut, meaning the distance is within 0.01 of length or beyond
        /// it. It removes only the outward radial component, so swinging and moving inward stay
        /// free. Velocity (3, -5, 0) with radial (0, -1, 0) loses its 5 outward and becomes (3, 0,
        /// 0).
        /// </summary>
        internal static Vector3 ConstrainRope(Vector3 velocity, Vector3 offset, float length)
        {
            float distance = Length(offset);
            if (!IsFinite(distance) || distance <= Epsilon || distance < length - 0.01f) return velocity;
            Vector3 radial = offset / distance;
            float outward = Vector3.Dot(velocity, radial);
            return outward > 0 ? velocity - radial * outward : velocity;
        }

        /// <summary>
        /// Returns a displacement toward the anchor for the overshoot beyond length, capped at
        /// maxStep, with a negative maxStep treated as 0. At distance 10.2, length 10 and maxStep
        /// 0.05, the result is 0.05 toward the anchor.
        /// </summary>
        internal static Vector3 RopeCorrection(Vector3 offset, float length, float maxStep)
        {
            float distance = Length(offset);
            if (!IsFinite(distance) || distance <= Epsilon || distance <= length) return Vector3.zero;
            return -offset / distance * Math.Min(Math.Max(0, maxStep), distance - length);
        }

        // The rope only holds the body while it hangs below the anchor.
        internal static bool RopeActive(Vector3 offset)
            => offset.y < 0;

        // Arrival: the body beyond the anchor in the direction it approached from and moving
        // away from it. A y test alone would let fast flight anywhere along the rope finish the
        // attachment early.
        internal static bool PassedAnchor(Vector3 offset, Vector3 velocity, Vector3 approach, float minOutwardSpeed)
        {
            // A zero or non-finite distance never counts as passing.
            float distance = Length(offset);
            if (!IsFinite(distance) || distance <= Epsilon) return false;
            // Both sides of the test use horizontal parts only. A purely vertical approach has no
            // side, so any horizontal position qualifies.
            Vector3 away = new Vector3(offset.x, 0, offset.z), toward = new Vector3(approach.x, 0, approach.z);
            bool onApproachSide = Length(toward) <= Epsilon || Vector3.Dot(toward, away) > 0;
            return onApproachSide && Vector3.Dot(velocity, offset / distance) > minOutwardSpeed;
        }

        /// <summary>
        /// Horizontal parts add, but vertical takes the larger value, so the jump never lowers
        /// upward speed and never stacks on it. With velocity.y 8 and jump.y 6 the result is 8, and
        /// with -3 it is 6.
        /// </summary>
        internal static Vector3 AddJump(Vector3 velocity, Vector3 jump)
            => new Vector3(velocity.x + jump.x, Math.Max(velocity.y, jump.y), velocity.z + jump.z);

        /// <summary>
        /// Eligible if not used and either grounded now, or grounded when attaching and pressed no
        /// later than the deadline.
        /// </summary>
        internal static bool JumpEligible(bool used, bool grounded, bool groundedAtAttach,
            float pressedAt, float deadline)
            => !used && (grounded || (groundedAtAttach && pressedAt <= deadline));

        /// <summary>
        /// True only when the player's network view is valid and owned locally and a rigidbody
        /// exists. Every entry point checks this before touching the player.
        /// </summary>
        private static bool Owns(Player player)
            => player && player.m_nview && player.m_nview.IsValid() && player.m_nview.IsOwner() && player.m_body;

        /// <summary>
        /// A hook qualifies only when all of these hold: it belongs to this player, is owned
        /// locally, shows its line, uses the rope method, is not the secondary kind, and was
        /// equipped from the item named HookItemName.
        /// </summary>
        private static bool Supported(GrapplingPoint hook, Player player)
            => hook && hook.m_character == player && hook.m_nview && hook.m_nview.IsValid() &&
               hook.m_nview.IsOwner() && hook.m_lineRenderer && hook.m_lineRenderer.enabled &&
               hook.Method == GrapplingPoint.GrapplingMethod.Rope && !hook.m_secondary &&
               hook.m_equipCheck && hook.m_equipCheck.m_itemData.m_shared.m_name == HookItemName;

        /// <summary>
        /// Any of these states ends or blocks the grapple handling.
        /// </summary>
        private static bool Unsafe(Player player)
            => player.IsDead() || player.GetHealth() <= 0 || player.IsTeleporting() || player.InIntro() ||
               player.InCutscene() || player.InWater() || player.IsSwimming() || player.IsAttached() ||
               player.IsAttachedToShip() || player.IsSitting() || player.IsRiding() || player.IsDebugFlying();

        private static bool AnchorLost()
            => (_hadAnchor && !_anchor) || (_hadCollider && !_anchorCollider);

        private static bool ActiveTick(Character character)
            => _inTick && character == _tickPlayer;

        /// <summary>
        /// Puts back the tip colour and the fall-speed cap. If the local grappler is already a
        /// different hook using the same effect, the cap is left alone for that attachment. If the
        /// hook is gone, the effect keeps 0 and its time restarts with _effectReleaseTtl. Ownership
        /// and the colour flag are cleared in every case.
        /// </summary>
        private static void RestoreHookPresentation()
        {
            if (_hook && _hook.m_lineRenderer && _colorSaved)
                _hook.m_lineRenderer.startColor = _savedTipColor;
            GrapplingPoint local = GrapplingPoint.m_localGrappler;
            bool nextAttached = local && local != _hook && local.m_se == _ownedEffect;
            if (_ownsFallCap && _ownedEffect && !nextAttached)
            {
                if (_hook) _ownedEffect.m_maxMaxFallSpeed = _savedFallCap;
                else
                {
                    _ownedEffect.m_maxMaxFallSpeed = 0;
                    _ownedEffect.ResetTime();
                    _ownedEffect.m_ttl = _effectReleaseTtl;
                }
            }
            _ownedEffect = null;
            _ownsFallCap = false;
            _colorSaved = false;
        }

        private static void Transition(State next, Reason reason)
        {
            State previous = _state;
            // Inertia only follows an attachment.
            if (next == State.Inertia && previous != State.Attached) next = State.Idle;
            // Every transition closes the late-jump window. Detach reopens it after calling
            // Transition, so the order there matters.
            _lateJumpUntil = 0;
            if (previous != next) Trace(previous + " -> " + next + " (" + reason + ")");
            // Leaving Attached drops all hook references and pending input, so no stale request
            // survives into the next attachment.
            if (next != State.Attached)
            {
                RestoreHookPresentation(); _hook = null; _anchor = null; _anchorCollider = null;
                _hadAnchor = _hadCollider = false;
                _initialPending = _jumpRequested = _releaseRequested = false;
                _abortQueued = false;
            }
            // Only Idle forgets the player and the steering, because Inertia still needs both for
            // air steering and the grace period.
            _state = next;
            if (next == State.Inertia) _fallUntil = Time.fixedTime + _tickSettings.FallGrace;
            if (next == State.Idle)
            {
                _player = null; _hookId = 0; _fallUntil = 0;
                _steer = _look = Vector3.zero;
            }
            // Debug logging of transitions is limited to one line per 0.25 s of unscaled time, and
            // is skipped while Tracing because Trace has already logged it.
            if (previous != next && Plugin.Cached.Debug && !Tracing && Time.unscaledTime >= _nextLogTime)
            {
                _nextLogTime = Time.unscaledTime + 0.25f;
                Plugin.LogInfo("[GrappleMomentum] " + previous + " -> " + next + " (" + reason + ")");
            }
        }

        internal static void Reset(Reason reason)
        {
            // The current hook is remembered as ignored so Track will not adopt it again while it
            // lingers. Scene and Destroyed then clear that, so no stale id blocks a later hook.
            if (_hookId != 0) _ignoredHookId = _hookId;
            if (reason == Reason.Scene || reason == Reason.Destroyed) _ignoredHookId = 0;
            // Only these hard reasons tear down a hook that is owned locally. Softer reasons just
            // return to Idle through Transition.
            if (reason == Reason.Death || reason == Reason.Destroyed || reason == Reason.Teleport ||
                reason == Reason.Scene || reason == Reason.Ownership)
            {
                if (_hook && _hook.m_nview && _hook.m_nview.IsValid() && _hook.m_nview.IsOwner())
                {
                    GrapplingPoint hook = _hook;
                    RestoreHookPresentation();
                    GrapplingPoint local = GrapplingPoint.m_localGrappler;
                    // Player, animation, effect and camera are reset only if no newer local
                    // grappler has replaced this hook, so a fresh attachment's presentation is
                    // left alone.
                    if (!local || local == hook)
                    {
                        bool owned = _player && Owns(_player);
                        if (owned) _player.m_grappling = 0;
                        if (owned && hook.m_anim) { hook.m_anim.SetBool("grappling", false); hook.m_anim.SetBool("repell", false); }
                        if (owned && hook.m_se)
                        {
                            hook.m_se.ResetTime();
                            hook.m_se.m_ttl = _effectReleaseTtl;
                            hook.m_se.m_maxMaxFallSpeed = 0;
                        }
                        if (GameCamera.instance) GameCamera.instance.ResetTempFOV();
                    }
                    if (hook.m_lineRenderer) hook.m_lineRenderer.enabled = false;
                    // Destroyed through ZNetScene when one exists, otherwise directly through
                    // Unity.
                    if (ZNetScene.instance) ZNetScene.instance.Destroy(hook.gameObject);
                    else UnityEngine.Object.Destroy(hook.gameObject);
                }
            }
            Transition(State.Idle, reason);
        }

        internal static void ResetLocal(Character character, Reason reason)
        {
            // Characters other than the local player or the tracked player are ignored.
            if (character != Player.m_localPlayer && character != _player) return;
            // Hard reasons reset at once. A soft reason raised during the player's own tick while
            // Attached is only queued, and BeforeSync turns it into Detach(false) so the hook is
            // broken through the normal path in the same tick.
            bool deferrable = reason != Reason.Death && reason != Reason.Destroyed && reason != Reason.Teleport &&
                reason != Reason.Scene && reason != Reason.Ownership && reason != Reason.Disabled;
            if (!deferrable) { Reset(reason); return; }
            if (!ActiveTick(character) || _state != State.Attached)
            {
                Reset(reason);
                return;
            }
            _abortQueued = true; _abortReason = reason;
        }

        private static void Track(GrapplingPoint hook, Player player)
        {
            int id = hook.GetInstanceID();
            // Returns early for an ignored hook or the one already attached. This makes repeated
            // calls from the frame path and the tick path harmless.
            if (id == _ignoredHookId || (_state == State.Attached && id == _hookId)) return;
            // Going to Idle first restores any previous hook's presentation. _player and _hook are
            // assigned afterwards because the Idle transition clears them.
            Transition(State.Idle, Reason.Hook);
            _player = player; _hook = hook; _hookId = id; _ignoredHookId = 0;
            Plugin.Settings settings = Plugin.Cached; _attachedAt = Time.fixedTime;
            _pullAt = _attachedAt + settings.PullDelay; _jumpUntil = _attachedAt + settings.JumpWindow;
            _rampSeconds = settings.RampSeconds;
            // The rope starts at the current body-to-hook distance, floored at 1 m, and BeforeSync
            // only ever shortens it.
            _ropeLength = Math.Max(MinRopeLength, Length(player.m_body.position - hook.transform.position));
            _approach = hook.transform.position - player.m_body.position; _approach.y = 0;
            // The condition at the moment of attachment, not at the end of the rope.
            _groundedOnAttach = player.IsOnGround();
            _attachY = player.m_body.position.y;
            _traceUntil = _attachedAt + TraceSeconds; _traceNext = 0;
            Trace("attached: distance " + Length(player.m_body.position - hook.transform.position).ToString("0.0") +
                " m, anchor height " + (hook.transform.position.y - _attachY).ToString("0.00") + " m, grounded " + _groundedOnAttach);
            _jumpUsed = false; _initialPending = true;
            // _colorRestored is cleared so GrappleFrame recolours the tip for the jump window of
            // this attachment.
            _savedTipColor = hook.m_lineRenderer.startColor; _colorSaved = true; _colorRestored = false;
            // A non-finite hook TTL falls back to 2 s, and any finite value is floored at 0.01 s.
            _effectReleaseTtl = IsFinite(hook.m_ttlSE) ? Math.Max(0.01f, hook.m_ttlSE) : 2;
            // Attached is set last, after all fields are filled. AttachSpark follows so a missing
            // prefab cannot leave the state half built.
            Transition(State.Attached, Reason.Hook);
            AttachSpark(hook.transform.position);
        }

        private static void AttachSpark(Vector3 position)
        {
            // The effect list is built once and reused. While the prefab is missing, _spark stays
            // null and every attachment looks it up again, but the message is logged only once.
            if (_spark == null)
            {
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(SparkPrefab) : null;
                if (!prefab)
                {
                    if (!_sparkMissingLogged)
                        Plugin.LogInfo("[GrappleMomentum] vfx_HitSparks not found; tip colour only.");
                    _sparkMissingLogged = true; return;
                }
                _spark = new EffectList
                {
                    m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true } }
                };
            }
            _spark.Create(position, Quaternion.identity);
        }

        /// <summary>
        /// Runs first in each physics tick, and only for the local player. A disabled plugin or
        /// lost ownership resets before any motion code runs.
        /// </summary>
        internal static void BeginTick(Character character)
        {
            if (character != Player.m_localPlayer) return;
            var player = character as Player;
            _tickSettings = Plugin.Cached;
            if (!Plugin.Operational || !_tickSettings.Enabled) { Reset(Reason.Disabled); return; }
            if (!Owns(player)) { Reset(Reason.Ownership); return; }
            // A different local player from the tracked one means the old attachment belongs to a
            // player that is gone, so it is torn down.
            if (_player && _player != player) Reset(Reason.Destroyed);
            _tickPlayer = player; _inTick = true; _walkingReplaced = false;
        }

        /// <summary>
        /// Closes the tick only for the player that opened it and reports any exception through
        /// Plugin.Fault. The error is returned unchanged to the caller.
        /// </summary>
        internal static Exception EndTick(Character character, Exception error)
        {
            if (character == _tickPlayer)
            {
                _inTick = false; _tickPlayer = null;
                if (error != null) Plugin.Fault(error);
            }
            return error;
        }

        /// <summary>
        /// Checks and ends states before movement. The vanilla hook is tracked first so a newly
        /// attached hook is considered in the same tick, and safety and impact checks follow.
        /// </summary>
        internal static void PrepareMotion(Character character)
        {
            if (!ActiveTick(character)) return;
            var player = _tickPlayer;
            if (!Owns(player)) { Reset(Reason.Ownership); return; }
            GrapplingPoint vanilla = GrapplingPoint.m_localGrappler;
            if (Supported(vanilla, player)) Track(vanilla, player);
            if (Unsafe(player)) { ResetLocal(player, Reason.Unsafe); return; }
            if (player.IsKnockedBack() || player.IsStaggering())
            { ResetLocal(player, Reason.Impact); return; }
            if (_state == State.Attached)
            {
                if (!Supported(_hook, player) || _hook != vanilla ||
                    !_hook.m_attachPoint)
                { ResetLocal(player, Reason.HookLost); return; }
                if (AnchorLost()) { ResetLocal(player, Reason.AnchorLost); return; }
                // The fall-speed cap is taken over once per attachment. The original is saved,
                // then replaced by 0, until RestoreHookPresentation.
                if (!_ownsFallCap && _hook.m_se)
                {
                    _ownedEffect = _hook.m_se; _savedFallCap = _ownedEffect.m_maxMaxFallSpeed;
                    _ownedEffect.m_maxMaxFallSpeed = 0; _ownsFallCap = true;
                }
                if (CarriedHook(player) == null) { ResetLocal(player, Reason.Unsafe); return; }
            }
            // Inertia ends on ground contact unless the late jump is still open. It also ends once
            // the grace period is over and horizontal speed has dropped to run speed or below, and
            // at once on any root motion.
            if (_state == State.Inertia)
            {
                if (player.IsOnGround() && !LateJumpOpen()) { Reset(Reason.Ground); return; }
                if (Time.fixedTime >= _fallUntil && !LateJumpOpen() &&
                    HorizontalSpeed(player.m_body.linearVelocity) <= player.m_runSpeed)
                { Reset(Reason.Stopped); return; }
                if (player.m_rootMotion != Vector3.zero) { Reset(Reason.Impact); return; }
            }
            // Only the finiteness check matters here. The limited value is discarded, and
            // BeforeSync applies the limit.
            if (_state != State.Idle &&
                !TryLimitVelocity(player.m_body.linearVelocity, _tickSettings.MaxSpeed, out _))
                NumericReset();
        }

        /// <summary>
        /// Returning false skips walking while Attached, after zeroing root motion and the walk
        /// velocity and setting the last and lazy positions to the current transform. In Inertia it
        /// zeroes air control and records the original in scope for RestoreAirControl, since
        /// BeforeSync does the air steering itself.
        /// </summary>
        internal static bool BeforeWalking(Character character, out AirControlScope scope)
        {
            scope = default;
            // A queued abort lets walking run normally, and BeforeSync then performs the detach.
            if (!ActiveTick(character) || _abortQueued) return true;
            if (_state == State.Attached)
            {
                _walkingReplaced = true;
                character.m_body.useGravity = true;
                character.m_rootMotion = Vector3.zero;
                character.m_currentVel = Vector3.zero;
                character.m_lastPos = character.transform.position;
                character.m_lazyPos = character.transform.position;
                return false;
            }
            if (_state == State.Inertia)
            {
                scope = new AirControlScope { Changed = true, Original = character.m_airControl };
                character.m_airControl = 0;
            }
            return true;
        }

        internal static void RestoreAirControl(Character character, AirControlScope scope)
        { if (scope.Changed && character) character.m_airControl = scope.Original; }

        /// <summary>
        /// The hook is captured before RestoreHookPresentation. _breaking stops ObserveBreak from
        /// treating this hook's own Break as a loss, and the finally block clears it even if Break
        /// throws.
        /// </summary>
        private static void Detach(bool retainMomentum, Reason reason)
        {
            GrapplingPoint hook = _hook;
            RestoreHookPresentation();
            _breaking = true;
            try
            {
                if (hook && hook.m_nview && hook.m_nview.IsValid() && hook.m_nview.IsOwner() && hook.m_character)
                    hook.Break(true);
            }
            finally { _breaking = false; }
            // Keeping momentum moves to Inertia, which Transition turns into Idle unless the
            // previous state was Attached.
            if (retainMomentum)
            {
                Transition(State.Inertia, reason);
                // Arriving after a grounded attachment keeps the unused jump window open.
                if (reason == Reason.Arrival && _groundedOnAttach && !_jumpUsed && Time.fixedTime <= _jumpUntil)
                    _lateJumpUntil = _jumpUntil;
            }
            else Reset(reason);
        }

        /// <summary>
        /// Any break of the tracked hook that Detach did not start resets as HookLost.
        /// </summary>
        internal static void ObserveBreak(GrapplingPoint hook)
        { if (!_breaking && hook == _hook) Reset(Reason.HookLost); }

        /// <summary>
        /// The main physics step. It works on a copy of the velocity limited to MaxSpeed, applies
        /// the impulse, jump, pull, rope and steering, limits again, then writes velocity and moves
        /// the body along any rope correction.
        /// </summary>
        internal static void BeforeSync(Character character)
        {
            if (!ActiveTick(character) || _state == State.Idle) return;
            var player = _tickPlayer;
            if (!Owns(player)) { Reset(Reason.Ownership); return; }
            if (_abortQueued || Unsafe(player))
            { Detach(false, _abortQueued ? _abortReason : Reason.Unsafe); return; }
            if (!TryLimitVelocity(player.m_body.linearVelocity, _tickSettings.MaxSpeed, out Vector3 velocity))
            { NumericReset(); return; }
            Vector3 correction = Vector3.zero;
            bool wakeBody = false, jumped = false, trainedJump = false;
            // Without input focus, stored requests and steering are dropped, so nothing fires once
            // focus returns.
            if (!player.TakeInput()) { _jumpRequested = _releaseRequested = false; _steer = Vector3.zero; }
            if (_state == State.Attached)
            {
                if (!Supported(_hook, player) || AnchorLost()) { Detach(false, Reason.HookLost); return; }
                Vector3 offset = player.m_body.position - _hook.transform.position;
                float distance = Length(offset);
                if (!Finite(offset) || !IsFinite(distance)) { NumericReset(); return; }
                // Moving beyond the hook's maximum length detaches without keeping momentum.
                if (distance > _hook.m_maxLength) { Detach(false, Reason.HookLost); return; }
                _hook.m_time = Time.fixedTime - _attachedAt;
                _hook.m_lastDist = distance; _hook.m_breakingTime = 0;
                bool grounded = player.IsOnGround();
                // Runs once per attachment and pushes the body toward the anchor by
                // InitialImpulse. When grounded with the anchor below, the push is flattened to
                // horizontal so it does not drive into the ground. With GroundLift 4 and
                // velocity.y 1, velocity.y becomes 4, unless the player is encumbered.
                if (_initialPending)
                {
                    if (_hook.m_anim) { _hook.m_anim.SetBool("repell", false); _hook.m_anim.SetBool("grappling", true); }
                    Vector3 away = distance > Epsilon ? -offset / distance : Vector3.zero;
                    if (grounded && away.y < 0)
                    {
                        away.y = 0; float horizontal = Length(away); if (horizontal > Epsilon) away /= horizontal;
                    }
                    velocity += away * _tickSettings.InitialImpulse;
                    if (grounded && !player.IsEncumbered() && _tickSettings.GroundLift > 0)
                    {
                        velocity.y = Math.Max(velocity.y, _tickSettings.GroundLift); wakeBody = true;
                    }
                    _initialPending = false;
                }
                // The request is used up whether or not the jump succeeds, so a rejected press
                // does not fire later.
                bool requestedJump = _jumpRequested; _jumpRequested = false;
                if (requestedJump && TryJump(player, grounded, false, ref velocity, out trainedJump))
                    wakeBody = jumped = true;
                bool ropeActive = RopeActive(offset);
                // Release and reaching the hook's close-break distance both keep momentum. Arrival
                // by passing the anchor counts only above it, where the rope is slack.
                if (_releaseRequested || distance <= _hook.m_closeBreakDist)
                    Detach(true, _releaseRequested ? Reason.Release : Reason.Arrival);
                else if (!ropeActive && PassedAnchor(offset, velocity, _approach, PassSpeed))
                    Detach(true, Reason.Arrival);
                else
                {
                    // Pulling begins after PullDelay. Its target speed ramps from InitialImpulse
                    // to PullSpeed over RampSeconds from that moment.
                    if (Time.fixedTime >= _pullAt)
                    {
                        float target = RampSpeed(Time.fixedTime - _pullAt, _rampSeconds,
                            _tickSettings.InitialImpulse, _tickSettings.PullSpeed);
                        float launchVertical = velocity.y;
                        velocity = StepPull(velocity, offset - Vector3.up * PullLift, _steer, _look, target,
                            _tickSettings.PullAcceleration, _tickSettings.AirAcceleration,
                            _tickSettings.SwingPull, Time.fixedDeltaTime);
                        // Above the anchor the pull must not eat into an upward launch.
                        if (!ropeActive && launchVertical > 0 && velocity.y < launchVertical) velocity.y = launchVertical;
                    }
                    // The rope only shortens as the body closes in, floored at 1 m. At rope 12 and
                    // distance 9 it becomes 9, and a later distance of 11 leaves it at 9, so
                    // ConstrainRope then blocks moving further out.
                    _ropeLength = Math.Min(_ropeLength, Math.Max(MinRopeLength, distance));
                    if (ropeActive)
                    {
                        velocity = ConstrainRope(velocity, offset, _ropeLength);
                        correction = RopeCorrection(offset, _ropeLength, MaxCorrection);
                    }
                }
            }
            // After an arrival that kept the jump window, a stored jump can still fire in Inertia.
            // TryJump then checks the remembered press time against _lateJumpUntil.
            if (_state == State.Inertia && _lateJumpUntil > 0)
            {
                bool requestedJump = _jumpRequested; _jumpRequested = false;
                if (requestedJump && TryJump(player, player.IsOnGround(), true, ref velocity, out trainedJump))
                    wakeBody = jumped = true;
            }
            // This is the only horizontal control in Inertia, because BeforeWalking zeroed the
            // character's air control.
            if (_state == State.Inertia)
                velocity += _steer * (_tickSettings.AirAcceleration * Time.fixedDeltaTime);
            // Status-effect walk modifiers are applied only on ticks where BeforeWalking skipped
            // walking.
            if (_walkingReplaced) player.m_seman.ModifyWalkVelocity(ref velocity);
            // A non-finite result or correction resets with a fault instead of writing bad values
            // to the body.
            if (!TryLimitVelocity(velocity, _tickSettings.MaxSpeed, out velocity) || !Finite(correction))
            { NumericReset(); return; }
            // After a jump or ground lift the body is woken, ground contact is cleared and
            // friction is refreshed, so the new upward velocity is not lost to ground handling.
            if (wakeBody)
            {
                player.m_body.WakeUp(); player.ResetGroundContact(); player.m_lastGroundTouch = 1;
                player.m_jumpTimer = 0; player.UpdateBodyFriction();
            }
            player.m_body.linearVelocity = velocity;
            float correctionDistance = Length(correction);
            // The correction is swept first, and the nudge stops 0.01 short of any solid it would
            // hit. With a correction of 0.05 and a hit at 0.03, the body moves 0.02.
            if (correctionDistance > Epsilon)
            {
                Vector3 direction = correction / correctionDistance;
                if (player.m_body.SweepTest(direction, out RaycastHit solid, correctionDistance + 0.01f,
                    QueryTriggerInteraction.Ignore))
                    correctionDistance = Math.Max(0, Math.Min(correctionDistance, solid.distance - 0.01f));
                if (correctionDistance > Epsilon) player.m_body.position += direction * correctionDistance;
            }
            TraceSample(player, velocity);
            // The jump animation and callback run only after the velocity is committed. The Jump
            // skill rises only when stamina was sufficient.
            if (jumped)
            {
                player.m_zanim.SetTrigger("jump"); player.OnJump();
                if (trainedJump) player.RaiseSkill(Skills.SkillType.Jump, 1);
            }
            // Walking was skipped, so this tick sets the rotation and animator parameters here,
            // with zero forward and sideways speed.
            if (_walkingReplaced)
            {
                float turnSpeed = player.UpdateRotation(player.m_turnSpeed, Time.fixedDeltaTime, false);
                player.UpdateEyeRotation();
                player.m_zanim.SetFloat(Character.s_forwardSpeed, 0);
                player.m_zanim.SetFloat(Character.s_sidewaySpeed, 0);
                player.m_zanim.SetFloat(Character.s_turnSpeed, turnSpeed);
                player.m_zanim.SetBool(Character.s_onGround, player.IsOnGround());
                player.m_zanim.SetBool(Character.s_inWater, false);
                player.m_zanim.SetBool(Character.s_flying, false);
                player.m_zanim.SetBool(Character.s_encumbered, player.IsEncumbered());
                player.m_zanim.SetBool(Character.s_slipping, false);
                player.m_zanim.SetBool(Character.s_skating, false);
                player.m_zanim.SetBool(Character.s_skatgliding, false);
            }
        }

        /// <summary>
        /// Open while before the deadline, or after it while a request is still waiting. That lets
        /// a press made just before the deadline be judged on the next tick.
        /// </summary>
        private static bool LateJumpOpen()
            => _state == State.Inertia && _lateJumpUntil > 0 && !_jumpUsed &&
               (Time.fixedTime <= _lateJumpUntil || _jumpRequested);

        private static bool TryJump(Player player, bool grounded, bool late, ref Vector3 velocity, out bool trainJump)
        {
            trainJump = false;
            // The late path ignores live ground contact and checks only that the recorded press
            // came no later than _lateJumpUntil.
            bool eligible = late
                ? JumpEligible(false, false, true, _jumpPressedAt, _lateJumpUntil) // remembered, not live
                : JumpEligible(false, grounded, _groundedOnAttach, _jumpPressedAt, _jumpUntil);
            // Rejections are checked in order: already used, encumbered, dodging, then not
            // eligible. The last one is labelled by whether the attachment began on the ground.
            string rejection = _jumpUsed ? "already used" : player.IsEncumbered() ? "encumbered"
                : player.InDodge() ? "dodging" : !eligible ? (_groundedOnAttach ? "margin closed" : "air attachment") : null;
            if (rejection != null)
            { Trace("jump rejected: " + rejection + " (pressed +" + (_jumpPressedAt - _attachedAt).ToString("0.00") + " s)"); return false; }
            float skill = player.GetSkillFactor(Skills.SkillType.Jump);
            // Jump strength grows with skill. At skill factor 0.5 and multiplier 1 it is 1.2 times
            // the base jump force, and horizontal push follows the steering input.
            float jump = (1 + skill * 0.4f) * _tickSettings.JumpMultiplier;
            Vector3 jumpOffset = new Vector3(_steer.x * player.m_jumpForceForward * jump, player.m_jumpForce * jump,
                _steer.z * player.m_jumpForceForward * jump);
            float stamina = player.m_jumpStaminaUsage * (1 - player.GetEquipmentMovementModifier() + player.GetEquipmentJumpStaminaModifier());
            player.m_seman.ModifyJumpStaminaUsage(stamina, ref stamina, true);
            stamina *= Game.m_moveStaminaRate;
            // Whether the player has the computed jump stamina decides both skill training and
            // full strength. Without it the offset is scaled by the tired factor.
            trainJump = player.HaveStamina(stamina);
            if (!trainJump) jumpOffset *= player.m_jumpForceTiredFactor;
            player.m_seman.ApplyStatusEffectJumpMods(ref jumpOffset);
            velocity = AddJump(velocity, jumpOffset); _jumpUsed = true;
            Trace("jump accepted" + (late ? " after arrival" : "") + ": pressed +" +
                (_jumpPressedAt - _attachedAt).ToString("0.00") + " s, jump.y " + jumpOffset.y.ToString("0.0") +
                " m/s, vel " + Fmt(velocity) + (trainJump ? "" : " (tired)"));
            return true;
        }

        private static string Fmt(Vector3 v)
            => "(h " + HorizontalSpeed(v).ToString("0.0") + ", y " + v.y.ToString("0.0") + ")";

        /// <summary>
        /// Trace output needs debug mode and is limited to TraceSeconds after the latest
        /// attachment.
        /// </summary>
        private static bool Tracing => Plugin.Cached.Debug && _traceUntil > 0 && Time.fixedTime <= _traceUntil;

        private static void Trace(string message)
        {
            if (!Tracing) return;
            Plugin.LogInfo("[GrappleMomentum] trace +" + (Time.fixedTime - _attachedAt).ToString("0.00") +
                " s " + message);
        }

        private static void TraceSample(Player player, Vector3 velocity)
        {
            if (!Tracing || Time.fixedTime < _traceNext) return;
            // The 0.001 s margin keeps float rounding of fixedTime from skipping a sample that
            // falls exactly on the 0.1 s spacing.
            _traceNext = Time.fixedTime + TraceInterval - 0.001f;
            Trace(_state + " height " + (player.m_body.position.y - _attachY).ToString("0.00") + " m, vel " + Fmt(velocity) +
                ", ground " + player.IsOnGround());
        }

        /// <summary>
        /// During an attached tick the hook is broken through Detach. Otherwise the state resets
        /// directly. The numeric fault is reported only the first time.
        /// </summary>
        private static void NumericReset()
        {
            if (_inTick && _state == State.Attached) Detach(false, Reason.Fault);
            else Reset(Reason.Fault);
            if (_numericErrorLogged) return;
            _numericErrorLogged = true; Plugin.NumericFault();
        }

        /// <summary>
        /// Per-frame entry. It resets when the plugin is disabled or the local player is not owned,
        /// and otherwise reads buttons and checks the off-hand key.
        /// </summary>
        internal static void CaptureInput()
        {
            if (!Plugin.Operational || !Plugin.Cached.Enabled) { Reset(Reason.Disabled); return; }
            Player player = Player.m_localPlayer;
            if (!player || !Owns(player)) { Reset(Reason.Ownership); return; }
            CaptureButtons(player, GrapplingPoint.m_localGrappler);
            TryOffhandFire(player);
        }

        private static void CaptureButtons(Player player, GrapplingPoint hook)
        {
            // Only frame calls read input, because button-down edges are frame-based and would be
            // missed or doubled inside fixed steps.
            if (Time.inFixedTimeStep) return;
            if (Supported(hook, player)) Track(hook, player);
            _look = player.GetLookDir(); _steer = Vector3.zero;
            if (!player.TakeInput()) return;
            Vector2 joy = ZInput.GetJoyLeftStick();
            // Stick and keys add together, and the sum is clamped to length 1 below. Full forward
            // and right give (1, 1), which scales to about 0.707 on each axis.
            float right = joy.x + (ZInput.GetButton("Right") ? 1 : 0) - (ZInput.GetButton("Left") ? 1 : 0);
            float forward = joy.y + (ZInput.GetButton("Forward") ? 1 : 0) - (ZInput.GetButton("Backward") ? 1 : 0);
            Vector3 facing = new Vector3(_look.x, 0, _look.z);
            float facingLength = Length(facing);
            // When looking straight up or down, the flattened look has no length, so the body's
            // forward direction is used instead.
            if (facingLength <= Epsilon)
            {
                Vector3 direction = player.transform.forward;
                facing = new Vector3(direction.x, 0, direction.z);
                facingLength = Length(facing);
            }
            if (facingLength > Epsilon) facing /= facingLength;
            // (facing.z, 0, -facing.x) is the rightward horizontal. Facing (0, 0, 1) gives right
            // (1, 0, 0).
            if (!TryLimitVelocity(facing * forward + new Vector3(facing.z, 0, -facing.x) * right, 1f, out _steer))
                _steer = Vector3.zero;
            bool jumpPressed = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");
            bool late = LateJumpOpen();
            // Without the late window, input counts only while attached to this exact hook.
            // Otherwise a jump press is just logged, at most once per frame, in debug mode.
            if (!late && (_state != State.Attached || hook != _hook))
            {
                if (jumpPressed && _lastJumpTraceFrame != Time.frameCount)
                {
                    _lastJumpTraceFrame = Time.frameCount;
                    if (Plugin.Cached.Debug) Plugin.LogInfo("[GrappleMomentum] trace jump pressed with no hook to jump from (" +
                        _state + ", last attach " + (Time.fixedTime - _attachedAt).ToString("0.00") + " s ago)");
                }
                return;
            }
            if (!late && (ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"))) _releaseRequested = true;
            // The first press is kept with its time until BeforeSync uses it, so extra presses do
            // not move the recorded press time.
            if (!_jumpRequested && jumpPressed)
            { _jumpRequested = true; _jumpPressedAt = Time.fixedTime; }
        }

        /// <summary>
        /// Returns true on every path that leaves the hook alone, and false once it has tracked the
        /// hook, read input, updated the line and coloured the tip itself.
        /// </summary>
        internal static bool GrappleFrame(GrapplingPoint hook)
        {
            if (!Plugin.Operational || !Plugin.Cached.Enabled)
            {
                if (hook == _hook) Reset(Reason.Disabled);
                return true;
            }
            Player player = Player.m_localPlayer;
            if (!player || hook.m_character != player ||
                hook != GrapplingPoint.m_localGrappler || !Owns(player) ||
                !Supported(hook, player)) return true;
            if (hook.GetInstanceID() == _ignoredHookId) return true;
            Track(hook, player);
            CaptureButtons(player, hook);
            if (hook.m_attachPoint) hook.UpdateLinePosition();
            // Topped up every frame, so the player's grappling timer only runs down once these
            // frames stop.
            player.m_grappling = PlayerGrapplingTtl;
            // The tip shows JumpableColor until the jump window ends, then returns to the saved
            // colour once.
            if (!_colorRestored)
            {
                if (Time.fixedTime < _jumpUntil) hook.m_lineRenderer.startColor = JumpableColor;
                else { hook.m_lineRenderer.startColor = _savedTipColor; _colorRestored = true; }
            }
            return false;
        }

        /// <summary>
        /// Blocks the normal jump while this class handles jumping: in Inertia while the same hook
        /// still exists, while the late window is open, or while a supported hook that is not
        /// ignored is attached.
        /// </summary>
        internal static bool AllowVanillaJump(Character character)
        {
            if (!Plugin.Operational || !Plugin.Cached.Enabled || character != Player.m_localPlayer)
                return true;
            var player = character as Player;
            if (!Owns(player)) return true;
            GrapplingPoint hook = GrapplingPoint.m_localGrappler;
            if (_state == State.Inertia && hook && hook.GetInstanceID() == _hookId) return false;
            if (LateJumpOpen()) return false;
            return !Supported(hook, player) || hook.GetInstanceID() == _ignoredHookId;
        }

        /// <summary>
        /// Records which hook was the local grappler before a local projectile's impact, so
        /// AfterImpact can tell whether the impact created a new one.
        /// </summary>
        internal static ImpactScope BeforeImpact(Projectile projectile)
        {
            if (!Plugin.Operational || !Plugin.Cached.Enabled || projectile.m_owner != Player.m_localPlayer ||
                !Player.m_localPlayer) return default;
            GrapplingPoint hook = GrapplingPoint.m_localGrappler;
            return new ImpactScope { Local = true, PreviousId = hook ? hook.GetInstanceID() : 0 };
        }

        internal static void AfterImpact(Projectile projectile, GameObject target, Collider collider, ImpactScope impact)
        {
            if (!impact.Local || !Plugin.Operational || !Plugin.Cached.Enabled) return;
            Player local = Player.m_localPlayer;
            GrapplingPoint hook = GrapplingPoint.m_localGrappler;
            if (!local || !Owns(local) || projectile.m_owner != local || !Supported(hook, local) ||
                hook.GetInstanceID() == impact.PreviousId) return;
            // Track runs before the anchor fields are set, because its Idle transition clears
            // them. This is the only place anchors are recorded, so AnchorLost applies only to
            // hooks seen here.
            Track(hook, local);
            _anchor = target; _anchorCollider = collider;
            _hadAnchor = target; _hadCollider = collider;
        }

        /// <summary>
        /// Returns the first inventory item named as the hook, or null when there is no inventory
        /// or no such item.
        /// </summary>
        private static ItemDrop.ItemData CarriedHook(Player player)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null) return null;
            foreach (ItemDrop.ItemData item in inventory.m_inventory) if (IsHook(item)) return item;
            return null;
        }

        private static bool IsHook(ItemDrop.ItemData item)
            => item != null && item.m_shared.m_name == HookItemName;

        /// <summary>
        /// Returns true to leave loading alone for anything other than a hook that needs reloading
        /// for the owned local player. Otherwise it blocks the normal reload and loads once the
        /// cooldown has passed. After a shot at 10 s with cooldown 3, an attempt at 11 s loads at
        /// 13 s, and with no recent shot, an attempt at 20 s loads at 23 s.
        /// </summary>
        internal static bool HookLoading(Player player, ItemDrop.ItemData weapon)
        {
            if (!Plugin.Operational || !Plugin.Cached.Enabled || player != Player.m_localPlayer ||
                !IsHook(weapon) || !weapon.m_shared.m_attack.m_requiresReload || !Owns(player)) return true;
            if (ReferenceEquals(player.m_weaponLoaded, weapon)) { _reloadPending = false; return false; }
            player.CancelReloadAction();
            if (!_reloadPending)
            {
                _reloadPending = true;
                // Loading waits out the cooldown counted from the first attempt at the latest.
                _lastShotAt = Math.Max(_lastShotAt, Time.time);
            }
            if (Time.time >= _lastShotAt + Plugin.Cached.Cooldown) { player.SetWeaponLoaded(weapon); _reloadPending = false; }
            return false;
        }

        /// <summary>
        /// Fires the carried hook from the off-hand key without equipping it. It runs only on
        /// frames, with input focus, outside build mode, when safe and after the cooldown.
        /// </summary>
        private static void TryOffhandFire(Player player)
        {
            KeyCode key = Plugin.Cached.OffhandKey;
            if (Time.inFixedTimeStep || key == KeyCode.None ||
                !ZInput.GetKeyDown(key)) return;
            if (!player.TakeInput() || player.InPlaceMode() || Unsafe(player) ||
                Time.time < _lastShotAt + Plugin.Cached.Cooldown) return;
            ItemDrop.ItemData item = CarriedHook(player);
            if (item == null) return;
            Attack attack = item.m_shared.m_attack;
            if (attack.m_attackType != Attack.AttackType.Projectile || !attack.m_attackProjectile) return;
            // A clone of the item's attack is bound to the player with zero draw, so the item's
            // own attack data is left unchanged.
            Attack launch = attack.Clone();
            launch.m_character = player; launch.m_baseAI = null;
            launch.m_body = player.m_body; launch.m_zanim = player.m_zanim; launch.m_animEvent = player.m_animEvent;
            launch.m_visEquipment = player.m_visEquipment; launch.m_weapon = item;
            launch.m_attackDrawPercentage = 0;
            if (!attack.m_perBurstResourceUsage)
            {
                float stamina = launch.GetAttackStamina();
                // The shot needs 0.1 more stamina than it costs. Without it the stamina bar
                // flashes and nothing fires.
                if (stamina > 0 && !player.HaveStamina(stamina + 0.1f))
                { if (Hud.instance) Hud.instance.StaminaBarEmptyFlash(); return; }
                if (stamina > 0) player.UseStamina(stamina);
            }
            _lastShotAt = Time.time;
            launch.FireProjectileBurst();
            // If the hook is also the equipped weapon, its loaded state is cleared, so it must
            // reload through HookLoading's cooldown.
            if (player.GetCurrentWeapon() == item) player.ResetLoadedWeapon();
        }

        /// <summary>
        /// The dot is hidden unless the local player carries a hook and the crosshair exists. Its
        /// colour is worked out again on every call.
        /// </summary>
        internal static void UpdateDot(Hud hud, Player player)
        {
            ItemDrop.ItemData item = null;
            if (Plugin.Operational && Plugin.Cached.Enabled && player &&
                player == Player.m_localPlayer && hud.m_crosshair)
                item = CarriedHook(player);
            if (item == null) { if (_dot) _dot.gameObject.SetActive(false); return; }
            Image dot = EnsureDot(hud.m_crosshair);
            if (!dot.gameObject.activeSelf) dot.gameObject.SetActive(true);
            dot.color = HookInRange(player, item) ? DotInRange : DotOutOfRange;
        }

        internal static void DestroyDot()
        { if (_dot) UnityEngine.Object.Destroy(_dot.gameObject); _dot = null; }

        private static Image EnsureDot(Image crosshair)
        {
            // The dot is rebuilt only when the crosshair object changes. The sprite is built once
            // and reused.
            if (_dot && _dot.transform.parent == crosshair.transform) return _dot;
            DestroyDot();
            if (!_dotSprite)
            {
                var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                const float size = 16, radius = size / 2;
                for (int row = 0; row < size; row++)
                    for (int col = 0; col < size; col++)
                    {
                        float dx = col + 0.5f - radius, dy = row + 0.5f - radius;
                        // Alpha is the distance inside the circle edge, clamped to 0 to 1. Pixels
                        // are solid in the middle and fade over the last pixel, so a pixel centre
                        // 7.6 from the middle gets 0.4.
                        float alpha = Clamp01(radius - (float)Math.Sqrt(dx * dx + dy * dy));
                        texture.SetPixel(col, row, new Color(1, 1, 1, alpha));
                    }
                texture.Apply();
                _dotSprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            }
            var root = new GameObject("GrappleMomentumDot", typeof(RectTransform));
            var rect = (RectTransform)root.transform;
            rect.SetParent(crosshair.transform, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // A 4 by 4 dot at the crosshair centre. With raycastTarget off, UI raycasts pass
            // through it.
            rect.sizeDelta = new Vector2(4, 4);
            _dot = root.AddComponent<Image>();
            _dot.sprite = _dotSprite; _dot.raycastTarget = false;
            return _dot;
        }

        /// <summary>
        /// Holds up to 16 hits per step, and further hits in a step are not seen.
        /// </summary>
        private static readonly RaycastHit[] DotHits = new RaycastHit[16];
        private static readonly Color DotInRange = new Color(0.25f, 0.6f, 1, 1);
        private static readonly Color DotOutOfRange = new Color(0.55f, 0.55f, 0.55f, 0.9f);
        private static readonly Color JumpableColor = new Color(1, 0.75f, 0.2f, 1);

        /// <summary>
        /// Simulates the hook projectile in steps with gravity and quadratic drag, casting a ray
        /// along each step. The nearest hit that is not on the player decides the result: the hook
        /// must be able to attach to it, within its maximum length of the body. Flight beyond that
        /// length, a zero or non-finite step, or running out of TTL counts as out of range.
        /// </summary>
        private static bool HookInRange(Player player, ItemDrop.ItemData item)
        {
            Attack attack = item.m_shared.m_attack;
            GameObject prefab = attack.m_attackProjectile;
            var projectile = prefab ? prefab.GetComponent<Projectile>() : null;
            var hookPrefab = projectile && projectile.m_spawnOnHit ?
                projectile.m_spawnOnHit.GetComponent<GrapplingPoint>() : null;
            if (!hookPrefab || !player.m_body) return false;
            if (_dotMask == 0) _dotMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            Transform joint = attack.m_attackOriginJoint.Length > 0 && player.GetVisual()
                ? Utils.FindChild(player.GetVisual().transform, attack.m_attackOriginJoint) : null;
            Transform body = player.transform;
            if (!joint) joint = body;
            // The start point is the attack origin joint, or the body if there is none, offset by
            // the attack's height, range and side offset along the body's axes.
            Vector3 position = joint.position + body.up * attack.m_attackHeight +
                body.forward * attack.m_attackRange + body.right * attack.m_attackOffset;
            Vector3 direction = player.GetAimDir(position);
            if (attack.m_launchAngle != 0)
                direction = Quaternion.AngleAxis(attack.m_launchAngle,
                    Vector3.Cross(Vector3.up, direction)) * direction;
            Vector3 velocity = direction * attack.m_projectileVel, origin = player.m_body.position;
            float maximum = hookPrefab.m_maxLength;
            // The step is the fixed timestep, floored at 0.005 s so a tiny timestep cannot make
            // the loop run too long.
            float dt = Math.Max(0.005f, Time.fixedDeltaTime);
            for (float elapsed = 0; elapsed < projectile.m_ttl; elapsed += dt)
            {
                velocity += Vector3.down * (projectile.m_gravity * dt);
                float speed = Length(velocity);
                // Drag removes speed squared times drag times dt along the motion. At speed 50,
                // drag 0.001 and dt 0.02, that is 0.05.
                if (speed > Epsilon) velocity -= velocity / speed * (speed * speed * projectile.m_drag * dt);
                Vector3 step = velocity * dt;
                float length = Length(step);
                if (!Finite(step) || length <= Epsilon) return false;
                int count = Physics.RaycastNonAlloc(position, step / length, DotHits, length, _dotMask);
                RaycastHit? nearest = null;
                for (int i = 0; i < count; i++)
                {
                    Collider collider = DotHits[i].collider;
                    if (!collider || collider.GetComponentInParent<Character>() == player) continue;
                    if (!nearest.HasValue || DotHits[i].distance < nearest.Value.distance) nearest = DotHits[i];
                }
                if (nearest.HasValue)
                {
                    GameObject target = Projectile.FindHitObject(nearest.Value.collider);
                    return hookPrefab.CanAttach(target) && Length(nearest.Value.point - origin) <= maximum;
                }
                position += step;
                if (Length(position - origin) > maximum) return false;
            }
            return false;
        }

        /// <summary>
        /// The hook attack of the owned local player costs the configured Stamina instead of its
        /// own cost.
        /// </summary>
        internal static void AttackCost(Attack attack, ref float cost)
        {
            Plugin.Settings settings = Plugin.Cached; Player player = Player.m_localPlayer;
            if (!Plugin.Operational || !settings.Enabled || !player || attack.m_character != player || !Owns(player))
                return;
            if (attack.m_weapon?.m_shared.m_name == HookItemName) cost = settings.Stamina;
        }

        /// <summary>
        /// Fall damage becomes zero only inside this player's tick, in Inertia, during the grace
        /// period and while the player is safe and owned.
        /// </summary>
        internal static void FallDamage(SEMan effects, ref float damage)
        {
            if (_inTick && _tickPlayer && effects.m_character == _tickPlayer &&
                _tickSettings.FallGrace > 0 && _state == State.Inertia && Time.fixedTime < _fallUntil &&
                Owns(_tickPlayer) && !Unsafe(_tickPlayer)) damage = 0;
        }

        /// <summary>
        /// Carries the original air control from BeforeWalking to RestoreAirControl. The default
        /// value has Changed false, so there is nothing to restore.
        /// </summary>
        internal struct AirControlScope
        {
            internal bool Changed;
            internal float Original;
        }

        /// <summary>
        /// The default value has Local false, which makes AfterImpact do nothing.
        /// </summary>
        internal struct ImpactScope
        {
            internal bool Local;
            internal int PreviousId;
        }

        /// <summary>
        /// Why a state ended. ResetLocal acts at once on Death, Destroyed, Teleport, Scene,
        /// Ownership and Disabled, and may queue the rest. Reset destroys a hook owned locally only
        /// for the first five of those.
        /// </summary>
        internal enum Reason
        {
            Hook = 0,
            Release = 1,
            Arrival = 2,
            Ground = 3,
            Stopped = 4,
            Unsafe = 5,
            AnchorLost = 6,
            HookLost = 7,
            Ownership = 8,
            Disabled = 9,
            Scene = 10,
            Death = 11,
            Teleport = 12,
            Destroyed = 13,
            Ship = 14,
            Rescue = 15,
            Impact = 16,
            Fault = 17,
        }

        /// <summary>
        /// Idle tracks nothing. Attached has a live rope being pulled. Inertia is free flight after
        /// a detach that kept momentum, which can be entered only from Attached.
        /// </summary>
        private enum State
        {
            Idle = 0,
            Attached = 1,
            Inertia = 2,
        }
    }
}
