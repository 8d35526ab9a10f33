/*
 * Drives a shell-like cocoon that outside code opens by raising Progress from 0 to 1, then breaks
 * with Burst and winds down with Spend. Awake builds the pieces once: a banded column, ribs, crown
 * plates and hinged shards under a Shell transform, a brass band and spinning wheel on the root, a
 * ground sigil and five glares that start dark. Before Burst, each Update splits Progress into
 * eased shudder, open and bloom phases that move, tint and light the pieces, and it fires three
 * knocks at fixed thresholds. Burst hands the upper bands, crown plates and shard pivots to a
 * short-lived Husk that throws and then deletes them, while band 0, the ribs, the shell and the
 * wheel stay. Ground rings share the pulseReach field with the PulseLift callback, which lifts
 * ring vertices onto the sampled floor.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal sealed class MahoragaCocoon : MonoBehaviour
    {
        /// <summary>
        /// Height in shell-local units of the banded column; crown, ribs, lances, shard pivots and
        /// the beam in Column are all placed or scaled from it.
        /// </summary>
        private const float ColumnHeight = 6f;
        /// <summary>
        /// Resting wheel speed in degrees per second; Update adds up to 880 on top while the shell
        /// shudders, and Burst restores this value.
        /// </summary>
        private const float RitualSpin = 24f;
        private const int SegmentCount = 11;
        private const int CrownCount = 5;
        private const int RibCount = 7;
        private const int ShardCount = 13;
        private const int ShardSegments = 3;
        /// <summary>
        /// About 137.5 degrees in radians; stepping by it scatters bands, ribs, shards and lances
        /// around the column so they do not line up.
        /// </summary>
        private const float GoldenAngle = 2.39996f;
        /// <summary>
        /// Shard tilt in degrees about the pivot's right axis while closed; Sweep eases toward
        /// ShardSpread plus each blade's own lean as open goes to 1.
        /// </summary>
        private const float ShardFolded = 6f;
        private const float ShardSpread = 88f;

        private static readonly Color ShellColour = new Color(0.94f, 0.93f, 0.885f, 1f);
        private static readonly Color ShardColour = new Color(0.9f, 0.94f, 0.99f, 1f);

        /// <summary>
        /// Takes the pieces torn off the shell at Burst: each keeps its world pose, is thrown
        /// outward and upward, tumbles, and is destroyed with this object after Life seconds.
        /// </summary>
        private sealed class Husk : MonoBehaviour
        {
            private sealed class Flung
            {
                internal Transform Piece;
                internal Vector3 Velocity;
                internal Vector3 Spin;
                internal Vector3 Scale;
            }

            /// <summary>
            /// Seconds until the husk GameObject, and with it every piece reparented under it, is
            /// destroyed.
            /// </summary>
            private const float Life = 1.4f;
            private readonly List<Flung> flung = new List<Flung>();
            private float age;

            /// <summary>
            /// Reparents one piece and gives it a launch velocity pointing horizontally away from
            /// centre: 6 to 12 units per second outward plus 2.5 to 7 upward.
            /// </summary>
            internal void Take(Transform piece, Vector3 centre)
            {
                if (!piece)
                {
                    return;
                }

                Vector3 away = piece.position - centre;
                away.y = 0f;
                // A piece within 0.1 units of the centre in the horizontal plane has no usable
                // outward direction, so a random horizontal one is used instead.
                if (away.sqrMagnitude < 0.01f)
                {
                    away = Random.insideUnitSphere;
                    away.y = 0f;
                }

                // Keeping the world pose leaves the piece where it was at the moment of the break,
                // even though the shell may have been scaled and jittering.
                piece.SetParent(transform, true);
                // Scale records the size at hand-off so Update scales from it each frame instead
                // of compounding on the current scale.
                flung.Add(new Flung
                {
                    Piece = piece,
                    Velocity = away.normalized * Random.Range(6f, 12f) + Vector3.up * Random.Range(2.5f, 7f),
                    Spin = Random.insideUnitSphere * Random.Range(180f, 520f),
                    Scale = piece.localScale
                });
            }

            private void Update()
            {
                age += Time.deltaTime;
                // raw runs from 1 at hand-off down to 0 at Life, so 1 - raw is the elapsed
                // fraction passed to Snap.
                float raw = 1f - Mathf.Clamp01(age / Life);
                float dt = Time.deltaTime;
                for (int i = 0; i < flung.Count; i++)
                {
                    Flung piece = flung[i];
                    if (!piece.Piece)
                    {
                        continue;
                    }

                    // Gravity is cut to 60 percent, so pieces stay in the air longer during the
                    // 1.4 second life.
                    piece.Velocity += Physics.gravity * 0.6f * dt;
                    piece.Piece.position += piece.Velocity * dt;
                    // Spin holds degrees per second about a random world axis, with a size between
                    // 180 and 520.
                    piece.Piece.Rotate(piece.Spin * dt, Space.World);
                    piece.Piece.localScale = piece.Scale * JujutsuEase.Snap(1f - raw, 0.34f);
                }

                // Destroying the GameObject also destroys the pieces parented to it, so nothing is
                // removed from the list.
                if (age >= Life)
                {
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// Set from outside; Update clamps it to 0..1 and derives the pre-burst animation from it.
        /// Knocks fire once each as it passes 0.3, 0.58 and 0.82.
        /// </summary>
        internal float Progress { get; set; }

        private Transform shell;
        private Transform[] segments;
        private float[] segmentY;
        private Transform[] crown;
        private Vector3[] crownRest;
        private Transform[] pivots;
        private Quaternion[] pivotRest;
        private Transform[] blades;
        private float[] bladeLean;
        private Transform wheel;
        private MahoragaWheelModel.Spin spin;
        private Material shellMaterial;
        private Material shardMaterial;
        private Material brassMaterial;
        private Light glow;
        /// <summary>
        /// Seconds accumulated by Breathe; it is also the phase of the shell's jitter.
        /// </summary>
        private float breathing;

        private MahoragaFx.Piece sigil;
        private MahoragaFx.Piece sigilHaze;
        private JujutsuGroundField ground;
        /// <summary>
        /// Radius at which PulseLift samples ground height. Engrave and each Front tick set it
        /// right before building a ring, because the ring builder calls back into PulseLift during
        /// the build.
        /// </summary>
        private float pulseReach;
        private System.Func<float, float> pulseLift;
        /// <summary>
        /// Current sigil brightness, moved toward Engraved's target by at most 1.1 per second.
        /// </summary>
        private float sigilNow;

        private MahoragaFx.Piece[] lances;
        /// <summary>
        /// Number of knocks already fired and the index into Beats of the next one; it is never
        /// reset.
        /// </summary>
        private int struck;
        private ParticleSystem plume;
        /// <summary>
        /// Set by Spend; after Burst it drops the sigil's resting glow from 0.16 to 0.
        /// </summary>
        private bool spent;

        /// <summary>
        /// True from the first Burst on; Update then only eases the sigil, and Burst ignores later
        /// calls.
        /// </summary>
        internal bool Opened { get; private set; }

        /// <summary>
        /// Working radius for effects: the widest shell radius plus 3.2. With the current curve
        /// that is about 1.34 × 1.045 + 3.2, roughly 4.6.
        /// </summary>
        internal static float Reach
        {
            get { return WidestRadius + 3.2f; }
        }

        /// <summary>
        /// Samples Radius only at the 11 band centres used by BuildColumn; the 1.045 factor covers
        /// the 4.5 percent wobble the widest band can have.
        /// </summary>
        private static float WidestRadius
        {
            get
            {
                float widest = 0f;
                for (int i = 0; i < SegmentCount; i++)
                {
                    widest = Mathf.Max(widest, Radius((i + 0.5f) / SegmentCount));
                }

                return widest * 1.045f;
            }
        }

        private void Awake()
        {
            // Materials come first because every Piece call receives them, and the shell exists
            // before anything is parented to it. Paint(0) starts the tints unlit.
            shellMaterial = Take("matMahoragaCocoonShell", ShellColour);
            shardMaterial = Take("matMahoragaCocoonShard", ShardColour);
            brassMaterial = Take("matMahoragaCocoonBrass", MahoragaAssets.Brass);

            shell = new GameObject("Shell").transform;
            shell.SetParent(transform, false);
            BuildColumn();
            BuildRibs();
            BuildCrown();
            BuildShards();
            BuildSeal();
            BuildSigil();
            BuildLances();
            Paint(0f);
        }

        /// Carved into the ground the seat sits on, present from the first frame.
        private void BuildSigil()
        {
            // Assigned before any Engrave so the ring builder has the callback; the same delegate
            // is reused by every Front.
            pulseLift = PulseLift;
            float reach = Reach * 0.86f;
            // With no floor under the seat, sigil and haze stay null, and every later step that
            // touches them or sends a Front does nothing.
            ground = JujutsuGroundField.Sample(transform.position, reach, 24, 3);
            if (!ground.HasFloor)
            {
                return;
            }

            int seed = MahoragaFx.Seed(transform.position);
            sigil = MahoragaFx.Shape("MahoragaShrineSigil", transform.position, Quaternion.identity,
                MahoragaAssets.Brass, JujutsuFxLayer.Body, 0f, JujutsuFxTextures.Streak);
            // The carved band spans 82 to 100 percent of reach, about 3.25 to 3.96 units; the haze
            // below spans 30 to 112 percent with its own seed.
            Engrave(sigil, reach * 0.82f, reach, seed, 56);
            sigilHaze = MahoragaFx.Shape("MahoragaShrineSigilHaze", transform.position, Quaternion.identity,
                MahoragaAssets.Brass, JujutsuFxLayer.Haze, 0f, JujutsuFxTextures.Radial);
            Engrave(sigilHaze, reach * 0.3f, reach * 1.12f, seed + 7, 40);
        }

        /// <summary>
        /// Builds a ring between inner and outer radius whose vertices are lifted by PulseLift,
        /// then starts it invisible. pulseReach is set to the middle radius first, so the whole
        /// ring follows the ground at that distance.
        /// </summary>
        private void Engrave(MahoragaFx.Piece piece, float inner, float outer, int seed, int segments)
        {
            if (piece == null || !piece.Alive)
            {
                return;
            }

            pulseReach = (inner + outer) * 0.5f;
            JujutsuFxMesh.Ring(piece.Mesh, inner, outer,
                MahoragaFx.RingInner, MahoragaFx.RingMiddle, MahoragaFx.RingOuter,
                segments, 0.4f, seed, pulseLift);
            piece.Envelope(0f);
        }

        /// <summary>
        /// Ground height at the given angle and the current pulseReach, relative to the ground
        /// centre, so rings follow slopes instead of lying flat; 0 when there is no sample.
        /// </summary>
        private float PulseLift(float angle)
        {
            return ground != null
                ? ground.PointAt(angle, pulseReach, 0.07f).y - ground.Centre.y
                : 0f;
        }

        /// Five glares set around the outside of the shell, each born dark.
        private void BuildLances()
        {
            // Lance i sits at column fraction 0.24 + 0.17i (0.24, 0.41, 0.58, 0.75, 0.92), each
            // one a golden angle further round.
            lances = new MahoragaFx.Piece[5];
            for (int i = 0; i < lances.Length; i++)
            {
                float up = 0.24f + 0.17f * i;
                float angle = i * GoldenAngle;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                MahoragaFx.Piece piece = MahoragaFx.Glare("MahoragaShrineLance", transform.position,
                    ShellColour, Radius(up) * 1.4f, 0f, 26f + 11f * i);
                // A lance that failed to create leaves a null slot, which Escape skips.
                if (piece == null)
                {
                    continue;
                }

                // Parented to the shell so lances breathe and shake with it; 85 percent of the
                // column radius puts each just inside the surface at its height.
                piece.Item.transform.SetParent(shell, false);
                piece.Item.transform.localPosition = outward * (Radius(up) * 0.85f) + Vector3.up * (up * ColumnHeight);
                piece.Envelope(0f);
                lances[i] = piece;
            }
        }

        /// The column swells in the lower middle and pinches toward the top.
        private static float Radius(float up)
        {
            // Mathf.Lerp clamps its t, so where the sine goes negative near the top the radius
            // holds at 0.82. Up 0 gives sin(0.32) ≈ 0.31 and a radius of about 0.98; the 1.34 peak
            // is near up 0.43.
            return Mathf.Lerp(0.82f, 1.34f, Mathf.Sin(up * Mathf.PI * 0.92f + 0.32f));
        }

        private void BuildColumn()
        {
            segments = new Transform[SegmentCount];
            segmentY = new float[SegmentCount];
            // Each band's share of the column, 6/11 ≈ 0.545; band i is centred at i + 0.5 shares.
            float height = ColumnHeight / SegmentCount;
            for (int i = 0; i < SegmentCount; i++)
            {
                float radius = Radius((i + 0.5f) / SegmentCount);
                float angle = i * GoldenAngle;
                // Up to ±4.5 percent ovality, opposite on x and z; each band is also offset 0.035
                // and tilted up to 4 degrees.
                float wobble = 0.045f * Mathf.Sin(angle * 1.7f);
                GameObject band = Piece(PrimitiveType.Cylinder, "Band_" + i, shell, shellMaterial, ShellColour, true);
                // Rest heights are stored because Part sets absolute heights from them each frame
                // instead of adding to the current position.
                segmentY[i] = i * height + height * 0.5f;
                band.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.035f, segmentY[i], Mathf.Sin(angle) * 0.035f);
                band.transform.localRotation = Quaternion.Euler(Mathf.Sin(angle) * 4f, angle * Mathf.Rad2Deg, Mathf.Cos(angle) * 4f);
                band.transform.localScale = new Vector3(radius * 2f * (1f + wobble), height * 0.55f, radius * 2f * (1f - wobble));
                segments[i] = band.transform;
            }
        }

        /// Two stacked straight boxes per rib rather than one curved slab, tilted apart
        /// so the flare is the gap between the two tilts.
        private void BuildRibs()
        {
            for (int i = 0; i < RibCount; i++)
            {
                float angle = i * GoldenAngle;
                for (int half = 0; half < 2; half++)
                {
                    // The two halves cover column fractions 0.06–0.46 and 0.46–0.86; their
                    // midpoints, 0.26 and 0.66, set radius, height and taper.
                    float from = 0.06f + 0.8f * (half / 2f);
                    float to = 0.06f + 0.8f * ((half + 1) / 2f);
                    float up = (from + to) * 0.5f;
                    // The rib twists round by 0.62 radians per unit of column fraction, so the
                    // upper half sits about 0.25 radians further round than the lower.
                    float along = angle + up * 0.62f;
                    Vector3 outward = new Vector3(Mathf.Cos(along), 0f, Mathf.Sin(along));
                    GameObject rib = Piece(PrimitiveType.Cube, "Rib_" + i + "_" + half, shell, shellMaterial, ShellColour, false);
                    rib.transform.localPosition = outward * (Radius(up) * 0.94f) + Vector3.up * (up * ColumnHeight);
                    // +9 degrees for the lower half and −9 for the upper, rolled about the outward
                    // axis.
                    rib.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up) * Quaternion.AngleAxis(9f - 18f * half, Vector3.forward);
                    // Height is the span's share of the column plus 2 percent, so the halves meet;
                    // width and depth thin with height.
                    rib.transform.localScale = new Vector3(Mathf.Lerp(0.42f, 0.26f, up), ColumnHeight * (to - from) * 1.02f, Mathf.Lerp(0.3f, 0.18f, up));
                }
            }
        }

        private void BuildCrown()
        {
            crown = new Transform[CrownCount];
            crownRest = new Vector3[CrownCount];
            for (int i = 0; i < CrownCount; i++)
            {
                // Five plates evenly spaced and offset 0.4 radians; odd-numbered plates sit 0.34
                // higher than even ones.
                float angle = i / (float)CrownCount * Mathf.PI * 2f + 0.4f;
                GameObject plate = Piece(PrimitiveType.Cube, "Crown_" + i, shell, shellMaterial, ShellColour, true);
                // Rest positions are kept for Part, which lifts every plate up to 0.62 above them.
                crownRest[i] = new Vector3(Mathf.Cos(angle) * 0.42f, ColumnHeight + 0.22f + (i % 2) * 0.34f, Mathf.Sin(angle) * 0.42f);
                plate.transform.localPosition = crownRest[i];
                plate.transform.localRotation = Quaternion.Euler(Mathf.Sin(angle) * 17f, angle * Mathf.Rad2Deg, Mathf.Cos(angle) * 17f);
                plate.transform.localScale = new Vector3(1.3f, 0.86f + (i % 3) * 0.3f, 1.3f);
                crown[i] = plate.transform;
            }
        }

        /// Each blade hangs from its own pivot, so it swings open from its base rather
        /// than about its centre.
        private void BuildShards()
        {
            pivots = new Transform[ShardCount];
            pivotRest = new Quaternion[ShardCount];
            blades = new Transform[ShardCount];
            bladeLean = new float[ShardCount];
            for (int i = 0; i < ShardCount; i++)
            {
                float angle = i * GoldenAngle;
                // Fractions of multiples of 0.618 spread the pivot heights between 0.42 and 0.92
                // of the column, 2.52 to 5.52 units. For i = 1 the pivot is at about 4.37 and the
                // blade is 2.1 + 1.8 × 0.381 ≈ 2.79 long.
                float along = Frac(i * 0.618f);
                float length = ColumnHeight * (0.42f + 0.5f * along);
                float bladeLength = 2.1f + (1.8f * Frac(i * 0.381f));
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

                GameObject pivot = new GameObject("ShardPivot_" + i);
                pivot.transform.SetParent(shell, false);
                pivot.transform.localPosition = outward * 0.95f + Vector3.up * length;
                // Rest rotation faces outward; Sweep multiplies the opening tilt onto it every
                // frame, so this stored value must stay the unopened one.
                pivotRest[i] = Quaternion.LookRotation(outward, Vector3.up);
                // The lean is a tilt in the column's own plane, applied under the pivot's
                // fold — not a yaw on the blade.
                pivotRest[i] *= Quaternion.AngleAxis((Frac(i * 0.7548f) - 0.5f) * 22f, Vector3.forward);
                // Extra opening angle between −34 and +34 degrees, reached only at full spread.
                // For i = 1 it is about −13.9, so that blade opens to about 74 degrees instead of
                // 88.
                bladeLean[i] = (Frac(i * 0.2957f) - 0.5f) * 68f;
                pivots[i] = pivot.transform;

                GameObject holder = new GameObject("Shard_" + i);
                // The holder sits between pivot and cubes, so Sweep can turn the blade about its
                // own length without disturbing the pivot's tilt.
                holder.transform.SetParent(pivot.transform, false);
                blades[i] = holder.transform;

                for (int s = 0; s < ShardSegments; s++)
                {
                    float from = s / (float)ShardSegments;
                    float to = (s + 1) / (float)ShardSegments;
                    GameObject cut = Piece(PrimitiveType.Cube, "Blade_" + i + "_" + s, holder.transform, shardMaterial, ShardColour, false);
                    // Segments stack along the holder's local up from the pivot, each 4 percent
                    // longer than its share so they overlap, and taper in width and depth toward
                    // the tip.
                    cut.transform.localPosition = Vector3.up * (bladeLength * (from + to) * 0.5f);
                    cut.transform.localScale = new Vector3(Mathf.Lerp(0.62f, 0.09f, to), bladeLength / ShardSegments * 1.04f, Mathf.Lerp(0.115f, 0.02f, to));
                }
            }
        }

        private void BuildSeal()
        {
            float up = 2.15f;
            // At 2.15 / 6 ≈ 0.36 of the column the radius is about 1.33, so the brass band's
            // diameter is about 2.92 and the wheel's pivot sits about 1.63 in front.
            float columnRadius = Radius(up / ColumnHeight);
            // Parented to the cocoon root, not the shell, so the band and wheel neither breathe
            // nor shake, and Burst does not fling them.
            GameObject boss = Piece(PrimitiveType.Cylinder, "Band", transform, brassMaterial, MahoragaAssets.Brass, true);
            boss.transform.localPosition = Vector3.up * up;
            boss.transform.localScale = new Vector3((columnRadius + 0.13f) * 2f, 0.085f, (columnRadius + 0.13f) * 2f);

            GameObject pivot = new GameObject("Seal");
            pivot.transform.SetParent(transform, false);
            pivot.transform.localPosition = new Vector3(0f, up, columnRadius + 0.3f);
            wheel = MahoragaWheelModel.Draw(pivot.transform, 1.4f)?.transform;
            if (wheel)
            {
                // Reuses a Spin the drawn wheel already has, otherwise adds one.
                spin = wheel.GetComponent<MahoragaWheelModel.Spin>() ?? wheel.gameObject.AddComponent<MahoragaWheelModel.Spin>();
                spin.DegreesPerSecond = RitualSpin;
            }
        }

        private void Update()
        {
            if (Opened)
            {
                // After Burst only the sigil is eased: to a faint 0.16, or to 0 once Spend has
                // run.
                Engraved(spent ? 0f : 0.16f);
                return;
            }

            // Phases overlap: shudder ramps over progress 0 to 0.3, open over 0.28 to 0.86, bloom
            // over 0.7 to 1. At 0.5 shudder is 1, open is the eased value of 0.38 and bloom is 0,
            // so Paint receives 0.34.
            float progress = Mathf.Clamp01(Progress);
            float shudder = Mathf.Clamp01(progress / 0.3f);
            float open = JujutsuEase.InOut(Mathf.InverseLerp(0.28f, 0.86f, progress));
            float bloom = JujutsuEase.InOut(Mathf.InverseLerp(0.7f, 1f, progress));

            Breathe(progress, shudder, open);
            Part(open);
            Sweep(open);
            Paint(Mathf.Max(shudder * 0.34f, bloom * 1.45f));
            Glare(progress, bloom);
            Escape(open, bloom);
            Knock(progress);

            // At progress 0 the sigil flickers faintly about 0.2; once started its target is 0.35
            // + 0.65 × bloom, never below 0.25.
            Engraved(progress <= 0f ? 0.2f * JujutsuEase.FlickerScaled(Time.time, 0.55f, 1.7f) : Mathf.Max(0.25f, 0.35f + 0.65f * bloom));
            if (spin)
            {
                // Spin rises with the square of shudder, reaching 904 degrees per second when
                // shudder is 1.
                spin.DegreesPerSecond = RitualSpin + 880f * shudder * shudder;
            }
        }

        private void Engraved(float level)
        {
            // The 1.1 per second limit means the fall from 1 to 0.16 after Burst takes about 0.76
            // seconds.
            sigilNow = Mathf.MoveTowards(sigilNow, Mathf.Clamp01(level), Time.deltaTime * 1.1f);
            if (sigil != null && sigil.Alive) { sigil.Envelope(sigilNow); }
            if (sigilHaze != null && sigilHaze.Alive) { sigilHaze.Envelope(sigilNow * 0.7f); }
        }

        private void Escape(float open, float bloom)
        {
            if (lances == null)
            {
                return;
            }

            for (int i = 0; i < lances.Length; i++)
            {
                MahoragaFx.Piece lance = lances[i];
                if (lance == null || !lance.Alive) { continue; }
                // Staggered, and each flickers as it passes rather than fading in as one.
                float release = JujutsuEase.Window(open, i * 0.09f, 0.55f + i * 0.09f);
                float flicker = release * JujutsuEase.FlickerScaled(Time.time * (1f + i * 0.13f), 0.5f, 9f);
                // Grows from 0.4 to 2.6 times the column radius at the lance's height, times 1 +
                // bloom; 0.01 is the floor.
                lance.Item.transform.localScale = Vector3.one
                    * Mathf.Max(0.01f, Radius(0.24f + 0.17f * i) * Mathf.Lerp(0.4f, 2.6f, release) * (1f + bloom));
                lance.Envelope(Mathf.Clamp01(flicker * (0.55f + bloom)));
            }
        }

        private static readonly float[] Beats = { 0.3f, 0.58f, 0.82f };

        private void Knock(float through)
        {
            // At most one beat fires per frame; if Progress jumps past several thresholds at once,
            // the rest fire on the following frames in order.
            if (struck >= Beats.Length || through < Beats[struck])
            {
                return;
            }

            int beat = struck;
            struck++;
            // The knocks come stronger with each beat.
            float close = 0.28f + 0.22f * beat;
            Vector3 seat = transform.position;
            JujutsuFxShake.Tier(seat, close);
            JujutsuFxLights.Borrow(seat + Vector3.up * 2.6999998f,
                Color.Lerp(ShellColour, MahoragaAssets.Brass, 0.35f), 4f + 3f * beat, 12f + 6f * beat, 0.18f);
            JujutsuMotes.Burst(seat, Vector3.up, MahoragaAssets.Brass, Reach * 0.5f, JujutsuMoteKind.Dust, 0);
            // From the second beat on, embers also rise from near the top: 18, then 26.
            if (beat >= 1)
            {
                JujutsuMotes.Burst(seat + Vector3.up * 4.2f, Vector3.up, ShellColour, Reach * 0.4f, JujutsuMoteKind.Ember, 10 + beat * 8);
            }

            // The plume stays attached to the shell until Open stops it.
            if (beat == Beats.Length - 1)
            {
                // Embers begin rising from the shell before it breaks, so the break is
                // read as a consequence.
                plume = JujutsuMotes.Attach(shell, ShellColour, Reach * 0.35f, JujutsuMoteKind.Ember);
            }

            // Pulses ask for 0.9, 1.4 and 1.9 times Reach, lasting 0.6, 0.75 and 0.9 seconds.
            Front(seat, Reach * (0.9f + 0.5f * beat), 0.6f + 0.15f * beat);
        }

        /// Sends one pulse across the carved ground, capped at the sampled ground radius.
        private void Front(Vector3 at, float radius, float life)
        {
            if (ground == null || !ground.HasFloor)
            {
                return;
            }

            MahoragaFx.Piece wave = MahoragaFx.Shape("MahoragaShrineFront", at,
                Quaternion.identity, MahoragaAssets.Brass, JujutsuFxLayer.Body, life + 0.1f, JujutsuFxTextures.Streak);
            if (wave == null)
            {
                return;
            }

            // struck has already been incremented, so each knock's ring and the final one from
            // Open get a different seed.
            int seed = MahoragaFx.Seed(at) + struck * 31;
            float span = Mathf.Min(radius, ground.Radius);
            JujutsuFxSequence.Run(life).While(t =>
            {
                if (!wave.Alive)
                {
                    return;
                }

                // Writing pulseReach each tick makes PulseLift sample the ground at the wave's
                // current radius while Ring builds it; it never drops below 0.05.
                pulseReach = Mathf.Max(0.05f, span * JujutsuEase.OutExpo(t));
                // Band width shrinks from 24 to 5 percent of span as the wave travels, reaching a
                // full half behind the front but only 30 percent of it ahead.
                float half = span * Mathf.Lerp(0.24f, 0.05f, JujutsuEase.OutCubic(t));
                JujutsuFxMesh.Ring(wave.Mesh, Mathf.Max(0.02f, pulseReach - half),
                    Mathf.Max(0.04f, pulseReach + half * 0.3f),
                    MahoragaFx.RingInner, MahoragaFx.RingMiddle, MahoragaFx.RingOuter,
                    48, 0.4f, seed, pulseLift);
                wave.Envelope(JujutsuEase.Snap(t, 0.12f));
            });
        }

        private void Breathe(float through, float shudder, float open)
        {
            breathing += Time.deltaTime;
            // The shell's scale pulses by up to 1.8 percent around 1; jitter amplitude is 0.038 at
            // full shudder and falls to about 0.017 once open reaches 1.
            float grow = 1f + 0.018f * (JujutsuEase.Flicker(breathing, 2.2f) * 2f - 1f);
            shell.localScale = Vector3.one * grow;
            float quake = 0.038f * shudder * (1f - 0.55f * open);
            // At progress 0 the shell snaps back to its origin, so no offset is left while idle.
            shell.localPosition = through <= 0f ? Vector3.zero : new Vector3(
                Mathf.Sin(breathing * 47f),
                Mathf.Sin(breathing * 61f) * 0.5f,
                Mathf.Sin(breathing * 53f)) * quake;
        }

        private void Part(float open)
        {
            // Starts at 1 so the bottom band stays put; band i rises 0.085 × i at full open, so
            // the top band lifts 0.85 and the gaps widen upward.
            for (int i = 1; i < segments.Length; i++)
            {
                Transform band = segments[i];
                Vector3 p = band.localPosition;
                p.y = segmentY[i] + i * 0.085f * open;
                band.localPosition = p;
            }

            for (int i = 0; i < crown.Length; i++)
            {
                crown[i].localPosition = crownRest[i] + Vector3.up * (0.62f * open);
            }
        }

        private void Sweep(float open)
        {
            for (int i = 0; i < pivots.Length; i++)
            {
                float tilt = Mathf.Lerp(ShardFolded, ShardSpread + bladeLean[i], open);
                pivots[i].localRotation = pivotRest[i] * Quaternion.AngleAxis(tilt, Vector3.right);
                // The quarter turn about the blade's length turns its broad face as it opens, and
                // the blade stretches 22 percent.
                blades[i].localRotation = Quaternion.AngleAxis(90f * open, Vector3.up);
                blades[i].localScale = new Vector3(1f, Mathf.Lerp(1f, 1.22f, open), 1f);
            }
        }

        private void Paint(float glowStrength)
        {
            // Either material is null if building it failed; those pieces keep their own tinted
            // material instead.
            if (shellMaterial)
            {
                JujutsuFxMaterials.SetTint(shellMaterial, ShellColour, glowStrength);
            }

            if (shardMaterial)
            {
                // Shards glow 1.25 times as strongly; at the full 1.45 that is about 1.81.
                JujutsuFxMaterials.SetTint(shardMaterial, ShardColour, glowStrength * 1.25f);
            }
        }

        private void Glare(float through, float bloom)
        {
            // No light is added before progress 0.55; after that one is created on the cocoon and
            // its intensity runs from 3 to 10 with bloom. A failed add is retried the next frame.
            if (through < 0.55f)
            {
                return;
            }

            if (!glow)
            {
                glow = JujutsuFxLights.TryAdd(gameObject, new Color(0.97f, 0.97f, 0.93f, 1f), 3f, 18f, false);
                if (!glow)
                {
                    return;
                }
            }

            glow.intensity = 3f + 7f * bloom;
        }

        internal void Burst()
        {
            // Runs once. Open fires the effects first, while plume and lances still exist; then
            // the loose pieces go to a Husk placed at the cocoon.
            if (Opened)
            {
                return;
            }

            Opened = true;
            if (glow)
            {
                Destroy(glow);
                glow = null;
            }
            Open();

            // The shell breaks; parts of it survive into the cast, so it is handed off and
            // only its pieces are flung rather than destroying it whole.
            Husk husk = new GameObject("MahoragaCocoonHusk") { transform = { position = transform.position } }.AddComponent<Husk>();
            for (int i = 1; i < segments.Length; i++)
            {
                husk.Take(segments[i], transform.position);
            }
            for (int i = 0; i < crown.Length; i++)
            {
                husk.Take(crown[i], transform.position);
            }
            for (int i = 0; i < pivots.Length; i++)
            {
                husk.Take(pivots[i], transform.position);
            }

            if (wheel)
            {
                // Moves the wheel's pivot lower and closer; spin is reset here because Update
                // stops setting it once Opened.
                wheel.parent.localPosition = new Vector3(0f, 0.78f, 0.62f);
                if (spin)
                {
                    spin.DegreesPerSecond = RitualSpin;
                }
            }

            // Update no longer calls Paint after Burst, so tints are reset here.
            Paint(0f);
        }

        private void Open()
        {
            Vector3 at = transform.position;
            Vector3 middle = at + Vector3.up * 2.52f;
            float reach = Reach * 0.9f;

            // The screen flash is skipped unless MahoragaFx.NearCamera passes for the burst
            // centre.
            if (MahoragaFx.NearCamera(middle, 90f))
            {
                JujutsuFxScreen.Flash(new Color(1f, 0.99f, 0.94f, 0.42f), 0.26f);
            }

            JujutsuFxShake.Detonation(at, reach);
            JujutsuImpact.Detonate(middle, ShellColour, reach, 0.85f, true, true);
            JujutsuImpact.Surface(at, Vector3.up, reach, true);
            JujutsuMotes.Burst(middle, Vector3.up, ShellColour, reach, JujutsuMoteKind.Spark, 60);
            JujutsuFxDebris.Throw(middle, Vector3.up, ShardColour, reach, 18, 0f, 0.9f);
            // A final ground pulse asks for 2.2 × Reach and lasts 1.1 seconds.
            Front(at, Reach * 2.2f, 1.1f);
            Column(at);
            Lights(middle);

            JujutsuMotes.Stop(plume);
            plume = null;
            Douse();
            // The sigil jumps to full here, and Update then eases it down in its opened branch.
            sigilNow = 1f;
        }

        private void Column(Vector3 at)
        {
            // Looks along world up, so the z scale below is the beam's height: 0.3 to 2.6 × 6, or
            // 1.8 to 15.6 units. Its width grows from a quarter of Reach × 0.55 to the full value.
            MahoragaFx.Piece column = MahoragaFx.Shape("MahoragaShrineColumn", at,
                Quaternion.LookRotation(Vector3.up, Vector3.forward), ShellColour, JujutsuFxLayer.Core, 1.4f, JujutsuFxTextures.Radial);
            if (column == null)
            {
                return;
            }

            JujutsuFxMesh.Cone(column.Mesh, 1f, 1f, new Color(1f, 1f, 1f, 0.95f),
                new Color(1f, 1f, 1f, 0f), 32, 0.34f, MahoragaFx.Seed(at));
            float width = Reach * 0.55f;
            // The 1.3 second run ends inside the shape's 1.4 second life.
            JujutsuFxSequence.Run(1.3f).While(t =>
            {
                if (!column.Alive)
                {
                    return;
                }

                float raise = JujutsuEase.OutExpo(t);
                column.Item.transform.localScale = new Vector3(
                    width * Mathf.Lerp(0.25f, 1f, raise),
                    width * Mathf.Lerp(0.25f, 1f, raise),
                    ColumnHeight * Mathf.Lerp(0.3f, 2.6f, raise));
                column.Envelope(JujutsuEase.Snap(t, 0.16f));
            });
        }

        private static void Lights(Vector3 middle)
        {
            Color brightness = new Color(1f, 0.98f, 0.92f, 1f);
            JujutsuFxLights.Borrow(middle, brightness, 16f, 34f, 0.22f);
            JujutsuFxLights.Borrow(middle + Vector3.up * 4f, brightness, 10f, 26f, 0.3f);
        }

        /// <summary>
        /// Discards every lance and clears its slot; called from Open and again from OnDestroy.
        /// </summary>
        private void Douse()
        {
            if (lances == null)
            {
                return;
            }

            for (int i = 0; i < lances.Length; i++)
            {
                MahoragaFx.Discard(lances[i]);
                lances[i] = null;
            }
        }

        /// <summary>
        /// Stops the wheel and lets the sigil fade out. spent only matters in the opened branch of
        /// Update; before Burst, Update rewrites the wheel speed every frame.
        /// </summary>
        internal void Spend()
        {
            if (spin)
            {
                spin.DegreesPerSecond = 0f;
            }

            spent = true;
            JujutsuMotes.Burst(transform.position + Vector3.up * 0.9f, Vector3.up,
                MahoragaAssets.Brass, Reach * 0.4f, JujutsuMoteKind.Ember, 18);
        }

        /// <summary>
        /// Fractional part in [0, 1), negatives included; applied to multiples of fixed constants
        /// it gives spread-out per-index values, so the layout is the same on every build.
        /// </summary>
        private static float Frac(float value)
        {
            return value - Mathf.Floor(value);
        }

        /// <summary>
        /// Materials built by Take, destroyed in OnDestroy.
        /// </summary>
        private readonly List<Material> owned = new List<Material>();

        /// <summary>
        /// When shared is null, the primitive is asked for its own material and tinted with colour
        /// instead. In Unity, reading renderer.material makes a per-renderer copy.
        /// </summary>
        private GameObject Piece(PrimitiveType type, string name, Transform parent, Material shared, Color colour, bool shadows)
        {
            GameObject piece = type == PrimitiveType.Cube ? JujutsuPrimitives.Cube(name, Vector3.zero, !shared) : JujutsuPrimitives.Cylinder(name, Vector3.zero, !shared);
            piece.transform.SetParent(parent, false);
            Renderer visible = piece.GetComponent<Renderer>();
            if (visible)
            {
                if (shared)
                {
                    visible.sharedMaterial = shared;
                }
                else if (visible.material)
                {
                    visible.material.color = colour;
                }

                visible.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                visible.receiveShadows = shadows;
            }

            return piece;
        }

        /// <summary>
        /// Records each built material in owned; on failure it logs a warning and returns null,
        /// which Piece and Paint both handle.
        /// </summary>
        private Material Take(string name, Color colour)
        {
            Material material = JujutsuFxMaterials.CreateSurfaceMaterial(name, colour);
            if (material)
            {
                owned.Add(material);
            }
            else
            {
                Plugin.Log.LogWarning("cocoon: material build failed name=" + name + " fallback=primitive glow=off");
            }

            return material;
        }

        /// <summary>
        /// Releases what the cocoon created: its materials, the sigil shapes, any remaining lances
        /// and the plume.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < owned.Count; i++)
            {
                if (owned[i])
                {
                    Destroy(owned[i]);
                }
            }

            owned.Clear();
            MahoragaFx.Discard(sigil);
            MahoragaFx.Discard(sigilHaze);
            sigil = null;
            sigilHaze = null;
            Douse();
            JujutsuMotes.Stop(plume);
            plume = null;
        }
    }
}
