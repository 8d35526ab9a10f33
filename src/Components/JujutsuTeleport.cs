using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Where a body lands when a teleport ability puts it somewhere the player
    /// aimed. The aimed point is where the crosshair was, and nothing says the
    /// ground there is open — a low overhang over a perfectly good floor is
    /// enough — so the body is walked to the nearest open point before it is
    /// moved.
    /// </summary>
    internal static class JujutsuTeleport
    {
        internal enum Footing
        {
            NotNeeded = 0,
            Preferred = 1,
            Required = 2,
        }

        /// <summary>How far above a standable point's foot the body comes to rest.</summary>
        internal const float ArrivalSkim = 0.1f;
        /// <summary>
        /// Pull-back never goes further than 4 units toward the fallback, in 0.75 steps.
        /// </summary>
        private const float MostPullBack = 4.0f;
        private const float PullBackStep = 0.75f;
        /// <summary>
        /// Also the highest lift tried and the deepest Settle drop.
        /// </summary>
        private const float SettleDrop = 2.5f;

        // A foot counts as having ground under it when the map lies within
        // this distance below it.
        private const float FootingDepth = 120;

        // Falls back to a 0.5 radius and 1.8 height where the body has no
        // capsule of its own.
        private static void Capsule(CharacterBody body, out float radius, out float height)
        {
            radius = 0.5f;
            height = 1.8f;

            CapsuleCollider collider = body && body.characterMotor && body.characterMotor.Motor
                ? body.characterMotor.Motor.Capsule : null;

            if ( collider )
            {
                // Radius is at least ArrivalSkim, and height is at least the diameter, so the
                // capsule never collapses.
                radius = Mathf.Max( collider.radius, ArrivalSkim );
                height = Mathf.Max( collider.height, radius * 2.0f );
                return;
            }

            if ( body && body.radius > ArrivalSkim )
            {
                radius = body.radius;
                height = Mathf.Max( 1.8f, radius * 2.0f );
            }
        }

        /// <summary>The body's foot, from its own collider where it has one,
        /// else its footPosition.</summary>
        internal static Vector3 FootOf(CharacterBody body)
        {
            if ( !body )
            {
                return Vector3.zero;
            }

            CapsuleCollider collider = body.characterMotor && body.characterMotor.Motor
                ? body.characterMotor.Motor.Capsule : null;

            if ( !collider )
            {
                return body.footPosition;
            }

            // Transform plus center.y minus half the height. With center 0.9 and height 1.8, the
            // foot is at the transform itself.
            return body.transform.position + Vector3.up * ( collider.center.y - collider.height * 0.5f );
        }

        /// <summary>Where the body's transform has to rest for its foot to be
        /// at foot, raised by skim.</summary>
        internal static Vector3 MotorPoint(CharacterBody body, Vector3 foot, float skim = ArrivalSkim)
        {
            // Keeps the transform's offset from the foot. Without a body, the transform sits on
            // the foot.
            Vector3 offset = body ? body.transform.position - FootOf( body ) : Vector3.zero;
            return foot + offset + Vector3.up * skim;
        }

        /// <summary>A point the body may rest on: near desired, with the clear
        /// space the body needs and ground under it to stand on.</summary>
        internal static Vector3 SafePoint(Vector3 anchor, Vector3 desired, CharacterBody body)
        {
            Capsule( body, out float radius, out float height );

            if ( Standable( desired, radius, height, true ) )
            {
                return desired;
            }

            // Ground is always required here, and pulling back toward the anchor is tried before
            // lifting.
            Vector3 point = Free( desired, radius, height, anchor, true, false );
            JujutsuDiagnostics.Teleport( "step", desired, point, point == anchor ? "stayed:none-free" : "moved:refused" );
            return point;
        }

        /// <summary>
        /// A point the body may stand where the player aimed rather than stay
        /// where it is: there is room for it, and, as footing asks, something
        /// solid under it. Where footing is only preferred and no grounded
        /// point is found, an open point without ground is taken.
        /// </summary>
        internal static Vector3 UnblockedPoint(Vector3 desired, CharacterBody body, Vector3 fallback, JujutsuTeleport.Footing footing = JujutsuTeleport.Footing.Required, string ability = "swap")
        {
            Capsule( body, out float radius, out float height );

            bool needsFooting = footing != Footing.NotNeeded;

            if ( Standable( desired, radius, height, needsFooting ) )
            {
                return desired;
            }

            Vector3 point = Free( desired, radius, height, fallback, needsFooting, true );
            string outcome = point == fallback ? "stayed:none-free" : "moved:refused";

            // A second pass without ground runs only when footing is Preferred and the first pass
            // found nothing.
            if ( point == fallback && footing == Footing.Preferred )
            {
                point = Free( desired, radius, height, fallback, false, true );
                outcome = point == fallback ? "stayed:nothing-holds-body" : "taken:aimed-no-ground";
            }

            JujutsuDiagnostics.Teleport( ability, desired, point, outcome );
            return point;
        }

        /// <remarks>
        /// Tries lifting and pulling back toward the fallback, in the order
        /// asked, then sidestepping; the fallback where none of them stands.
        /// </remarks>
        private static Vector3 Free(Vector3 point, float radius, float height, Vector3 fallback, bool needsFooting, bool liftFirst)
        {
            if ( Standable( point, radius, height, needsFooting ) )
            {
                return point;
            }

            if ( liftFirst )
            {
                if ( Lifted( point, radius, height, needsFooting, out Vector3 raised ) || PulledBack( point, radius, height, fallback, needsFooting, out raised ) )
                {
                    return raised;
                }
            }
            else if ( PulledBack( point, radius, height, fallback, needsFooting, out Vector3 stepped ) || Lifted( point, radius, height, needsFooting, out stepped ) )
            {
                return stepped;
            }

            return Sidestepped( point, radius, height, fallback, needsFooting, out Vector3 away ) ? away : fallback;
        }

        /// <returns>Whether a raised point stands.</returns>
        private static bool Lifted(Vector3 point, float radius, float height, bool needsFooting, out Vector3 answer)
        {
            // Lifts of 0.5, 1.0, 1.5, 2.0 and 2.5, so five tries.
            for ( float up = 0.5f; up <= SettleDrop; up += 0.5f )
            {
                Vector3 raised = point + Vector3.up * up;

                if ( Standable( raised, radius, height, needsFooting ) )
                {
                    answer = Settle( raised, radius, height, needsFooting );
                    return true;
                }
            }

            answer = point;
            return false;
        }

        /// <returns>Whether a point pulled back toward the fallback stands.</returns>
        private static bool PulledBack(Vector3 point, float radius, float height, Vector3 fallback, bool needsFooting, out Vector3 answer)
        {
            float reach = Mathf.Min( Vector3.Distance( point, fallback ), MostPullBack );

            // Steps of 0.75, 1.5, 2.25, 3.0 and 3.75 at most. The 0.001 keeps a step landing
            // exactly on reach from being lost to float drift.
            for ( float pull = PullBackStep; pull <= reach + 0.001f; pull += PullBackStep )
            {
                Vector3 stepped = Vector3.MoveTowards( point, fallback, pull );

                if ( Standable( stepped, radius, height, needsFooting ) )
                {
                    answer = Settle( stepped, radius, height, needsFooting );
                    return true;
                }
            }

            answer = point;
            return false;
        }

        private static bool Sidestepped(Vector3 point, float radius, float height, Vector3 fallback, bool needsFooting, out Vector3 answer)
        {
            Vector3 flat = Vector3.ProjectOnPlane( fallback - point, Vector3.up );
            // Heads toward the fallback. It is 0 when the fallback lies straight above or below.
            float heading = flat.sqrMagnitude > 0.0001f ? Mathf.Atan2( flat.z, flat.x ) : 0.0f;
            const float arc = 0.25f * Mathf.PI;

            for ( float pull = radius; pull <= radius * 3.0f; pull += radius )
            {
                for ( int tested = 0; tested < 8; tested += 1 )
                {
                    // Integer division gives offsets of 0, -45, +45, -90, +90, -135, +135 and -180
                    // degrees. Sides alternate, nearest to the heading first, on rings of 1, 2 and
                    // 3 radii.
                    float angle = heading + ( tested + 1 ) / 2 * arc * ( tested % 2 == 0 ? 1.0f : -1.0f );
                    var stepped = point + new Vector3( Mathf.Cos( angle ) * pull, 0.0f, Mathf.Sin( angle ) * pull );

                    if ( Standable( stepped, radius, height, needsFooting ) )
                    {
                        answer = Settle( stepped, radius, height, needsFooting );
                        return true;
                    }
                }
            }

            answer = point;
            return false;
        }

        /// <remarks>
        /// First solid under the foot at most SettleDrop down, so the body is
        /// set on what it stood near. One that does not stand comes back
        /// unmoved.
        /// </remarks>
        private static Vector3 Settle(Vector3 foot, float radius, float height, bool needsFooting)
        {
            // The ray starts a radius above the foot, so a foot sunk slightly into a surface still
            // finds it.
            if ( !Physics.Raycast( foot + Vector3.up * radius, Vector3.down, out RaycastHit hit, radius + SettleDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore ) )
            {
                return foot;
            }

            return Standable( hit.point, radius, height, needsFooting ) ? hit.point : foot;
        }

        private static bool Standable(Vector3 foot, float radius, float height, bool needsFooting)
        {
            return Fits( foot, radius, height ) && ( !needsFooting || Grounded( foot, radius ) );
        }

        /// <summary>Whether the map is under the body's foot.</summary>
        private static bool Grounded(Vector3 foot, float radius)
        {
            // Looks up to FootingDepth (120) below the foot, starting a radius above it.
            return Physics.Raycast( foot + Vector3.up * radius, Vector3.down, FootingDepth + radius,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore );
        }

        /// <summary>Whether the body fits at foot, ignoring any ground under it.</summary>
        internal static bool Clear(Vector3 foot, CharacterBody body)
        {
            Capsule( body, out float radius, out float height );
            return Fits( foot, radius, height );
        }

        /// <summary>Whether the body has map under its foot.</summary>
        internal static bool InsideMap(Vector3 foot, CharacterBody body)
        {
            Capsule( body, out float radius, out _ );
            return Grounded( foot, radius );
        }

        private static bool Fits(Vector3 foot, float radius, float height)
        {
            // A shell a little narrower than the body's own, so merely
            // touching a wall does not count as blocked.
            float shell = radius * 0.9f;
            Vector3 bottom = foot + Vector3.up * radius;
            // For r 0.5 and h 1.8, the sphere centres are at 0.5 and 1.3 with a shell of 0.45. The
            // shell's bottom is then 0.05 above the foot, so the floor does not block. The top is
            // kept at least 0.01 above the bottom.
            Vector3 top = foot + Vector3.up * Mathf.Max( height - radius, radius + 0.01f );

            return !Physics.CheckCapsule( bottom, top, shell, LayerIndex.world.mask, QueryTriggerInteraction.Ignore );
        }
    }
}
