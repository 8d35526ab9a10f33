/*
 * Freezes a character's animator briefly, for example on a hit, and can also zero its motor
 * velocity, then restores both afterwards. Hold finds the body's animator and hands the request to
 * a Held component kept on the body, so repeated requests extend one hold instead of stacking.
 * Code that changes animator speed during a hold should read TrueSpeed and write through HandBack,
 * so the value restored on release is the one it wants. Any exception in Hold turns hit stop off
 * from then on.
 */
using System;
using RoR2;

using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class JujutsuFxHitStop
    {
        /// <summary>
        /// Each request is cut to this length before it reaches Held.
        /// </summary>
        internal const float MaximumHold = 0.09f;
        /// <summary>
        /// However many requests arrive, a hold never lasts past this many seconds after it
        /// started.
        /// </summary>
        private const float AbsoluteCeiling = 0.18f;
        private static bool failureLogged;

        internal static void Hold(CharacterBody body, float duration, bool freezeMotion = false)
        {
            if (failureLogged || !body || duration <= 0.0f)
            {
                return;
            }
            try
            {
                Animator animator = FindAnimator(body);
                if (!animator)
                {
                    return;
                }
                // Motion is frozen only when asked for and when this instance has authority over
                // the body; otherwise only animation stops.
                CharacterMotor motor = freezeMotion && Util.HasEffectiveAuthority(body.gameObject)
                    ? body.characterMotor : null;

                // One Held is kept per body and reused by later hits.
                Held held = body.gameObject.GetComponent<Held>();
                if (!held)
                {
                    held = body.gameObject.AddComponent<Held>();
                }
                held.Request(animator, motor, Mathf.Min(duration, MaximumHold));
            }
            catch (Exception ex)
            {
                failureLogged = true;
                Plugin.Log?.LogWarning($"hit stop: failed state=off gameplay=ok ex={ex}");
            }
        }

        // What the animator would run at once the hold ends. Identity is checked, not trusted:
        // a stamp under a different animator is not a hold's.
        internal static float TrueSpeed(CharacterBody body, Animator animator)
        {
            // During a hold animator.speed reads 0, so the stored speed is returned instead.
            Held held = HoldOn(body, animator);
            if (held)
            {
                return held.Original;
            }
            return animator ? animator.speed : 1.0f;
        }

        // Overwrite what is held to `speed`, found at `animator` or not at all.
        internal static bool HandBack(CharacterBody body, Animator animator, float speed)
        {
            Held held = HoldOn(body, animator);
            if (!held)
            {
                return false;
            }
            // Keep replaces the stored speed, so Release restores the new value rather than the
            // one captured at the freeze.
            held.Keep(speed);
            return true;
        }

        private static Held HoldOn(CharacterBody body, Animator animator)
        {
            if (!body || !animator)
            {
                return null;
            }
            Held held = body.gameObject.GetComponent<Held>();
            return held && held.Holds(animator) ? held : null;
        }

        private static Animator FindAnimator(CharacterBody body)
        {
            ModelLocator locator = body.modelLocator;
            Transform model = locator ? locator.modelTransform : null;
            Animator animator = model ? model.GetComponentInChildren<Animator>(true) : null;
            // Falls back to any animator under the body, including inactive ones, when the model
            // has none.
            return animator ? animator : body.GetComponentInChildren<Animator>(true);
        }

        // Lives on the body. The deadline keeps a skill that ends mid-freeze
        // from leaving the animator at speed 0 forever.
        private sealed class Held : MonoBehaviour
        {
            private Animator animator;
            private CharacterMotor motor;
            private float storedSpeed;
            private Vector3 storedVelocity;
            private bool holdingSpeed;
            private bool holdingMotion;
            private float startedAt;
            private float deadline;

            internal float Original => storedSpeed;
            internal bool Holds(Animator target)
            {
                return holdingSpeed && target && animator == target;
            }
            internal void Keep(float speed)
            {
                if (holdingSpeed)
                {
                    storedSpeed = speed;
                }
            }

            internal void Request(Animator target, CharacterMotor motion, float seconds)
            {
                if (!target)
                {
                    return;
                }

                // Releasing first gives the old animator back its own speed before the new one is
                // captured.
                if (holdingSpeed && target != animator)
                {
                    // Ownership changed: never keep a speed captured under a different animator.
                    Release();
                }

                // Unscaled time keeps the hold length the same whatever the game's time scale.
                float now = Time.unscaledTime;
                if (!holdingSpeed)
                {
                    animator = target;
                    // The speed is captured before it is set to 0, so Release can restore it.
                    storedSpeed = animator.speed;
                    holdingSpeed = true;
                    startedAt = now;
                    deadline = now + seconds;
                    enabled = true;
                    animator.speed = 0.0f;
                }
                else
                {
                    // Example: started at 0 with deadline 0.09; a 0.09 s request at 0.05 moves the
                    // deadline to 0.14. The same request at 0.12 would ask for 0.21 and is capped
                    // at 0.18.
                    deadline = Mathf.Min(startedAt + AbsoluteCeiling,
                        Mathf.Max(deadline, now + seconds));
                }

                // Velocity is captured only once per hold, and later requests without motion leave
                // the motion hold in place.
                if (motion && !holdingMotion)
                {
                    motor = motion;
                    storedVelocity = motor.velocity;
                    holdingMotion = true;
                    motor.velocity = Vector3.zero;
                }
            }

            private void Update()
            {
                if (!holdingSpeed)
                {
                    enabled = false;
                    return;
                }
                // The hold also ends if the animator has been destroyed.
                if (!animator || Time.unscaledTime >= deadline)
                {
                    Release();
                    return;
                }

                // A hold that has been asked for keeps the speed held.
                animator.speed = 0.0f;
            }

            private void FixedUpdate()
            {
                if (holdingMotion && motor)
                {
                    // Still through the window.
                    motor.velocity = Vector3.zero;
                }
            }
            /// <summary>
            /// Restores whatever is held and clears the flags, so a repeat call only disables the
            /// component again.
            /// </summary>
            private void Release()
            {
                if (holdingSpeed)
                {
                    holdingSpeed = false;
                    if (animator)
                    {
                        animator.speed = storedSpeed;
                    }
                    animator = null;
                }
                if (holdingMotion)
                {
                    holdingMotion = false;
                    if (motor)
                    {
                        motor.velocity = storedVelocity;
                    }
                    motor = null;
                }
                enabled = false;
            }

            /// <summary>
            /// Disabling or destroying the component or body releases the hold, so the animator is
            /// not left at speed 0. Release itself disabling the component brings it back here with
            /// nothing left to undo.
            /// </summary>
            private void OnDisable()
            {
                Release();
            }

            private void OnDestroy()
            {
                Release();
            }
        }
    }
}
