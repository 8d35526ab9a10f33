using RoR2;
using UnityEngine;
using GojoSatoruMod.Visuals;

namespace GojoSatoruMod.Components
{
    // Where the camera goes while a domain is standing.
    internal static class DomainFraming
    {
        // The baseline field of view the framing is expressed against, and the wide round of the push.
        internal const float ReferenceFov = 60f;
        internal const float WideMultiple = 1.8f;

        // After the push the frame drifts to this before the seal.
        internal const float CreepMultiple = 0.94f;

        // The pull window.
        internal const float PushSeconds = 0.45f;
        internal const float EarliestPush = 0.12f;
        internal const float HeadSmoothing = 0.08f;
        internal const float FloorClearance = 0.35f;
        internal const float PushLeadBeforeSeal = 0.1f;

        // The push window. End is clamped inside the seal.
        internal static void PushWindow(float pushEnd, float sealAt, out float p0, out float p1)
        {
            // The push must end PushLeadBeforeSeal before the seal. With pushEnd 1.0 and sealAt
            // 0.8, p1 is 0.7 and p0 is max(0.12, 0.25) = 0.25.
            p1 = Mathf.Min(pushEnd, sealAt - PushLeadBeforeSeal);
            // The outer Min keeps p0 at or below p1 when p1 falls under EarliestPush. The window
            // then collapses, and PushMultiple never reaches its lerp, so it never divides by
            // zero.
            p0 = Mathf.Min(Mathf.Max(EarliestPush, p1 - PushSeconds), p1);
        }

        internal static float PushMultiple(float age, float pushEnd, float sealAt)
        {
            float p0;
            float p1;
            PushWindow(pushEnd, sealAt, out p0, out p1);
            // The frame holds wide until p0, eases to 1 by p1, then creeps toward CreepMultiple by
            // the seal. After the seal the Clamp01 holds it at CreepMultiple.
            if (age < p0) return WideMultiple;
            if (age < p1) return Mathf.Lerp(WideMultiple, 1f, JujutsuEase.OutCubic((age - p0) / (p1 - p0)));
            return Mathf.Lerp(1f, CreepMultiple, Mathf.Clamp01((age - p1) / Mathf.Max(0.01f, sealAt - p1)));
        }

        // The shared head solve: the facing is flattened to the ground, the camera is placed off the eye and aimed
        // so the eye sits at the frame's chosen height on screen.
        internal static void Solve(CharacterBody body, Transform head, Vector3 facing,
            DomainFrame frame, float multiple, float deltaTime, ref Vector3 smoothedHead, ref bool primed,
            out Vector3 position, out Quaternion rotation, out float verticalFov, out Vector3 eye)
        {
            Vector3 up = Vector3.up;
            Vector3 front = facing;
            front.y = 0f;
            // A facing that is nearly straight up or down falls back to world forward instead of
            // normalizing a near-zero vector.
            front = front.sqrMagnitude < 0.0001f ? Vector3.forward : front.normalized;
            Vector3 side = Quaternion.AngleAxis(frame.SideAngle, up) * front;
            Vector3 across = Vector3.Cross(up, front);
            // This is the tangent of half the vertical FOV; with FovScale 1 it is tan(30°) ≈
            // 0.577.
            float tangent = Mathf.Tan(0.5f * frame.FovScale * ReferenceFov * Mathf.Deg2Rad);
            if (head)
            {
                // Eased before it is used, so a sudden jump of the head does not swing the frame.
                Vector3 live = head.position;
                // The smoothing is frame-rate independent: at dt 1/60 the weight is 1 -
                // exp(-0.208) ≈ 0.19. The first solve snaps to the live head.
                smoothedHead = primed
                    ? Vector3.Lerp(smoothedHead, live, 1f - Mathf.Exp(-deltaTime / HeadSmoothing))
                    : live;
                primed = true;

                eye = smoothedHead + up * frame.EyeAboveHead + front * frame.EyeAhead + across * frame.EyeSide;
                position = eye + side * (frame.LensToFace * multiple) - up * frame.LensBelowEye;
                // The lens never goes lower than FloorClearance above the feet.
                position.y = Mathf.Max(position.y, body.footPosition.y + FloorClearance);
                Vector3 along = eye - position;
                along.y = 0f;
                // The floor keeps the division and Atan2 defined when the lens sits straight below
                // the eye.
                float distance = Mathf.Max(0.05f, along.magnitude);
                // An EyeFromTop of 0.5 gives 0, which centres the eye. An EyeFromTop of 0.25 gives
                // 0.5, which lowers the pitch by atan(0.5 × 0.577) ≈ 16°, so the eye shows a
                // quarter down from the top.
                float verticalOffsetFraction = 1f - 2f * frame.EyeFromTop;
                float pitch = Mathf.Atan2(eye.y - position.y, distance) - Mathf.Atan(verticalOffsetFraction * tangent);
                // The look direction is built from the pitch rather than pointed at the eye, so
                // the screen offset survives.
                Vector3 lean = Mathf.Cos(pitch) * along / distance + Mathf.Sin(pitch) * up;
                rotation = Quaternion.LookRotation(lean, up);
            }
            else
            {
                // Without a head, the frame aims at a fixed height above the feet and the offset
                // sets are not used.
                eye = body.footPosition + up * frame.AimAboveFeet;
                position = eye + side * (frame.Distance * multiple) + up * (frame.Rise * multiple);
                position.y = Mathf.Max(position.y, body.footPosition.y + FloorClearance);
                rotation = Quaternion.LookRotation(eye - position, up);
            }
            // The multiple moves the lens only; the reported FOV ignores it.
            verticalFov = frame.FovScale * ReferenceFov;
        }

        // World only: bodies between the eye and the lens do not count as occluding.
        internal static bool Occluded(Vector3 eye, Vector3 lens)
        {
            // Trigger colliders never count as occluding.
            return Physics.Linecast(eye, lens, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }
    }
}
