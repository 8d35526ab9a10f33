/*
 * Launch fans out a volley of spheres from a held ring around the origin. Each physics tick,
 * FixedUpdate refreshes one shared list of enemy bodies on a timer, then steps every sphere
 * through Advance. Advance ages, retargets, steers and moves the sphere, and hands it to Burst on
 * timeout, a wall or enemy contact. Burst drops the sphere's visuals, damages enemies in
 * BurstRadius only on the server, and plays the ring on every machine. Spheres live as structs in
 * one list that is copied, advanced by ref and written back; OnDisable drops them all without
 * detonating.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Reversal Red's expanded shape: a burst of separate crimson spheres that
    // chase nearby enemies and detonate into a ring wherever they arrive.
    // Damage is the reversal's blast scaled by SwarmTotalShare and split
    // evenly over the spheres. Server damage is paid by the body that owns
    // the burst.
    internal sealed class RedSwarmController : MonoBehaviour
    {
        /// <summary>
        /// A value type, so a copy taken from the list must be written back after changes; Flying
        /// turning false is what gets a sphere removed in FixedUpdate.
        /// </summary>
        private struct Sphere
        {
            internal Vector3 Position, Heading;
            internal HealthComponent Target;
            internal GojoFlare Flare;
            internal TrailRenderer Wake;
            internal float Age;
            internal int Seed;
            internal float Damage;
            internal bool Crit;
            internal bool Flying;
        }

        internal const int SwarmSize = 6;
        /// <summary>
        /// With a blast of 10 damage, each of the 6 spheres carries 10 * 1.5 / 6 = 2.5.
        /// </summary>
        internal const float SwarmTotalShare = 1.5f;
        internal const float BurstRadius = 4.2f;
        internal const float SeekRange = 70f;
        internal const float Life = 3.2f;
        /// <summary>
        /// SeekDelay also sets the speed ramp: at age 0.09 s a sphere moves at Lerp(24, 48, 0.5) =
        /// 36 units per second.
        /// </summary>
        const float LaunchSpeed = 24f, CruiseSpeed = 48f, SeekDelay = 0.18f, CloseSeekRange = 12f;
        /// <summary>
        /// Turning quickens near the target: at 4 m, closeness is 1 - 4/16 = 0.75, so turn = 320 *
        /// Lerp(1, 4, 0.75) = 1040 degrees per second.
        /// </summary>
        const float FanDegrees = 38f, TurnDegreesPerSecond = 320f, CloseTurnScale = 4f, CloseTurnRange = 16f;
        const float ContactRadius = 1.7f, RetargetInterval = 0.3f;
        const float BurstWeight = 0.24f, Shove = 780f;
        // The lap each sphere flies while held, before a release turns it loose.
        internal const float HoldTurnDegreesPerSecond = 130f;
        const float HoldRing = 0.95f, HoldRingCharged = 2.1f;
        const float HoldLift = 0.2f, HoldLiftCharged = 0.55f;
        /// <summary>
        /// Caps the list across launches: with 12 spheres still flying, a new Launch adds only 2.
        /// </summary>
        const int MaximumInFlight = 14;
        /// <summary>
        /// Spreads the spheres 360/6 = 60 degrees apart on a lap that turns with time, and bobs
        /// them with sin(2 * angle), twice per lap. At charge 0.5 the ring is 1.525 and the lift
        /// 0.375. Launch uses it for each sphere's starting point.
        /// </summary>
        internal static Vector3 HoldOffset(int index, float charge, float now)
        {
            float ring = Mathf.Lerp(HoldRing, HoldRingCharged, charge);
            float lift = Mathf.Lerp(HoldLift, HoldLiftCharged, charge);
            float angle = (now * HoldTurnDegreesPerSecond + 360f / SwarmSize * index) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(angle) * ring,
                Mathf.Sin(angle * 2f) * lift,
                Mathf.Sin(angle) * ring);
        }
        const float TurnPenalty = 2f, ClaimPenalty = 2.2f;

        /// <summary>
        /// Owns every live sphere; entries leave only through FixedUpdate removal or ClearAll.
        /// </summary>
        readonly List<Sphere> spheres = new List<Sphere>(12);
        /// <summary>
        /// Shared by all spheres and pruned of dead bodies in TakeTarget between refreshes.
        /// </summary>
        readonly List<HealthComponent> candidates = new List<HealthComponent>(16);
        /// <summary>
        /// Reused by each burst and cleared first, then passed to FindEnemyHealth.
        /// </summary>
        readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        CharacterBody body;
        /// <summary>
        /// Far in the past, so the first RefreshCandidates call always runs.
        /// </summary>
        float candidatesAt = -999f;
        /// <summary>
        /// Static, so a failed trail build warns once for all controllers.
        /// </summary>
        static bool wakeFailureLogged;
        void Awake() { body = GetComponent<CharacterBody>(); }

        internal void Launch(Vector3 origin, Vector3 aim, float ownerDamageStat, bool isCrit, float charge)
        {
            // Clamped so the damage and ring lerps stay between their end values.
            charge = Mathf.Clamp01(charge);
            // A relaunch re-reads the chase field rather than coasting on the
            // last read.
            candidatesAt = -999f;
            // Charge scales the blast from 1x to 3x: with a damage stat of 12, RedDamage 2 and
            // charge 0.5, blastDamage = 12 * 2 * 2 = 48.
            float blastDamage = ownerDamageStat * JujutsuConfig.RedDamage.Value * Mathf.Lerp(1f, 3f, charge);
            float perSphere = blastDamage * SwarmTotalShare / SwarmSize;
            Vector3 axis = GojoFx.Axis(aim, Vector3.forward);
            // A direction perpendicular to the aim, rotated about the aim for each sphere to open
            // the fan.
            Vector3 side = Vector3.Cross(axis, GojoFx.Steady(axis)).normalized;
            float bloom = Mathf.Tan(FanDegrees * Mathf.Deg2Rad);
            float now = Time.time;
            for (int i = 0; i < SwarmSize && spheres.Count < MaximumInFlight; i++)
            {
                Vector3 point = HoldOffset(i, charge, now);
                Vector3 step = (Quaternion.AngleAxis(360f / SwarmSize * i, axis) * side
                    + Vector3.up) * bloom;
                Sphere sphere = new Sphere
                {
                    Position = origin + point,
                    Heading = GojoFx.Axis(axis + step, axis),
                    Target = null,
                    Age = 0f,
                    Seed = GojoFx.Seed(origin) + i * 137,
                    Damage = perSphere,
                    Crit = isCrit,
                    Flying = true
                };
                BuildSphereVisuals(ref sphere, i);
                spheres.Add(sphere);
            }
            JujutsuSfxAssets.PlayHeavyWhoosh(origin);
        }

        void FixedUpdate()
        {
            // An idle controller skips the enemy search entirely.
            if (spheres.Count == 0)
                return;
            RefreshCandidates();
            float step = Time.fixedDeltaTime;
            // Walks backwards so RemoveAt does not skip the next sphere.
            for (int i = spheres.Count - 1; i >= 0; i--)
            {
                Sphere sphere = spheres[i];
                Advance(ref sphere, step);
                if (sphere.Flying)
                    spheres[i] = sphere;
                else
                    spheres.RemoveAt(i);
            }
        }

        void Advance(ref Sphere sphere, float step)
        {
            sphere.Age += step;
            // Every sphere detonates in place by Life seconds, even with no target or contact.
            if (sphere.Age >= Life)
            {
                Burst(ref sphere);
                return;
            }
            // A destroyed, dead or bodyless target is replaced from the shared candidates, and the
            // result may be null.
            if (!sphere.Target || !sphere.Target.alive || !sphere.Target.body)
                sphere.Target = TakeTarget(sphere.Position, sphere.Heading);
            // Homing waits out SeekDelay so the fan opens first, unless the target is already
            // within CloseSeekRange.
            if (sphere.Target && sphere.Target.body
                && (sphere.Age >= SeekDelay || Vector3.Distance(sphere.Position, sphere.Target.body.corePosition) < CloseSeekRange))
            {
                Vector3 to = sphere.Target.body.corePosition - sphere.Position;
                float distance = to.magnitude;
                // Skips steering at near-zero distance, where to / distance would blow up.
                if (distance > 0.1f)
                {
                    float closeness = 1f - Mathf.Clamp01(distance / CloseTurnRange);
                    float turn = TurnDegreesPerSecond * Mathf.Lerp(1f, CloseTurnScale, closeness);
                    // A max magnitude delta of 0 keeps the heading unit length.
                    sphere.Heading = Vector3.RotateTowards(sphere.Heading, to / distance,
                        turn * Mathf.Deg2Rad * step, 0f).normalized;
                }
            }
            float speed = Mathf.Lerp(LaunchSpeed, CruiseSpeed, Mathf.Clamp01(sphere.Age / SeekDelay));
            Vector3 before = sphere.Position;
            Vector3 stepped = sphere.Position + sphere.Heading * (speed * step);
            // Only a world hit whose normal faces against the heading counts, so a surface struck
            // from its back side is flown through.
            bool wall = Physics.Linecast(before, stepped, out RaycastHit hit, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)
                && Vector3.Dot(hit.normal, sphere.Heading) < 0f;
            // Stops 0.15 off the surface along its normal rather than on it.
            sphere.Position = wall ? hit.point + hit.normal * 0.15f : stepped;
            bool touched = false;
            // Enemy contact is tested only when no wall was hit, along the segment just flown, and
            // moves the sphere to the impact point.
            if (!wall && GojoDamageUtility.TouchesEnemy(Team(), before, sphere.Position, ContactRadius, out Vector3 impact))
            {
                sphere.Position = impact;
                touched = true;
            }
            // Visuals follow the final position before Burst can drop them.
            DriveSphereVisuals(ref sphere);
            if (wall || touched)
                Burst(ref sphere);
        }

        // The swarm's shared picture of the field, read a few times a second
        // rather than one gather per sphere per fixed tick.
        void RefreshCandidates()
        {
            // Runs at most once per RetargetInterval. Without a body nothing is searched and the
            // old list stays.
            if (Time.time - candidatesAt < RetargetInterval || !body)
                return;
            candidatesAt = Time.time;
            candidates.Clear();
            // Every non-neutral team except the owner's.
            TeamMask mask = TeamMask.allButNeutral;
            mask.RemoveTeam(Team());
            BullseyeSearch search = new BullseyeSearch
            {
                searchOrigin = body.corePosition,
                searchDirection = body.transform.forward,
                maxDistanceFilter = SeekRange,
                maxAngleFilter = 180f,
                teamMaskFilter = mask,
                filterByLoS = false,
                sortMode = BullseyeSearch.SortMode.Distance
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            foreach (HurtBox box in search.GetResults())
            {
                HealthComponent health = box ? box.healthComponent : null;
                // Several hurt boxes can share one HealthComponent, so duplicates are skipped, and
                // the list stops at 12 bodies.
                if (health && health.alive && health.body && !candidates.Contains(health))
                {
                    candidates.Add(health);
                    if (candidates.Count >= 12)
                        break;
                }
            }
        }

        HealthComponent TakeTarget(Vector3 from, Vector3 heading)
        {
            // Prunes backwards, dropping bodies that died or vanished since the last refresh.
            for (int i = candidates.Count - 1; i >= 0; i--)
            {
                HealthComponent candidate = candidates[i];
                if (!candidate || !candidate.alive || !candidate.body)
                    candidates.RemoveAt(i);
            }
            HealthComponent best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                HealthComponent candidate = candidates[i];
                Vector3 toBody = candidate.body.corePosition - from;
                float distance = toBody.magnitude;
                // along is the cosine between heading and body: 1 straight ahead, -1 behind.
                float along = distance > 0.01f ? Vector3.Dot(heading, toBody / distance) : 1f;
                // A body off the current heading counts as further away.
                float score = Mathf.Max(0.5f, distance) * (1f + TurnPenalty * (1f - along) * 0.5f);
                // A body another sphere is already chasing scores worse, so the
                // swarm spreads over the field.
                if (AlreadyChased(candidate))
                    score *= ClaimPenalty;
                // At 10 m, a body ahead scores 10, one to the side 10 * 2 = 20, and one behind 10
                // * 3 = 30. A claimed body ahead scores 22, so the side body wins.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
            return best;
        }

        bool AlreadyChased(HealthComponent candidate)
        {
            for (int i = 0; i < spheres.Count; i++)
                if (spheres[i].Flying && spheres[i].Target == candidate)
                    return true;
            return false;
        }

        TeamIndex Team()
        {
            // Without a body or team component the team is None, which the search mask and damage
            // helpers then see.
            return body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
        }

        void Burst(ref Sphere sphere)
        {
            // Marks the sphere for removal, so a sphere bursts once.
            sphere.Flying = false;
            Vector3 at = sphere.Position;
            int seed = sphere.Seed;
            float damage = sphere.Damage;
            bool isCrit = sphere.Crit;
            DropSphereVisuals(ref sphere);
            // Damage is server-only; the burst visual below plays everywhere.
            if (NetworkServer.active)
                DamageServer(at, damage, isCrit);
            ShowBurst(at, seed);
        }

        void DamageServer(Vector3 at, float damage, bool isCrit)
        {
            // With no owning body there is no damage.
            if (!body)
                return;
            victims.Clear();
            int count = GojoDamageUtility.OverlapEnemiesNonAlloc(at, BurstRadius, out Collider[] hits);
            TeamIndex team = Team();
            int hurt = 0;
            for (int i = 0; i < count; i++)
            {
                HealthComponent health = GojoDamageUtility.FindEnemyHealth(hits[i], team, victims);
                if (!health)
                    continue;
                Vector3 direction = health.body.corePosition - at;
                // Each victim is shoved away from the burst centre with force Shove.
                GojoDamageUtility.ApplyDamage(gameObject, health, damage,
                    GojoFx.Axis(direction, Vector3.up) * Shove, isCrit,
                    0.6f, DamageTypeCombo.GenericSecondary, DamageColorIndex.Default, GojoAssets.Red);
                hurt++;
            }
            GojoDamageUtility.ReportSilentPass("Reversal Red swarm", count, hurt, damage, at);
        }

        void BuildSphereVisuals(ref Sphere sphere, int index)
        {
            // Each flare gets an index suffix in its name.
            sphere.Flare = GojoFx.Flare("GojoRedSwarmFlare" + index, sphere.Position, GojoAssets.Red,
                3.7f, 110f, GojoFxLook.Orb, true);
            sphere.Wake = BuildWake(sphere.Position, index);
            DriveSphereVisuals(ref sphere);
        }

        TrailRenderer BuildWake(Vector3 at, int index)
        {
            GameObject wakeObject = null;
            try
            {
                wakeObject = new GameObject("GojoRedSwarmWake" + index);
                wakeObject.transform.position = at;
                // The wake is set to be destroyed after 4 s, longer than Life, so an undropped
                // wake still goes and a dropped one has time to fade.
                Object.Destroy(wakeObject, 4f);
                TrailRenderer wake = wakeObject.AddComponent<TrailRenderer>();
                JujutsuFxMaterials.PrepareRenderer(wake);
                wake.time = 0.22f;
                wake.minVertexDistance = 0.12f;
                wake.numCornerVertices = 2;
                wake.numCapVertices = 2;
                // Kept off while the sphere flies; DropSphereVisuals turns it on.
                wake.autodestruct = false;
                wake.textureMode = LineTextureMode.Stretch;
                wake.alignment = LineAlignment.View;
                wake.widthMultiplier = 0.55f;
                // The trail's alpha fades from full at the head to zero at the tail, and the
                // material supplies the red.
                wake.startColor = new Color(1f, 1f, 1f, 1f);
                wake.endColor = new Color(1f, 1f, 1f, 0f);
                Color visible = GojoAssets.Red;
                visible.a = 1f;
                GojoEffectVisual.Skin skin = GojoEffectVisual.BuildSkin("matGojoRedSwarmWake" + index, visible,
                    JujutsuFxLayer.Body, JujutsuFxTextures.Streak);
                wake.sharedMaterial = skin.Material;
                JujutsuFxMaterials.Claim(wakeObject, skin.Material);
                return wake;
            }
            catch (System.Exception exception)
            {
                // Any failure destroys the half-built object and returns null; the sphere flies on
                // without a trail, which DriveSphereVisuals and DropSphereVisuals allow.
                if (wakeObject)
                    Object.Destroy(wakeObject);
                if (!wakeFailureLogged)
                {
                    wakeFailureLogged = true;
                    Plugin.Log?.LogWarning("red swarm: wake build failed trails=off volley=ok "
                        + $"ex={exception}");
                }
                return null;
            }
        }

        void DriveSphereVisuals(ref Sphere sphere)
        {
            // The flare may be null, so each call is guarded.
            sphere.Flare?.Place(sphere.Position);
            sphere.Flare?.Set(1.55f, JujutsuEase.FlickerScaled(Time.time, 0.85f, 14f));
            if (sphere.Wake)
                sphere.Wake.transform.position = sphere.Position;
        }

        void DropSphereVisuals(ref Sphere sphere)
        {
            sphere.Flare?.Dismiss();
            sphere.Flare = null;
            if (sphere.Wake)
            {
                // Stops new trail points, and lets the renderer destroy its object once the trail
                // left behind has faded.
                sphere.Wake.autodestruct = true;
                sphere.Wake.emitting = false;
                sphere.Wake = null;
            }
        }

        void ShowBurst(Vector3 at, int seed)
        {
            Color crimson = GojoAssets.Red;
            int segments = GojoFx.Segments(BurstRadius);
            JujutsuImpact.Detonate(at, crimson, BurstRadius, BurstWeight, true);
            GojoShape front = GojoFx.Shape("GojoRedSwarmBurst", at, Quaternion.identity, crimson, JujutsuFxLayer.Core, 0.34f);
            // Without a shape only the Detonate effect shows.
            if (front == null)
                return;
            const float baseRim = 0.24f;
            // Over 0.34 s the ring grows to 4.2 with OutExpo while its rim thins from 4.2 * 0.24 =
            // 1.008 to 4.2 * 0.05 = 0.21.
            JujutsuFxSequence.Run(0.34f)
                .While(t =>
                {
                    float eased = JujutsuEase.OutExpo(t);
                    GojoFx.FaceCamera(front, at);
                    GojoFx.Ring(front, BurstRadius * eased, BurstRadius * Mathf.Lerp(baseRim, 0.05f, JujutsuEase.OutCubic(t)), segments, seed);
                    front.Envelope(JujutsuEase.Snap(t, 0.14f));
                })
                .Then(() => front.Dismiss());
        }

        /// <summary>
        /// Drops visuals and forgets targets without bursting, so no damage or ring is produced.
        /// </summary>
        void ClearAll()
        {
            for (int i = 0; i < spheres.Count; i++)
            {
                Sphere sphere = spheres[i];
                sphere.Flying = false;
                DropSphereVisuals(ref sphere);
                sphere.Target = null;
                spheres[i] = sphere;
            }
            spheres.Clear();
            candidates.Clear();
        }

        void OnDisable() { ClearAll(); }
    }
}
