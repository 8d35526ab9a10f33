using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Gojo's held-open Infinity: a shell around him that slows the movement of
    // enemies inside it, the more the closer they stand.
    //
    //   * WHERE THE SLOW LIVES. Locomotion and acceleration are recomputed from
    //     scratch in CharacterBody.RecalculateStats. Dividing in an On hook after
    //     the recalc therefore holds until the next recompute, with nothing to
    //     restore on exit. Bodies are marked dirty so the slow fades once they
    //     leave the field.
    //   * STACKING. Only the strongest field acts on a body; a second field does
    //     not deepen the slow. At the centre a body moves at ContactSpeedFraction.
    //   * AUTHORITY. CharacterBody.RecalculateStats runs on every machine, so the
    //     slow needs no network traffic to stay consistent.
    internal sealed class InfinityFieldController : MonoBehaviour
    {
        internal const float Radius = 16f;
        // The strength at the centre (0 at the edge).
        internal const float ContactStrength = 1.5f;
        /// <summary>
        /// Discovery and the sweep run at most every 0.1 s of fixed time, not every fixed step.
        /// </summary>
        private const float TickInterval = 0.1f;

        private static bool hooked;
        private static readonly List<InfinityFieldController> live =
            new List<InfinityFieldController>();
        // Bodies the hook has slowed and the sweep still has to watch.
        private static readonly HashSet<CharacterBody> slowed = new HashSet<CharacterBody>();
        private static readonly List<CharacterBody> sweepScratch = new List<CharacterBody>();
        // Per-field set used while resolving overlaps to health components.
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        /// <summary>
        /// Static and compared with fixedTime, so all fields together walk the slowed set once per
        /// fixed tick.
        /// </summary>
        private static float sweptAt = -1f;

        // Speed fraction at the centre: 1 / (1 + ContactStrength) = 40%.
        internal static float ContactSpeedFraction { get { return 1f / (1f + ContactStrength); } }

        // Adaptation turns after which the field no longer slows that body.
        internal const int TurnsThroughInfinity = 3;

        // Clients recompute stats locally too, so this line is logged only once.
        private static bool reportedThrough;

        internal static void Initialize()
        {
            if (hooked) return;
            hooked = true;
            On.RoR2.CharacterBody.RecalculateStats += AddInfinity;
            Plugin.Log.LogInfo("infinity: hook installed edge="
                + Radius.ToString("0.#") + "m contactSpeed="
                + (ContactSpeedFraction * 100f).ToString("0")
                + "% mode=speedMultiplier");
        }

        private CharacterBody body;
        private float tickStopwatch;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        private void OnEnable() { live.Add(this); }

        private void OnDisable()
        {
            // Forced, so bodies are dirtied right away even if a sweep already ran this tick.
            live.Remove(this);
            // Lift the slow from bodies no field holds any more.
            Sweep(true);
        }

        private bool Standing
        {
            get { return body && body.healthComponent && body.healthComponent.alive; }
        }

        private void FixedUpdate()
        {
            tickStopwatch += Time.fixedDeltaTime;
            if (tickStopwatch < TickInterval) return;
            tickStopwatch = 0f;

            // A dead caster stops discovering but keeps sweeping, so bodies it slowed get
            // released.
            if (Standing) Discover();
            Sweep(false);
        }

        // Mark every enemy near the field dirty so its stats are recomputed with
        // the current strength, and count those inside for the verbose log.
        private void Discover()
        {
            Vector3 centre = body.corePosition;
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;

            int found = States.GojoDamageUtility.OverlapEnemiesNonAlloc(centre, Radius, out Collider[] raw);
            // Cleared before and after, so de-duplication covers this tick only and holds no
            // references between ticks.
            victims.Clear();
            int inside = 0;
            float nearest = float.MaxValue;

            for (int i = 0; i < found; i++)
            {
                HealthComponent health = States.GojoDamageUtility.FindEnemyHealth(raw[i], team, victims);
                if (!health || !health.body) continue;

                // Dirtied before the radius check: the overlap is by collider and the check is by
                // core position, so bodies just outside also recompute and drop their slow.
                health.body.MarkAllStatsDirty();
                float distance = Vector3.Distance(health.body.corePosition, centre);
                if (distance >= Radius) continue;

                inside++;
                if (distance < nearest) nearest = distance;
            }
            victims.Clear();

            if (inside > 0 && JujutsuLog.Verbose)
                Plugin.Log.LogDetail("infinity: holding count=" + inside
                    + " radius=" + Radius.ToString("0")
                    + "m nearest=" + nearest.ToString("0.0")
                    + "m speed=" + (100f / (1f + StrengthAt(nearest))).ToString("0")
                    + "% slowed=" + slowed.Count);
        }

        private static void Sweep(bool force)
        {
            if (slowed.Count == 0) return;
            // The set collects during every recalculation. Walk it once per fixed tick.
            if (!force && sweptAt == Time.fixedTime) return;
            sweptAt = Time.fixedTime;

            sweepScratch.Clear();

            // Removals are collected in sweepScratch because the set cannot change while it is
            // being enumerated.
            foreach (CharacterBody victim in slowed)
            {
                if (!victim)
                {
                    sweepScratch.Add(victim);
                    continue;
                }

                victim.MarkAllStatsDirty();
                // A body is removed only after one more dirty mark, so its final recompute runs
                // without the slow.
                if (StrengthOn(victim) <= 0f) sweepScratch.Add(victim);
            }

            for (int i = 0; i < sweepScratch.Count; i++)
            {
                slowed.Remove(sweepScratch[i]);
            }
            sweepScratch.Clear();
        }

        // Zero at the field's own edge, ContactStrength at the centre, linear between.
        internal static float StrengthAt(float distance)
        {
            if (distance >= Radius) return 0f;
            // Negative distances count as the centre. At 8 m: 1.5 × (1 − 8/16) = 0.75, so speed is
            // divided by 1.75, about 57%.
            return ContactStrength * (1f - Mathf.Max(0f, distance) / Radius);
        }

        // How much of the field still holds a body whose adaptation table has
        // counted turns against this owner: full at none, 0.7 per turn, then none.
        private static float Unlearned(MahoragaAdaptation table, CharacterBody owner)
        {
            int turns = table.TurnsAgainst(owner.bodyIndex);
            if (turns <= 0) return 1f;
            if (turns >= TurnsThroughInfinity)
            {
                if (!reportedThrough)
                {
                    reportedThrough = true;
                    Plugin.Log.LogInfo("Mahoraga through Infinity: turns=" + turns
                        + " against=" + owner.GetDisplayName() + " slow=off");
                }
                return 0f;
            }
            // One turn leaves 0.7 of the strength, two leave 0.49, and from TurnsThroughInfinity
            // on it is zero.
            return Mathf.Pow(0.7f, turns);
        }

        // Strongest Infinity field acting on this body this frame. A field never
        // acts on its own caster or on the caster's team.
        internal static float StrengthOn(CharacterBody victim)
        {
            float strength = 0f;

            RoR2.TeamIndex victimTeam = victim.teamComponent
                ? victim.teamComponent.teamIndex : RoR2.TeamIndex.None;
            MahoragaAdaptation table = null;
            bool tableSearched = false;

            for (int i = 0; i < live.Count; i++)
            {
                InfinityFieldController field = live[i];
                if (!field || !field.Standing || field.body == victim) continue;
                // Same-team exemption needs team components on both bodies; a victim without one
                // is always affected.
                if (!(victim.teamComponent && field.body.teamComponent
                    && victimTeam == field.body.teamComponent.teamIndex))
                {
                    float measured = StrengthAt(
                        Vector3.Distance(victim.corePosition, field.body.corePosition));
                    // The adaptation table is looked up at most once per call, and only when a
                    // field actually reaches the body while a Mahoraga lives.
                    if (measured > 0f && MahoragaAdaptation.Living.Count > 0)
                    {
                        if (!tableSearched)
                        {
                            tableSearched = true;
                            table = MahoragaAdaptation.TableOf(victim);
                        }
                        if (table) measured *= Unlearned(table, field.body);
                    }
                    if (measured > strength) strength = measured;
                }
            }
            return strength;
        }

        private static void AddInfinity(On.RoR2.CharacterBody.orig_RecalculateStats original,
                                        CharacterBody self)
        {
            // The original recompute runs first, so the division applies to freshly computed
            // values and never compounds.
            original.Invoke(self);

            if (live.Count == 0 || !self) return;

            float strength = StrengthOn(self);
            if (strength <= 0f) return;

            // Divide, so the slow eases off smoothly toward the edge. A rooted
            // body has nothing to divide and simply stays put.
            float factor = 1f + strength;

            self.moveSpeed /= factor;
            // Acceleration is divided only while there is speed to scale.
            if (self.moveSpeed > 0f) self.acceleration /= factor;
            // Recorded so the sweep can mark the body dirty once it leaves.
            slowed.Add(self);
        }
    }
}
