using GojoSatoruMod.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Powered flight for an airborne body, started by jump and paid for with cursed energy. The body's authority
    /// drives the motion; other peers estimate the flight state from replicated movement.
    /// </summary>
    internal sealed class GojoFlightController : MonoBehaviour
    {
        // Two jump presses inside this window cancel flight.
        internal const float CancelDoubleTapWindow = 0.34f;

        // Below this speed a body counts as hovering, for remote clients only.
        private const float RemoteHoverSpeed = 5f;
        // Flight speed relative to the body's move speed.
        private const float FlightSpeedScale = 2.6f;
        // Hovering this long counts as flying, for remote clients only.
        private const float RemoteHoverDuration = 0.6f;

        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest inputBank;
        private EntityStateMachine bodyStateMachine;
        private CursedEnergyController cursedEnergy;
        private bool previousJumpDown;
        private bool gravitySuspended;

        // Accumulated hover time for the remote estimate.
        private float remoteHoverAge;

        // Time of the last jump press during flight, for the double-tap cancel.
        private float lastFlightJumpPress = -10f;

        // Forward kept across frames that have no flat aim: at a steep
        // look-down the camera-derived aim can flatten out for a moment, which
        // must not snap the heading to the character's stale yaw.
        private Vector3 lastFlatAim = Vector3.forward;

        // Decided by the body's authority; other peers estimate it from replicated motion.
        internal bool IsFlightActive { get; private set; }

        private void SuspendGravity()
        {
            if (gravitySuspended || !motor)
            {
                return;
            }
            gravitySuspended = true;
            // Disables RoR2's CharacterMotor gravity integration for this body only.
            // Global gravity is untouched.
            motor.useGravity = false;
        }

        /// <summary>
        /// Acts only if this component suspended gravity, so it never re-enables gravity that
        /// something else turned off.
        /// </summary>
        private void RestoreGravity()
        {
            if (!gravitySuspended)
            {
                return;
            }
            gravitySuspended = false;
            // Exactly restore the default CharacterMotor gravity on any flight end.
            if (motor)
            {
                motor.useGravity = true;
            }
        }

        // Remote clients and the host for remote bodies have no flight input,
        // only replicated physics: a hover that stays airborne and calm for a
        // beat is the flight flag.
        private void UpdateRemoteEstimate()
        {
            // Any grounded tick resets the estimate. Vertical speed under 5 m/s must last 0.6 s
            // before remote peers see flight.
            if (motor.isGrounded)
            {
                remoteHoverAge = 0f;
                IsFlightActive = false;
                return;
            }

            if (Mathf.Abs(motor.velocity.y) < RemoteHoverSpeed)
            {
                remoteHoverAge += Time.fixedDeltaTime;
            }
            else
            {
                remoteHoverAge = 0f;
            }
            IsFlightActive = remoteHoverAge >= RemoteHoverDuration;
        }

        /// <summary>
        /// Also clears the tap time, so the next flight starts without a pending first tap.
        /// </summary>
        private void StopFlight()
        {
            IsFlightActive = false;
            lastFlightJumpPress = -10f;
            RestoreGravity();
        }

        // Restore gravity whenever the component is disabled or destroyed.
        private void OnDisable()
        {
            RestoreGravity();
        }

        // Yaw-only basis from the aim direction.
        private Vector3 ResolveFlightDirection(Vector3 moveInput)
        {
            Vector3 aim = inputBank.aimDirection;
            if (aim.sqrMagnitude < 0.0001f)
            {
                aim = lastFlatAim;
            }
            aim.Normalize();

            Vector3 forward = new Vector3(aim.x, 0f, aim.z);
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = lastFlatAim;
            }
            else
            {
                forward.Normalize();
                lastFlatAim = forward;
            }
            // Right-hand perpendicular on the ground. For example, forward (0, 0, 1) gives right
            // (1, 0, 0).
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);

            // World-space result, not normalized: the forward part keeps the
            // aim's vertical component.
            return aim * Vector3.Dot(moveInput, forward) + right * Vector3.Dot(moveInput, right);
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            inputBank = GetComponent<InputBankTest>();
            cursedEnergy = GetComponent<CursedEnergyController>();
            bodyStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private void FixedUpdate()
        {
            // The jump edge is tracked before any early return. Otherwise a jump held through a
            // stop would later count as a fresh press.
            bool jumpDown = inputBank && inputBank.jump.down;
            bool jumpPressed = jumpDown && !previousJumpDown;
            previousJumpDown = jumpDown;

            if (!body || !motor || !inputBank || !body.healthComponent || !body.healthComponent.alive)
            {
                StopFlight();
                return;
            }

            if (!Util.HasEffectiveAuthority(base.gameObject))
            {
                // Remote client: only ever displays its own replicated estimate.
                UpdateRemoteEstimate();
                return;
            }

            // Cannot fly through a running reverse state: it owns the body.
            if (bodyStateMachine && bodyStateMachine.state is JujutsuReverseState)
            {
                return;
            }

            if (motor.isGrounded)
            {
                StopFlight();
                return;
            }

            if (!IsFlightActive)
            {
                if (!jumpPressed)
                {
                    return;
                }
                // Starting needs 2 energy available. The actual cost is drained per tick further
                // down, on this same tick.
                if (!cursedEnergy || !cursedEnergy.CanSpend(2f))
                {
                    return;
                }
                IsFlightActive = true;
                // The press that starts flight must not count as the first tap of a cancel.
                lastFlightJumpPress = -10f;
                SuspendGravity();
            }
            else if (jumpPressed)
            {
                float now = Time.fixedTime;
                // The first press only records the time. A second press within 0.34 s cancels
                // flight.
                if (now - lastFlightJumpPress <= CancelDoubleTapWindow)
                {
                    StopFlight();
                    // Deliberate stop: drop any existing ascent so the body
                    // starts falling right away.
                    // Never pushes up, and does not touch movement input.
                    Vector3 cancelled = motor.velocity;
                    cancelled.y = Mathf.Min(cancelled.y, 0f);
                    motor.velocity = cancelled;
                    return;
                }
                lastFlightJumpPress = now;
            }

            // Cost is per second scaled by the tick length. Any failed drain ends flight at once.
            if (!cursedEnergy || !cursedEnergy.DrainPriced(CursedEnergyCosts.FlightPerSecond * Time.fixedDeltaTime))
            {
                StopFlight();
                // Out of energy: drop any upward velocity, mirroring the cancel branch above.
                Vector3 stopped = motor.velocity;
                stopped.y = Mathf.Min(stopped.y, 0f);
                motor.velocity = stopped;
                return;
            }

            // With a move speed of 7 or less, the target is 7 × 2.6 = 18.2 m/s along the resolved
            // direction.
            float flightSpeed = Mathf.Max(7f, body.moveSpeed);
            Vector3 flightMoveInput = inputBank.moveVector;
            flightMoveInput.y = 0f;
            // Stick strength is capped at 1, and longer input vectors are normalized, so diagonals
            // are no faster.
            float inputStrength = Mathf.Clamp01(flightMoveInput.magnitude);
            if (flightMoveInput.sqrMagnitude > 1f)
            {
                flightMoveInput.Normalize();
            }
            bool verticalOverride = inputStrength > 0.05f;
            // Jump held with no movement input: the target is zero and horizontal braking runs at
            // 2.6× acceleration.
            bool hoverWithoutMovementInput = jumpDown && !verticalOverride;
            bool powerUpOverride = jumpDown && verticalOverride;

            Vector3 targetVelocity = hoverWithoutMovementInput
                ? Vector3.zero
                : (ResolveFlightDirection(flightMoveInput) * flightSpeed * FlightSpeedScale);
            Vector3 targetGround = new Vector3(targetVelocity.x, 0f, targetVelocity.z);
            Vector3 currentVelocity = motor.velocity;
            Vector3 currentGround = new Vector3(currentVelocity.x, 0f, currentVelocity.z);
            // Acceleration has a floor of 44. For example, a body acceleration of 80 gives 88.
            float acceleration = Mathf.Max(44f, body.acceleration * 1.1f);
            currentGround = Vector3.MoveTowards(
                currentGround,
                targetGround,
                acceleration * (hoverWithoutMovementInput ? FlightSpeedScale : 1f) * Time.fixedDeltaTime);

            if (powerUpOverride)
            {
                // Jump held with movement input climbs toward at least 1.7 × flightSpeed, for
                // example 11.9 m/s at a speed of 7, at 0.8× acceleration.
                currentVelocity.y = Mathf.MoveTowards(
                    currentVelocity.y,
                    Mathf.Max(targetVelocity.y, flightSpeed * 1.7f),
                    acceleration * 0.8f * Time.fixedDeltaTime);
            }
            else if (verticalOverride)
            {
                currentVelocity.y = Mathf.MoveTowards(
                    currentVelocity.y,
                    targetVelocity.y,
                    acceleration * 0.8f * Time.fixedDeltaTime);
            }
            else
            {
                // No movement input: hold altitude.
                currentVelocity.y = 0f;
            }
            currentVelocity.x = currentGround.x;
            currentVelocity.z = currentGround.z;
            motor.velocity = currentVelocity;
        }

    }
}
