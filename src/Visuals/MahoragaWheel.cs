/*
 * Finds a bone named "ring" under the model and turns it on its local z-axis. Each late frame it
 * reads the body's Adaptation stack count and whether the Rising buff is present, and queues whole
 * circles that are eased onto the bone. A rise in stacks plays a voice, adds one circle per new
 * stack and starts a timed flash. The first reading only gives a small ember burst. The bone
 * search is retried once per frame for up to 240 frames, after which the component disables
 * itself. The nested Beat holds one flash's meshes and ground sample, and supplies the per-frame,
 * snap and ember steps that the sequence calls at set fractions of its length.
 */
using System;
using GojoSatoruMod.Content;
using RoR2;
using UI = UnityEngine.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// The Wheel — the "ring" bone on his model. It turns a full circle for
    /// each new adaptation stack and twice when he rises, and each adaptation
    /// is marked with rings, light, a shake, a sound and sparks.
    /// </summary>
    internal sealed class MahoragaWheel : MonoBehaviour
    {
        private const string BoneName = "ring";

        /// <summary>Seconds one Wheel Turn takes on the bone.</summary>
        internal const float TurnSeconds = 0.6f;

        private const float SnapAt = 0.74f;

        /// <summary>Seconds the adaptation flash plays for.</summary>
        private const float BeatSeconds = 1.14f;

        /// <summary>Fraction of the flash at which the gathering ring lands.</summary>
        private const float SnapPoint = 0.3894737f;

        /// <summary>
        /// Null until the search succeeds; every later step depends on it.
        /// </summary>
        private Transform wheel;
        /// <summary>
        /// The bone's local rotation when found; every turn is applied on top of it.
        /// </summary>
        private Quaternion rest;
        private CharacterBody body;

        /// <summary>
        /// angle is the current turn in degrees, goal the angle being eased toward, from the angle
        /// the current ease started at, elapsed the seconds into that ease, and length its
        /// duration.
        /// </summary>
        private float angle, goal, from, elapsed, length;
        private bool searched;
        private const int GiveUpAfter = 240;
        private int attempts;
        private bool sawRising;

        /// <summary>Turns the wheel <paramref name="revolutions"/> more full circles.</summary>
        internal void Turn(int revolutions, float seconds)
        {
            // Zero or negative counts, such as a lost stack, leave any running turn untouched.
            if (revolutions <= 0)
            {
                return;
            }

            // Each revolution adds a full circle onto whatever is still to play.
            goal += 360f * revolutions;
            // Restarting from the current angle lets turns stack smoothly. If angle is 180 with
            // goal 360 and one more revolution arrives, goal becomes 720 and a fresh ease covers
            // the remaining 540 degrees.
            from = angle;
            elapsed = 0f;
            // The 0.15 second floor keeps elapsed / length from dividing by zero or jumping in a
            // single frame.
            length = Mathf.Max(0.15f, seconds);
        }

        private void Awake()
        {
            ResolveBody();
        }

        private void ResolveBody()
        {
            if (body)
            {
                return;
            }

            // Prefers the model's link to its body (inactive parents included) and falls back to
            // the nearest CharacterBody above this object.
            CharacterModel model = GetComponentInParent<CharacterModel>(true);
            body = model && model.body ? model.body : GetComponentInParent<CharacterBody>();
        }

        private bool Locate()
        {
            if (searched)
            {
                // Once the search has ended, the answer is just whether a bone was kept.
                return wheel;
            }

            Transform root = transform;
            ModelLocator locator = GetComponent<ModelLocator>();
            if (locator && locator.modelTransform)
            {
                root = locator.modelTransform;
            }

            // Includes inactive children and the root itself; the first exact name match wins.
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (candidate.name == BoneName)
                {
                    searched = true;
                    wheel = candidate;
                    rest = wheel.localRotation;
                    Plugin.Log.LogInfo("wheel: bone found frames=" + attempts);
                    return true;
                }
            }

            // Counts one attempt per frame while the bone is absent, so the search gives up after
            // 240 frames.
            if (++attempts < GiveUpAfter)
            {
                return false;
            }

            searched = true;
            Plugin.Log.LogWarning(
                "wheel: bone missing bone=" + BoneName +
                " frames=" + attempts + " turn=off sound=off combat=ok");
            return false;
        }

        private void LateUpdate()
        {
            if (!Locate())
            {
                if (searched)
                {
                    // A failed search never retries, so the component stops running altogether.
                    enabled = false;
                }

                return;
            }

            // Cheap once a body is known, and lets a body that was not reachable at Awake still be
            // picked up.
            ResolveBody();
            // Reads as zero when there is no body or the buff definition is unresolved.
            int turns = body && MahoragaBuffs.Adaptation ? body.GetBuffCount(MahoragaBuffs.Adaptation) : 0;

            // With no body or health component he counts as living.
            bool living = !body || !body.healthComponent || body.healthComponent.alive;
            // New stacks only react while he is alive, except on the very first reading. For
            // example, seenTurns 2 and turns 3 while alive plays the voice, calls Turn(1) and
            // calls Adapt(3).
            if (turns > seenTurns && (seenTurns < 0 || living))
            {
                // The first reading is silent, so stacks already held on arrival make no sound.
                if (seenTurns >= 0 && body)
                {
                    var voice = GojoAssets.PickVoice(new GojoAssets.DecodedAttackSound[] { MahoragaAssets.AdaptSound, MahoragaAssets.Adapt2Sound });
                    if (voice != null)
                    {
                        GojoAssets.PlayAttackSound(voice, body.corePosition, 1f, 0f, "Mahoraga", false, false, null);
                    }
                }

                if (seenTurns >= 0)
                {
                    // A jump of several stacks in one frame becomes that many revolutions, e.g. 1
                    // to 3 gives two circles in one 0.6 second turn.
                    Turn(turns - seenTurns, TurnSeconds);
                    Adapt(turns);
                }
                else
                {
                    Arrive();
                }
            }
            // Updated every frame, including while dead or when stacks drop. Stacks gained while
            // dead are therefore absorbed and never turn the wheel later.
            seenTurns = turns;

            // Two circles over 1.10 seconds, once each time Rising appears.
            WatchFor(MahoragaBuffs.Rising, ref sawRising, 2, 1.10f);

            Advance();
        }

        /// <summary>
        /// -1 means no count has been read yet, which routes the first reading to Arrive.
        /// </summary>
        private int seenTurns = -1;

        private void Advance()
        {
            // When idle the rotation is not written at all, so the bone keeps whatever pose it
            // otherwise has.
            if (angle >= goal - 0.01f)
            {
                return;
            }

            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / length);
            angle = Mathf.Lerp(from, goal, JujutsuEase.InOut(t));
            // goal only ever grows in steps of 360 from zero, so the finished angle is a whole
            // number of circles and resetting to zero lands on the same pose.
            if (t >= 1f)
            {
                Settle();
            }

            // Spins about the rest pose's own z-axis rather than the parent's.
            wheel.localRotation = rest * Quaternion.AngleAxis(angle, Vector3.forward);
        }

        // Every turn is a whole number of full circles, so once it finishes the
        // wheel is back where it started and the counters can go back to zero.
        private void Settle()
        {
            angle = 0f;
            goal = 0f;
            from = 0f;
            elapsed = 0f;
        }

        private void WatchFor(BuffDef mark, ref bool seen, int revolutions, float seconds)
        {
            // False when the buff definition or the body is missing.
            bool has = mark && body && body.HasBuff(mark);
            if (has && !seen)
            {
                Turn(revolutions, seconds);
            }
            // Remembering the last state makes the turn fire only on the frame the buff appears.
            seen = has;
        }

        // ------------------------------------------------------------------
        // The flash on each adaptation. Purely cosmetic.
        // ------------------------------------------------------------------

        // Turns the bone's frame into the plane the wheel's rings are drawn in.
        private static readonly Quaternion IntoWheelPlane = Quaternion.Euler(90f, 0f, 0f);

        // Size taken from the bone's scale, falling back to the body's own scale
        // when that reading is implausibly small or large.
        private float Span()
        {
            // Only the x scale is read. A scale of 1 gives 0.495, which is inside the accepted
            // range. A scale of 0.1 gives 0.0495, which is too small and falls back.
            float scale = wheel ? Mathf.Abs(wheel.lossyScale.x) : 0f;
            float measured = 0.495f * scale;
            if (measured > 0.08f && measured < 12f)
            {
                return measured;
            }

            // The fallback is never below 0.35.
            return Mathf.Max(0.35f, JujutsuFxScale.Of(body, 0.45f));
        }

        // An adaptation: a ring gathers onto the wheel, then at the snap a ring
        // and glare burst out, a light flashes, the camera shakes and sparks fly,
        // with embers rising a little later.
        private void Adapt(int turns)
        {
            // Both are needed: the flash is placed on the bone and the ground is sampled at the
            // body's feet.
            if (!wheel || !body)
            {
                return;
            }

            try
            {
                Beat beat = new Beat(this, turns);
                // The flash lasts 1.14 seconds. Frame runs throughout, Snap fires at about 0.44
                // seconds and Embers at about 0.57 seconds.
                JujutsuFxSequence.Run(BeatSeconds, wheel)
                    .While(beat.Frame)
                    .At(SnapPoint, beat.Snap)
                    .At(0.5035088f, beat.Embers);
            }
            catch (Exception problem)
            {
                // A failure here only loses the flash; the turn was already queued by the caller.
                MahoragaFx.Fail("Mahoraga's adaptation flash", problem);
            }
        }

        // When he is first seen: a small burst of embers off the wheel.
        private void Arrive()
        {
            if (!wheel)
            {
                return;
            }

            try
            {
                // Ten embers along the wheel's forward face, sized by Span.
                JujutsuMotes.Burst(
                    wheel.position, wheel.forward, MahoragaFx.Brass, Span(),
                    JujutsuMoteKind.Ember, 10);
            }
            catch (Exception problem)
            {
                MahoragaFx.Fail("Mahoraga's arrival flourish", problem);
            }
        }

        // One adaptation flash: the pieces it draws and the steps the sequence calls.
        private sealed class Beat
        {
            private readonly MahoragaWheel owner;
            private readonly MahoragaFx.Piece gather;
            private readonly MahoragaFx.Piece front;
            private readonly MahoragaFx.Piece glare;
            private readonly MahoragaFx.Piece floor;
            private readonly JujutsuGroundField ground;
            private readonly Func<float, float> lift;
            private readonly float span;
            private readonly float weight;
            private readonly int turns;
            private readonly int seed;
            /// <summary>
            /// Only exactly the third stack counts, not later ones.
            /// </summary>
            private readonly bool milestone;
            private float reach;

            internal Beat(MahoragaWheel wheel, int adaptations)
            {
                owner = wheel;
                turns = adaptations;
                span = owner.Span();
                // Derived from where the wheel is. Offsets of it (+5, +11, +17) vary each ring's
                // mesh.
                seed = MahoragaFx.Seed(owner.wheel.position);
                milestone = turns == 3;
                // Scales the light and shake with the stack count: 1 stack gives 0.28, 3 gives
                // 0.40, and 13 or more reach the 1.0 cap.
                weight = Mathf.Clamp01(0.22f + 0.06f * turns);

                Quaternion facingPlane = owner.wheel.rotation * IntoWheelPlane;
                gather = MahoragaFx.Shape(
                    "MahoragaAdaptGather", owner.wheel.position, facingPlane, MahoragaFx.Brass,
                    JujutsuFxLayer.Body, 0.504f, JujutsuFxTextures.Streak);
                front = MahoragaFx.Shape(
                    "MahoragaAdaptFront", owner.wheel.position, facingPlane, MahoragaFx.Brass,
                    JujutsuFxLayer.Core, BeatSeconds, JujutsuFxTextures.Streak);
                glare = MahoragaFx.Glare(
                    "MahoragaAdaptGlare", owner.wheel.position, MahoragaFx.Brass, span * 0.2f,
                    BeatSeconds, -140f);

                // The floor answers only where there is floor under his feet.
                Vector3 feet = owner.body ? owner.body.footPosition : owner.transform.position;
                // The floor sample is never narrower than 2.
                float domainRadius = Mathf.Max(2f, JujutsuFxScale.Of(owner.body, 2.2f));
                ground = JujutsuGroundField.Sample(feet, domainRadius, 16, 2);
                // With no floor, both lift and floor stay null. Frame then skips the floor ring
                // and Snap skips the dust.
                if (!ground.HasFloor)
                {
                    return;
                }

                // Bound once as a delegate. It reads reach when the ring mesh calls it, so Frame
                // sets reach before building the floor ring.
                lift = Lift;
                floor = MahoragaFx.Shape(
                    "MahoragaAdaptFloor", feet, Quaternion.identity, MahoragaFx.Brass,
                    JujutsuFxLayer.Body, BeatSeconds, JujutsuFxTextures.Streak);
                if (milestone)
                {
                    JujutsuFxScorch.Mark(feet, MahoragaFx.Brass, domainRadius * 0.9f, 11f, false);
                }
            }

            // Height of the ground under the floor ring, relative to its centre.
            private float Lift(float angle)
            {
                return ground.PointAt(angle, reach, 0.07f).y - ground.Centre.y;
            }

            internal void Frame(float t)
            {
                Transform wheelBone = owner ? owner.wheel : null;
                if (!wheelBone)
                {
                    return;
                }

                Quaternion facingPlane = wheelBone.rotation * IntoWheelPlane;

                // Before the snap: a wide ring closes onto the rim.
                if (gather != null && gather.Alive)
                {
                    // closing runs 0 to 1 between the start and the snap, pulling the radius from
                    // 3.4 to 1.05 spans. With a span of 0.495 that is about 1.68 down to 0.52.
                    float closing = JujutsuEase.InCubic(JujutsuEase.Window(t, 0f, SnapPoint));
                    float radius = Mathf.Lerp(span * 3.4f, span * 1.05f, closing);
                    JujutsuFxMesh.Ring(
                        gather.Mesh, Mathf.Max(0.02f, radius - span * 0.34f), Mathf.Max(0.04f, radius),
                        MahoragaFx.RingOuter, MahoragaFx.RingMiddle, MahoragaFx.RingOuter, 48, 0.5f, seed + 5, null);
                    gather.Place(wheelBone.position, facingPlane);
                    gather.Envelope(0.15f + 0.85f * JujutsuEase.InQuad(closing));
                }

                // Zero until the snap, so none of the post-snap pieces draw early.
                float after = JujutsuEase.Window(t, SnapPoint, 1f);
                if (after <= 0f)
                {
                    return;
                }

                // After the snap: a ring thrown outward from the wheel.
                if (front != null && front.Alive)
                {
                    float spread = JujutsuEase.OutExpo(after);
                    // The ring flies out from 1 to 4.6 spans while its band thins from 0.42 to
                    // 0.07 spans.
                    float radius = span * Mathf.Lerp(1f, 4.6f, spread);
                    float band = span * Mathf.Lerp(0.42f, 0.07f, JujutsuEase.OutCubic(after));
                    JujutsuFxMesh.Ring(
                        front.Mesh, Mathf.Max(0.02f, radius - band), Mathf.Max(0.04f, radius + band * 0.35f),
                        MahoragaFx.RingInner, MahoragaFx.RingMiddle, MahoragaFx.RingOuter, 64, 0.42f, seed + 11, null);
                    front.Place(wheelBone.position, facingPlane);
                    front.Envelope(JujutsuEase.Snap(after, 0.14f));
                }

                if (glare != null && glare.Alive)
                {
                    // Reaches full size within the first sixth of the post-snap time.
                    float grow = JujutsuEase.OutQuint(Mathf.Clamp01(after * 6f));
                    float fade = JujutsuEase.Snap(after, 0.2f);
                    glare.Item.transform.position = wheelBone.position;
                    glare.Item.transform.localScale = Vector3.one * Mathf.Max(
                        0.001f, span * Mathf.Lerp(0.6f, 2.5f, grow) * Mathf.Lerp(0.45f, 1f, fade));
                    glare.Envelope(fade);
                }

                // The floor ring spreads across the ground, following its height.
                if (floor != null && floor.Alive)
                {
                    float spread = JujutsuEase.OutQuint(after);
                    // Spreads from 12% to the full sampled ground radius, with a 0.05 floor.
                    reach = Mathf.Max(0.05f, ground.Radius * Mathf.Lerp(0.12f, 1f, spread));
                    float band = ground.Radius * Mathf.Lerp(0.3f, 0.06f, JujutsuEase.OutCubic(after));
                    JujutsuFxMesh.Ring(
                        floor.Mesh, Mathf.Max(0.02f, reach - band), Mathf.Max(0.04f, reach + band * 0.3f),
                        MahoragaFx.RingInner, MahoragaFx.RingMiddle, MahoragaFx.RingOuter, 40, 0.45f, seed + 17, lift);
                    floor.Envelope(JujutsuEase.Snap(after, 0.1f) * 0.85f);
                }
            }

            internal void Snap()
            {
                Transform wheelBone = owner ? owner.wheel : null;
                if (!wheelBone)
                {
                    return;
                }

                GojoSatoruMod.Content.JujutsuSfxAssets.PlayHeavyWhoosh(wheelBone.position, 0.5f);

                // A child of the bone so the light follows it; it is destroyed after 0.5 seconds.
                GameObject lightHome = new GameObject("MahoragaAdaptLight");
                lightHome.transform.SetParent(wheelBone, false);
                // At 3 stacks (weight 0.40, milestone) the first value is 8.6 × 1.5 = 12.9, the
                // second 14.2, and the last 0.24.
                JujutsuFxLights.Flash(
                    lightHome, Color.Lerp(MahoragaFx.Brass, Color.white, 0.35f),
                    Mathf.Lerp(5f, 14f, weight) * (milestone ? 1.5f : 1f),
                    Mathf.Lerp(9f, 22f, weight), milestone ? 0.24f : 0.15f);
                UnityEngine.Object.Destroy(lightHome, 0.5f);

                // The milestone shakes harder than a plain turn.
                JujutsuFxShake.Tier(wheelBone.position, milestone ? Mathf.Max(weight, 0.6f) : weight);

                // Sparks thrown off both faces of the wheel, plus dust off the floor.
                JujutsuMotes.Burst(
                    wheelBone.position, wheelBone.forward, MahoragaFx.Brass,
                    span * 1.4f, JujutsuMoteKind.Spark, Mathf.Clamp(10 + turns * 3, 10, 44));
                // The front burst is 10 + 3 per stack, capped at 44 from 12 stacks on. The back
                // burst is 6 + 2 per stack, capped at 28 from 11 stacks on.
                JujutsuMotes.Burst(
                    wheelBone.position, -wheelBone.forward, MahoragaFx.Brass,
                    span * 1.4f, JujutsuMoteKind.Spark, Mathf.Clamp(6 + turns * 2, 6, 28));
                if (ground.HasFloor)
                {
                    JujutsuMotes.Burst(
                        ground.Centre, Vector3.up, MahoragaFx.Brass,
                        ground.Radius * 0.6f, JujutsuMoteKind.Dust, 0);
                }
            }

            internal void Embers()
            {
                Transform wheelBone = owner ? owner.wheel : null;
                if (!wheelBone)
                {
                    return;
                }

                // 8 + 2 per stack, rising straight up; the 34 cap is reached at 13 stacks.
                JujutsuMotes.Burst(
                    wheelBone.position, Vector3.up, MahoragaFx.Brass,
                    span * 1.8f, JujutsuMoteKind.Ember, Mathf.Clamp(8 + turns * 2, 8, 34));
            }
        }
    }

}
