using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.States
{
    static class GojoStateUtils
    {
        // The orb's overcharge — what the held button buys beyond instant.
        // Time only, never damage.
        internal const float OrbOverchargeDelay     = 1f;
        /// <summary>
        /// At 20 per second the 50 cap is reached 2.5 s after the 1 s delay, 3.5 s into the state
        /// at rate scale 1.
        /// </summary>
        internal const float OrbMaximumOverchargeEnergy = 50f;
        internal const float OrbOverchargeEnergyPerSecond = 20f;
        internal const float OrbChantHoldDelay      = 0.3f;

        // How far the hold may carry the orb.
        internal const float OrbNearestDistance = 2f;
        internal const float OrbFurthestDistance = 120f;

        // Speaks the orb callout unless a chant has reached a step, a chant
        // is still running on the held button, or the button has been held
        // for less than the hold delay. Returns whether it spoke.
        internal static bool TrySpeakOrbCallout(
            CharacterBody body, bool red, bool buttonHeld, float age, GojoChant chant)
        {
            if (!body)
            {
                return false;
            }

            bool chantRunning = chant != null;

            // A chant that has reached a step silences the callout whether or not the button is
            // held.
            if (chantRunning && chant.Reached > 0)
            {
                return false;
            }

            if (chantRunning && buttonHeld)
            {
                return false;
            }

            // Released before the delay still speaks; only a hold shorter than 0.3 s stays silent.
            if (buttonHeld && age < OrbChantHoldDelay)
            {
                return false;
            }

            SpeakOrbCallout(body, red);
            return true;
        }
        internal static void SpeakOrbCallout(
            CharacterBody body, bool red)
        {
            if (!body)
            {
                return;
            }

            PlayOrbCallout(body.corePosition, red);
            body.GetComponent<GojoOrbSync>()
                ?.Announce(red);
        }
        internal static void PlayOrbCallout(
            Vector3 position, bool red)
        {
            GojoAssets.PlayAttackSound(
                red ? GojoAssets.RedSound : GojoAssets.BlueSound,
                position, 0.9f, 8f, "Gojo", true, false, null);
        }


        // Authority-only because CharacterBody.isSprinting is a synced field.
        internal static void NoSprintDuring(CharacterBody body, bool isAuthority)
        {
            if (!isAuthority || !body)
            {
                return;
            }
            body.isSprinting = false;
        }

        internal static void SlowMovementDuringAttack(CharacterMotor motor, bool isAuthority, float retainedFraction)
        {
            if (!isAuthority || !motor)
            {
                return;
            }
            // 0.3 keeps 30% of the current move direction; values outside 0 to 1 are clamped.
            motor.moveDirection = motor.moveDirection * Mathf.Clamp01(retainedFraction);
        }

        // One-shot full-strength shove along the flattened aim.
        internal static void StepIntoBlow(CharacterMotor motor, bool isAuthority, Vector3 aimDirection, float distance)
        {
            if (!isAuthority || !motor)
            {
                return;
            }
            // Aiming straight up or down flattens to zero and is caught below.
            Vector3 flat = Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
            if (flat.sqrMagnitude < 0.01f)
            {
                return;
            }
            // The whole distance in one call, not spread over time.
            motor.rootMotion += flat * distance;
        }

        // The carry's weight over the blow: rises to the peak phase, then
        // falls back to zero, eased and doubled.
        internal static float CarryWeight(float phase, float peakPhase)
        {
            // Example with peak 0.5: phase 0.25 gives raw 0.5 and weight 2 * 0.707² = 1, and phase
            // 0.5 gives 2. Since sin² over a linear rise averages one half, the doubled weight
            // averages 1 over the blow for any peak.
            float clamped = Mathf.Clamp01(phase);
            float peak = Mathf.Clamp(peakPhase, 0.2f, 0.8f);
            float raw = clamped <= peak
                ? clamped / peak
                : (1f - clamped) / (1f - peak);
            float eased = Mathf.Sin(raw * Mathf.PI * 0.5f);
            return 2f * eased * eased;
        }

        // A CARRY into the blow, not a one-frame lunge. The caller feeds
        // root speed (m/s). followAim carries along the exact aim ray.
        internal static void CarryIntoBlow(CharacterMotor motor, bool isAuthority,
            Vector3 aimDirection, float speed, bool followAim = false)
        {
            if (!isAuthority || !motor)
            {
                return;
            }
            Vector3 flat = AimLine(aimDirection, followAim);
            if (flat.sqrMagnitude < 0.01f)
            {
                return;
            }
            // One step's worth of speed, so this is meant to run once per fixed update.
            motor.rootMotion += flat * (speed * Time.fixedDeltaTime);
        }

        internal static Vector3 AimLine(Vector3 aimDirection, bool followAim)
        {
            if (followAim)
            {
                // Keeps the vertical part of the aim; a zero aim gives zero and is caught by the
                // caller.
                return aimDirection.normalized;
            }
            return Vector3.ProjectOnPlane(aimDirection, Vector3.up).normalized;
        }

        // Speed weighted by the carry envelope at age / duration.
        internal static void CarryIntoBlow(CharacterMotor motor, bool isAuthority,
            Vector3 aimDirection, float speed,
            float age, float duration, float peakPhase, bool followAim = false)
        {
            // Guards the division by duration.
            if (duration <= 0f)
            {
                return;
            }
            CarryIntoBlow(motor, isAuthority, aimDirection,
                speed * CarryWeight(age / duration, peakPhase), followAim);
        }

        // Distance, not speed: the distance is spread over the duration and
        // then shaped by the carry envelope.
        internal static void GlideIntoBlow(CharacterMotor motor, bool isAuthority,
            Vector3 aimDirection, float distance,
            float age, float duration, float peakPhase,
            bool followAim = false)
        {
            if (duration <= 0f)
            {
                return;
            }
            // The doubled envelope averages 1, so the full blow covers about `distance`. 6 m over
            // 0.5 s runs at 12 m/s on average and 24 m/s at the peak.
            CarryIntoBlow(motor, isAuthority, aimDirection, distance / duration,
                age, duration, peakPhase, followAim);
        }


        internal static float InvestOrbOvercharge(
            CharacterBody owner, float stateAge, float investedEnergy, float rateScale = 1f)
        {
            investedEnergy = Mathf.Clamp(investedEnergy, 0f, OrbMaximumOverchargeEnergy);
            // Nothing is added during the first second or once the cap is reached.
            if (!owner || stateAge <= OrbOverchargeDelay || investedEnergy >= OrbMaximumOverchargeEnergy)
            {
                return investedEnergy;
            }
            // The rate never drops below 0.01 of normal, so holding always adds something; a 0.02
            // s step adds 0.4 at full rate.
            return Mathf.Min(
                investedEnergy + OrbOverchargeEnergyPerSecond
                    * Mathf.Max(0.01f, rateScale) * Time.fixedDeltaTime,
                OrbMaximumOverchargeEnergy);
        }

        // Invested energy as a fraction of the maximum, 0 to 1.
        internal static float GetOrbOverchargeFraction(float investedEnergy)
        {
            // 25 invested gives 0.5.
            return Mathf.Clamp01(investedEnergy / OrbMaximumOverchargeEnergy);
        }

        internal static Vector3 CalculateControlledOrbPosition(
            Vector3 ownerPosition,
            Ray aimRay,
            ref float controlDistance,
            float scrollInput,
            float distancePerScrollStep)
        {
            // Each scroll step moves at least 1 m; distance 10, scroll 2 and step 0.5 give 12.
            controlDistance = Mathf.Clamp(
                controlDistance + scrollInput * Mathf.Max(1f, distancePerScrollStep),
                OrbNearestDistance,
                OrbFurthestDistance);

            Vector3 direction = aimRay.direction.normalized;
            Vector3 target = ownerPosition + direction * controlDistance;

            // Cast from the owner, not the aim origin, against world geometry only.
            if (Physics.Linecast(
                    ownerPosition,
                    target,
                    out RaycastHit blocker,
                    LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
            {
                // Pulled 0.15 off the surface along its normal so the orb sits in front of the
                // wall.
                target = blocker.point + blocker.normal * 0.15f;
            }

            return target;
        }

        // What the ray actually hits in world geometry, else the spot its
        // full length reaches.
        internal static Vector3 FindAimPoint(Ray aimRay, float maxDistance)
        {
            if (Physics.Raycast(
                    aimRay,
                    out RaycastHit hit,
                    maxDistance,
                    LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            return aimRay.origin + aimRay.direction * maxDistance;
        }


        internal static bool HasAnimatorLayer(Animator animator, string layerName)
        {
            // GetLayerIndex returns -1 for a missing layer; the controller is checked first.
            return animator
                   && animator.runtimeAnimatorController
                   && animator.GetLayerIndex(layerName) >= 0;
        }
    }
}
