/*
 * Server-side damage sharing and ally marking for wheeled shikigami. Initialize hooks
 * HealthComponent.TakeDamage once. Share then lowers each eligible hit by the largest of two
 * reductions, the worn wheel's Absorb and Best over nearby living shikigami owned by a
 * player-controlled master. The damage is scaled just for the original call and restored
 * afterwards. Separately, each aura instance re-marks teammates within Radius with the Shelter
 * buff every PaintInterval. The nested Shelter component draws a periodic ground ring on every
 * machine.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // The Shelter passive: a defensive aura. A wheeled shikigami near an ally cuts
    // the damage that ally takes, and marks the allies it covers with the Shelter buff.

    internal sealed class MahoragaAura : MonoBehaviour
    {
        /// <summary>
        /// Compared as squared distance, so the range check is against 400.
        /// </summary>
        internal const float Radius = 20f;
        /// <summary>
        /// Example for the summoner: a cut of 0.6 gives 0.6 × 0.5 = 0.3, below the cap; a cut of
        /// 1.0 gives 0.5, capped to 0.4.
        /// </summary>
        internal const float SummonerShare = 0.50f;   // the owner's own body taking the hit
        internal const float SummonerCap = 0.40f;     // a set should not be able to zero a hit
        /// <summary>
        /// Example for an ally: a cut of 1.0 gives 0.25, capped to 0.2.
        /// </summary>
        internal const float AllyShare = 0.25f;       // anyone else on the team
        internal const float AllyCap = 0.20f;

        private const float PaintInterval = 0.5f;

        private CharacterBody body;
        private float nextPaint;

        // Once, not per number: these fire per hit and on every shikigami beside.
        private static bool hooked;
        /// <summary>
        /// Static, so only the first reduction across all instances is ever logged.
        /// </summary>
        private static bool reportedShare;

        /// <summary>
        /// Repeated calls are ignored, so the hook is added at most once.
        /// </summary>
        internal static void Initialize()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;
            On.RoR2.HealthComponent.TakeDamage += Share;
            Plugin.Log.LogInfo($"aura: armed radius={Radius:0}m scope=called-shikigami");
        }

        // Runs BEFORE the body takes the hit, scaling the damage down for the call
        // and restoring it afterwards.
        private static void Share(On.RoR2.HealthComponent.orig_TakeDamage original, HealthComponent self, DamageInfo damageInfo)
        {
            // All bypass cases pass the hit through untouched and skip threat recording. These
            // are: no living shikigami or worn wheel, running on a client, a null, rejected or
            // non-positive hit, or a missing health component or body.
            if (MahoragaAdaptation.Living.Count == 0 && MahoragaWornWheel.Living.Count == 0 ||
                !NetworkServer.active || damageInfo == null || damageInfo.rejected ||
                damageInfo.damage <= 0f || !self || !self.body)
            {
                original(self, damageInfo);
                return;
            }

            // Every hit is recorded as a threat, before the early return below.
            MahoragaThreats.Record(self.body, damageInfo);
            float wornShare = MahoragaWornWheel.Absorb(self.body, damageInfo);
            // The reductions do not stack; the larger wins. For example, worn 0.3 and aura 0.2
            // give 0.3.
            float share = Mathf.Max(wornShare, Best(self.body, damageInfo));
            // A shikigami victim always takes the scaled path, even at share 0, where the damage
            // is multiplied by 1.
            if (share <= 0f && !self.body.GetComponent<MahoragaAdaptation>())
            {
                original(self, damageInfo);
                return;
            }

            if (share > 0f && !reportedShare)
            {
                reportedShare = true;
                Plugin.Log.LogInfo(
                    (share <= wornShare ? "worn wheel: first share " : "aura: first share ") + $"reduction={share:P0} victim=" + self.body.GetDisplayName() + " once=true");
            }
            float incoming = damageInfo.damage;
            // Example: 100 incoming at share 0.3 means the original call sees 70.
            damageInfo.damage = incoming * (1f - share);
            try
            {
                original(self, damageInfo);
            }
            finally
            {
                // Restores the original amount even if the original call throws, so other handlers
                // reading damageInfo afterwards see the unreduced value.
                damageInfo.damage = incoming;
            }
        }

        // The most generous reduction any living, owned shikigami in range lends this victim.
        private static float Best(CharacterBody victim, DamageInfo damageInfo)
        {
            // Shikigami never receive shelter from one another.
            if (victim.GetComponent<MahoragaAdaptation>())
            {
                return 0f;
            }

            TeamIndex team = victim.teamComponent ? victim.teamComponent.teamIndex : TeamIndex.None;
            CharacterMaster summoner = victim.master;
            Vector3 at = victim.corePosition;
            float best = 0f;

            for (int i = 0; i < MahoragaAdaptation.Living.Count; i++)
            {
                MahoragaAdaptation shikigami = MahoragaAdaptation.Living[i];
                if (!shikigami)
                {
                    continue;
                }

                CharacterBody body = shikigami.GetComponent<CharacterBody>();
                if (!body || !body.healthComponent || !body.healthComponent.alive ||
                    !body.teamComponent || body.teamComponent.teamIndex != team)
                {
                    continue;
                }

                CharacterMaster owner = Owner(body);
                // Shikigami without a player-controlled owner, or farther than Radius from the
                // victim's core, lend nothing.
                if (!owner || (body.corePosition - at).sqrMagnitude > Radius * Radius)
                {
                    continue;
                }

                float cut = shikigami.ReductionFor(damageInfo);
                if (cut <= 0f)
                {
                    continue;
                }

                // The larger summoner rate and cap apply only when the victim's own master owns
                // this shikigami.
                bool summonerIsOwner = summoner && owner == summoner;
                float take = Mathf.Min(
                    summonerIsOwner ? SummonerCap : AllyCap,
                    cut * (summonerIsOwner ? SummonerShare : AllyShare));
                if (take > best)
                {
                    best = take;
                }
            }

            return best;
        }

        private static CharacterMaster Owner(CharacterBody shikigami)
        {
            CharacterMaster master = shikigami.master;
            CharacterMaster owner = master && master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            if (!owner)
            {
                return null;
            }
            // Returns null for owners that are not player-controlled masters.
            return owner.GetComponent<PlayerCharacterMasterController>() ? owner : null;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            // Shelter is added before the server check, so the ring visual runs on clients too
            // while the aura logic below is server-only.
            if (!GetComponent<Shelter>())
            {
                gameObject.AddComponent<Shelter>();
            }
            if (!NetworkServer.active)
            {
                enabled = false;
            }
        }

        private void FixedUpdate()
        {
            if (Time.fixedTime < nextPaint)
            {
                return;
            }
            nextPaint = Time.fixedTime + PaintInterval;

            Refresh();
        }

        // Which living bodies currently stand inside the aura carry the Shelter buff.
        // Written as set-all-off-then-on-the-in-range-ones on purpose. The buff has no
        // timer of its own — it ends only when this runs over a body — so "clearing"
        // is the expiry path, not an edge case to be careful with.
        private readonly List<CharacterBody> sheltered = new List<CharacterBody>();
        private readonly List<CharacterBody> covered = new List<CharacterBody>();

        private void Refresh()
        {
            // When not lending, covered stays empty and the loop below strips the buff from
            // everyone previously marked.
            bool lending = body && body.healthComponent && body.healthComponent.alive
                && MahoragaBuffs.Shelter
                && Owner(body) && MahoragaAdaptation.TurnsOf(body) > 0;

            covered.Clear();
            if (lending)
            {
                TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
                Vector3 at = body.corePosition;
                foreach (TeamComponent mate in TeamComponent.GetTeamMembers(team))
                {
                    if (!mate)
                    {
                        continue;
                    }
                    CharacterBody other = mate.body;
                    // Excludes itself, any other shikigami and teammates outside Radius.
                    if (!other || other == body || other.GetComponent<MahoragaAdaptation>() || (other.corePosition - at).sqrMagnitude > Radius * Radius)
                    {
                        continue;
                    }
                    covered.Add(other);
                }
            }

            for (int i = 0; i < sheltered.Count; i++)
            {
                CharacterBody previous = sheltered[i];
                // Only bodies that dropped out are cleared; the ones still covered are set to 1
                // again below, so the buff does not blink off and on.
                if (previous && !covered.Contains(previous) && MahoragaBuffs.Shelter)
                {
                    previous.SetBuffCount(MahoragaBuffs.Shelter.buffIndex, 0);
                }
            }
            sheltered.Clear();

            for (int i = 0; i < covered.Count; i++)
            {
                CharacterBody other = covered[i];
                // MahoragaBuffs.Shelter is known non-null here, because covered is only filled
                // when lending checked it.
                other.SetBuffCount(MahoragaBuffs.Shelter.buffIndex, 1);
                sheltered.Add(other);
            }
        }

        private void Unmark()
        {
            for (int i = 0; i < sheltered.Count; i++)
            {
                CharacterBody other = sheltered[i];
                if (other && MahoragaBuffs.Shelter)
                {
                    other.SetBuffCount(MahoragaBuffs.Shelter.buffIndex, 0);
                }
            }
            sheltered.Clear();
        }

        /// <summary>
        /// Removes every buff this aura placed when it is disabled or destroyed, since the buff
        /// would otherwise stay forever.
        /// </summary>
        private void OnDisable()
        {
            if (NetworkServer.active)
            {
                Unmark();
            }
        }

        // == Shelter: the lending shikigami's ground ring ==
        private sealed class Shelter : MonoBehaviour
        {
            /// <summary>
            /// Seconds between pulse starts; PulseLife is how long each ring animates.
            /// </summary>
            private const float Interval = 2.5f;
            private const float PulseLife = 1.1f;

            private CharacterBody body;
            private JujutsuGroundField field;
            private Func<float, float> lift;
            private float reach;
            private float nextAt;

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
                // The delegate is created once and reused by every ring rebuild.
                lift = Lift;
                // Staggers the first pulse by a random 0.4 to 2.5 s.
                nextAt = Time.time + UnityEngine.Random.Range(0.4f, Interval);
            }

            private void Update()
            {
                if (Time.time < nextAt || !Lending())
                {
                    return;
                }
                nextAt = Time.time + Interval;

                try
                {
                    Pulse();
                }
                catch (Exception e)
                {
                    // After any exception in a pulse, this component stops pulsing for good.
                    enabled = false;
                    MahoragaFx.Fail("Mahoraga's shelter ring", e);
                }
            }

            private bool Lending()
            {
                // Unlike Refresh, this check uses the Player team, not a player-controlled owner.
                if (!body || !body.healthComponent || !body.healthComponent.alive ||
                    !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player)
                {
                    return false;
                }
                return MahoragaAdaptation.TurnsOf(body) > 0;
            }

            private void Pulse()
            {
                Vector3 at = body.footPosition;
                // Stored in a field so Lift can read the current ground sample.
                field = JujutsuGroundField.Sample(at, Radius, 20, 3);
                if (!field.HasFloor)
                {
                    return;
                }

                // Example: 3 turns give wound 0.5. Six or more turns clamp it to 1, for a peak of
                // 0.3 + 0.55 = 0.85.
                float wound = Mathf.Clamp01(MahoragaAdaptation.TurnsOf(body) / 6f);
                MahoragaFx.Piece front = MahoragaFx.Shape("MahoragaShelterPulse", at, Quaternion.identity,
                    MahoragaFx.Brass, JujutsuFxLayer.Haze, 1.2f, JujutsuFxTextures.Streak);
                if (front == null)
                {
                    return;
                }

                int seed = MahoragaFx.Seed(at);
                float peak = 0.3f + 0.55f * JujutsuEase.OutQuint(wound);
                JujutsuFxSequence.Run(PulseLife).While(t =>
                {
                    if (!front.Alive)
                    {
                        return;
                    }
                    // The ring expands to the sampled field radius, its width narrowing from 10%
                    // to 3% of that radius. Its brightness fades by 1 − InQuad(t).
                    reach = Mathf.Max(0.1f, field.Radius * JujutsuEase.OutExpo(t));
                    float width = field.Radius * Mathf.Lerp(0.1f, 0.03f, JujutsuEase.OutCubic(t));
                    JujutsuFxMesh.Ring(front.Mesh,
                        Mathf.Max(0.02f, reach - width),
                        Mathf.Max(0.04f, reach + width * 0.4f),
                        MahoragaFx.RingInner, MahoragaFx.RingMiddle, MahoragaFx.RingOuter,
                        56, 0.35f, seed, lift);
                    front.Envelope(peak * (1f - JujutsuEase.InQuad(t)));
                });
            }

            // Height of the ground under the ring at this angle, relative to the centre.
            private float Lift(float angle)
            {
                // Returns 0 before any ground has been sampled.
                if (field != null)
                {
                    return field.PointAt(angle, reach, 0.06f).y - field.Centre.y;
                }
                return 0f;
            }
        }
    }
}
