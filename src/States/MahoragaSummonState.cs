/*
 * Runs the Mahoraga summon as a timed entity state. It plays a gesture, then builds a seal ring on
 * the floor sampled under the caster's feet, plus a rising column, and drives both from one effect
 * sequence lasting Duration. The sequence callback updates sealReach each frame before building
 * the ring, and SealLift reads sealReach and the sampled field to bend the ring onto the ground.
 * FixedUpdate spawns the summon once, on the server, at the same fraction of Duration where the
 * sequence fires its impact effects. Once Duration has passed, the authority returns the state
 * machine to main.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;

namespace GojoSatoruMod.States
{
    /// <summary>
    /// Summons Mahoraga. A brass seal ring is laid on the sampled floor under the
    /// caster, closing while the cast gathers and opening wide at the summon point.
    /// A light column rises from the feet at that point, embers drift off the caster
    /// during the cast, and the summon itself lands with a shake, a light and a burst
    /// of sparks and dust.
    /// </summary>
    public sealed class MahoragaSummonState : EntityStates.BaseSkillState
    {
        /// <summary>
        /// FixedUpdate reads Duration against unscaled fixedAge, so attack speed does not shorten
        /// the cast.
        /// </summary>
        public static float Duration = 1.1f;
        /// <summary>
        /// With the defaults, the summon and its impact land at 1.1 × 0.55 = 0.605 seconds.
        /// </summary>
        public static float SummonFraction = 0.55f;

        /// <summary>
        /// Keeps the summon to a single spawn, however many server ticks pass the threshold.
        /// </summary>
        bool summoned;
        JujutsuGroundField field;
        /// <summary>
        /// Written by the sequence callback and read back through SealLift while the ring is built
        /// in that same callback.
        /// </summary>
        float sealReach;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayCrossfade("Gesture, Override", "Domain", 0.1f);
            Call();
        }

        void Call()
        {
            // With no body no effects are built, but FixedUpdate still runs the timing and exit.
            if (!characterBody)
                return;
            var brass = MahoragaAssets.Brass;
            var feet = characterBody.footPosition;
            // Sets a floor of 2.5 on the effect radius so small bodies still get a readable seal.
            var radius = Mathf.Max(2.5f, JujutsuFxScale.Of(characterBody, 2f));
            var seed = MahoragaFx.Seed(feet);

            // The floor is sampled once, at the feet captured on entry, so the effects stay there
            // even if the caster moves.
            field = JujutsuGroundField.Sample(feet, radius, 20, 3);
            // the seal follows the sampled floor, so it is only drawn where there is one
            var seal = field.HasFloor
                ? MahoragaFx.Shape("MahoragaCallSeal", feet, Quaternion.identity, brass,
                    JujutsuFxLayer.Body, Duration + 0.4f, JujutsuFxTextures.Streak)
                : null;
            var column = MahoragaFx.Shape("MahoragaCallColumn", feet,
                Quaternion.LookRotation(Vector3.up, Vector3.forward), brass,
                JujutsuFxLayer.Core, Duration + 0.4f, JujutsuFxTextures.Radial);
            if (column != null)
                JujutsuFxMesh.Cone(column.Mesh, 1f, 1f, new Color(1f, 1f, 1f, 0.9f),
                    new Color(1f, 1f, 1f, 0.0f), 28, 0.3f, seed + 3);

            System.Func<float, float> lift = SealLift;

            JujutsuFxSequence.Run(Duration)
                .While(t =>
                {
                    if (seal != null && seal.Alive && field.HasFloor)
                    {
                        // With closing 1 and opening 0, reach is 0.3 of the field radius; with
                        // opening 1 it grows to 1.6, and the 0.05 floor keeps it positive.
                        var closing = JujutsuEase.InCubic(JujutsuEase.Window(t, 0f, SummonFraction));
                        var opening = JujutsuEase.OutExpo(JujutsuEase.Window(t, SummonFraction, 1f));
                        // contracts while the weight gathers, then opens wide as it turns
                        sealReach = Mathf.Max(0.05f, field.Radius * Mathf.Lerp(
                            Mathf.Lerp(1.25f, 0.3f, closing), 1.6f, opening));
                        // The band narrows from 0.22 to 0.06 of the radius as it opens, and the
                        // inner edge is clamped so it cannot pass the centre.
                        var width = field.Radius * Mathf.Lerp(0.22f, 0.06f, opening);
                        JujutsuFxMesh.Ring(seal.Mesh,
                            Mathf.Max(0.02f, sealReach - width), Mathf.Max(0.04f, sealReach),
                            MahoragaFx.RingOuter, MahoragaFx.RingMiddle, MahoragaFx.RingOuter,
                            48, 0.45f, seed, lift);
                        // Before opening starts, brightness climbs from 0.15 to 0.9 with closing.
                        seal.Envelope(opening > 0f
                            ? JujutsuEase.Snap(opening, 0.18f)
                            : 0.15f + 0.75f * JujutsuEase.InQuad(closing));
                    }
                    if (column != null && column.Alive)
                    {
                        var m = JujutsuEase.OutExpo(JujutsuEase.Window(t, SummonFraction, 1f));
                        // Keeps the column invisible before the summon point; the return only ends
                        // this frame's callback.
                        if (m <= 0f)
                        {
                            column.Envelope(0f);
                            return;
                        }

                        // the column only rises once the summon point is reached
                        column.Item.transform.localScale = new Vector3(
                            radius * Mathf.Lerp(0.2f, 0.8f, m),
                            radius * Mathf.Lerp(0.2f, 0.8f, m),
                            radius * Mathf.Lerp(0.4f, 3.2f, m));
                        column.Envelope(JujutsuEase.Snap(m, 0.2f));
                    }
                }).Every(0.14f, i =>
                {
                    if (characterBody)
                        JujutsuMotes.Burst(characterBody.corePosition, Vector3.up, brass,
                            1.4f, JujutsuMoteKind.Ember, 5);
                })
                .At(SummonFraction, () =>
                {
                    JujutsuFxShake.Tier(feet, 0.45f);
                    JujutsuFxLights.Borrow(feet + Vector3.up * 1.2f,
                        Color.Lerp(brass, Color.white, 0.4f), 9f, radius * 5f, 0.22f);
                    JujutsuMotes.Burst(feet, Vector3.up, brass, radius, JujutsuMoteKind.Spark, 24);
                    JujutsuMotes.Burst(feet, Vector3.up, brass, radius, JujutsuMoteKind.Dust, 0);
                });
        }

        float SealLift(float angle)
        {
            // Gives the floor height at sealReach relative to the field centre, so each ring
            // vertex sits on the ground.
            return field != null
                ? field.PointAt(angle, sealReach, 0.07f).y - field.Centre.y
                : 0f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the server spawns the summon, and the summoned flag keeps it to one spawn.
            if (!summoned && fixedAge >= Duration * SummonFraction && NetworkServer.active)
            {
                summoned = true;
                MahoragaSummon.Summon(characterBody);
            }
            // Only the authority leaves the state, so clients do not end it on their own.
            if (fixedAge >= Duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
