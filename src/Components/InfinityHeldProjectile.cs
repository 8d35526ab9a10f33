using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Stops a deposited RoR2 projectile from firing on its own schedule.
    //
    // What fires on schedule is behaviour, so this disables the deposited projectile's own
    // scripts except its identity, networking, team and damage, silences its colliders, and
    // holds it for a short time before destroying it on the server.
    internal sealed class InfinityHeldProjectile : MonoBehaviour
    {
        ProjectileController projectile;
        float age;
        Collider[] colliders;

        internal static int HeldCount { get; private set; }

        void Awake()
        {
            // The count runs from Awake to OnDestroy, so a component that is never begun still
            // counts.
            HeldCount++;
        }

        internal void Begin(ProjectileController held)
        {
            projectile = held;

            // Only behaviours on this object are disabled; those on children keep running.
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                if (!behaviour || behaviour == this) continue;
                if (Describes(behaviour)) continue;
                behaviour.enabled = false;
            }

            colliders = GetComponentsInChildren<Collider>(true);
            Silence();

            Rigidbody body = GetComponent<Rigidbody>();
            if (body)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                // Velocities are zeroed and the body made kinematic so physics stops carrying it
                // along.
                body.isKinematic = true;
            }
        }

        // Colliders are disabled again every tick, in case anything re-enables them while the
        // projectile is held.
        void Silence()
        {
            if (colliders == null) return;

            for (int index = 0; index < colliders.Length; index++)
            {
                if (colliders[index] && colliders[index].enabled) colliders[index].enabled = false;
            }
        }

        // The components that stay enabled: the projectile's controller, its network
        // plumbing, ghost, team and damage.
        static bool Describes(MonoBehaviour behaviour)
        {
            return behaviour is ProjectileController
                || behaviour is ProjectileNetworkTransform
                || behaviour is ProjectileGhostController
                || behaviour is RoR2.TeamFilter
                || behaviour is ProjectileDamage
                || behaviour is NetworkIdentity;
        }

        void FixedUpdate()
        {
            // On clients nothing more runs: colliders are not re-silenced, and the timer and the
            // destruction are server-only.
            if (!NetworkServer.active) return;
            Silence();

            // The hold is measured in fixed-step time.
            age += Time.fixedDeltaTime;
            if (age < InfinityProjectileHold.HoldSeconds) return;

            // A projectile that grants on kill when destroyed loses its owner first, so its
            // destruction credits nobody.
            if (projectile && GetComponent<ProjectileGrantOnKillOnDestroy>())
            {
                // The owner is cleared before Destroy so it is already gone when the destruction
                // is handled.
                projectile.Networkowner = null;
            }

            Destroy(gameObject);
        }

        void OnDestroy()
        {
            HeldCount--;
        }
    }
}
