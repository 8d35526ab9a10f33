using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Server side: hostile projectiles in flight that reach HoldRadius around Gojo
    // (now or within one fixed step) are handed to InfinityHeldProjectile, with a
    // light and a burst of motes where they stop.
    internal sealed class InfinityProjectileHold : MonoBehaviour
    {
        internal const float HoldRadius = 4.5f;
        internal const float HoldSeconds = 1.6f;
        private const float MinSpeed = 2f;

        // Cheap pre-filter before the exact per-step distance test.
        private const float CoarseRadius = 14.5f;
        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            Plugin.Log.LogInfo("infinity: hold armed radius="
                + HoldRadius.ToString("0.#") + "m hold=" + HoldSeconds.ToString("0.#") + "s");
        }

        private void FixedUpdate()
        {
            // Server only; clients get the held state through InfinityHeldProjectile.
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;

            Vector3 centre = body.corePosition;
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;

            List<ProjectileController> all = InstanceTracker.GetInstancesList<ProjectileController>();
            for (int i = 0; i < all.Count; i++)
            {
                ProjectileController projectile = all[i];
                if (!projectile) continue;

                Transform flight = projectile.transform;
                // Checks the current position only. A projectile starting beyond this radius that
                // closes more than 10 m (CoarseRadius − HoldRadius) in one fixed step is not
                // tested.
                if ((flight.position - centre).sqrMagnitude > CoarseRadius * CoarseRadius) continue;
                if (projectile.teamFilter && projectile.teamFilter.teamIndex == team) continue;
                // Already-held projectiles are skipped, so Hold runs once per projectile.
                if (projectile.owner == gameObject || projectile.GetComponent<InfinityHeldProjectile>()) continue;
                if (projectile.cannotBeDeleted) { ReportOnce("undeletable:" + projectile.name, "infinity: pass name=" + projectile.name + " reason=cannotBeDeleted"); continue; }

                Vector3 velocity = VelocityOf(projectile, flight);
                float speed = velocity.magnitude;
                // Slow or stationary projectiles, including those with no readable velocity, are
                // left alone.
                if (speed < MinSpeed) continue;

                // Within the ring THIS tick: where it is now, or would be within one
                // fixed step along its current velocity (a streak that spawns just
                // outside and crosses never appears inside at read time).
                float distance = DistanceToStep(centre, flight.position, velocity * Time.fixedDeltaTime);
                if (distance > HoldRadius)
                    continue;

                Hold(projectile, distance, speed, velocity);
            }
        }

        // Where a projectile's velocity lives: rigidbody, kinematic controller
        // (vanilla seekers), or nowhere (sticky bombs; nothing flies, nothing to do).
        private static Vector3 VelocityOf(ProjectileController projectile, Transform flight)
        {
            Rigidbody rigidbody = projectile.GetComponent<Rigidbody>();
            if (rigidbody && !rigidbody.isKinematic) return rigidbody.velocity;

            ProjectileCharacterController controller = projectile.GetComponent<ProjectileCharacterController>();
            // The controller's velocity is a scalar along the transform's forward axis.
            return controller && controller.enabled ? flight.forward * controller.velocity : Vector3.zero;
        }

        // HOST: hand the projectile to InfinityHeldProjectile and mark the spot.
        private void Hold(ProjectileController projectile, float distance, float speed, Vector3 velocity)
        {
            projectile.gameObject.AddComponent<InfinityHeldProjectile>().Begin(projectile);

            Vector3 at = projectile.transform.position;
            JujutsuFxLights.Borrow(at, GojoAssets.Infinity, 5f, 6f, 0.1f);
            // Motes burst back against the direction of travel; zero speed falls back to straight
            // up.
            JujutsuMotes.Burst(at, speed > 0f ? -velocity / speed : Vector3.up,
                GojoAssets.Infinity, 0.5f, JujutsuMoteKind.Spark, 6);

            Plugin.Log.LogInfo("infinity: stopped name=" + projectile.name
                + " dist=" + distance.ToString("0.0")
                + "m speed=" + speed.ToString("0") + "m/s held=" + InfinityHeldProjectile.HeldCount);

            if (!projectile.GetComponent<ProjectileNetworkTransform>())
                ReportOnce("untransmitted:" + projectile.name, "infinity: no network transform name=" + projectile.name + " clients=localSim damage=unaffected");
        }

        // Both ends of the chord's parameter clamped to the step: the endpoint-only
        // distance missed approaches that passed the centre inside one fixed step.
        private static float DistanceToStep(Vector3 centre, Vector3 from, Vector3 step)
        {
            float length2 = step.sqrMagnitude;
            // A zero-length step reduces to the point distance and avoids dividing by zero.
            if (length2 <= Mathf.Epsilon) return Vector3.Distance(centre, from);

            // Centre (0,0,0), from (−3,1,0), step (6,0,0): t = 18/36 = 0.5, closest point (0,1,0),
            // distance 1, while both endpoints are about 3.16 away.
            float t = Mathf.Clamp01(Vector3.Dot(centre - from, step) / length2);
            return Vector3.Distance(centre, from + step * t);
        }

        // One definition of "in flight" and one of "how close" for every caller.
        internal static bool InFlight(ProjectileController projectile, Vector3 centre,
                                      out Vector3 velocity, out float closest)
        {
            Transform flight = projectile.transform;
            velocity = VelocityOf(projectile, flight);
            closest = DistanceToStep(centre, flight.position, velocity * Time.fixedDeltaTime);
            // closest is filled regardless of speed; callers must honour the return value.
            return velocity.magnitude >= MinSpeed;
        }

        // Logs each key only once.
        private static void ReportOnce(string key, string message)
        {
            // The static key set lasts for the process, so each distinct key is logged at most
            // once ever.
            if (!reportedOnce.Add(key)) return;
            Plugin.Log.LogInfo(message);
        }

        private static readonly HashSet<string> reportedOnce = new HashSet<string>();
    }
}
