using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Shared attack-frame roll: a blow that actually lands can connect at 2.5 times its normal
    // force, with the game's sure-proc effect and the Black Flash burst. Each survivor wires it
    // through this class rather than growing their own copy: the chance and the force stay one
    // constant.
    internal static class BlackFlash
    {
        // The base chance in percent; callers scale it, and the zone triples it.
        internal const float Chance = 1f;

        // The frame's force, applied to the blow's damage.
        internal const float Multiplier = 2.5f;

        // The proc a flashed blow carries in its proc chain mask.
        private const ProcType FlashProc = (ProcType)26;

        /// <summary>
        /// Each log line is written once per process.
        /// </summary>
        private static bool loggedZoneRoll;
        private static bool loggedSureProc;
        private static bool loggedCertain;

        // The attacker of the blow being applied right now inside a HostBlow scope.
        internal static GameObject HostBlowAttacker;

        // A landed flash carries the flash proc in its mask; a missed one carries an empty mask.
        internal static ProcChainMask SureProcMask(bool landed)
        {
            ProcChainMask mask = new ProcChainMask();
            if (landed) mask.AddProc(FlashProc);
            return mask;
        }

        // Scopes a flashed blow: damage dealt by that attacker inside the scope is marked.
        internal static HostBlowScope HostBlow(CharacterBody attacker, bool flashed)
        {
            // A missed blow or missing attacker scopes null. Inside it nothing is marked, even if
            // an enclosing scope was flashed.
            return new HostBlowScope(flashed && attacker ? attacker.gameObject : null);
        }

        internal readonly struct HostBlowScope : System.IDisposable
        {
            private readonly GameObject outer;
            /// <summary>
            /// Saves the enclosing attacker and restores it on Dispose, so scopes nest when used
            /// with using.
            /// </summary>
            internal HostBlowScope(GameObject attacker) { outer = HostBlowAttacker; HostBlowAttacker = attacker; }
            public void Dispose() { HostBlowAttacker = outer; }
        }

        internal static void MarkHostBlow(DamageInfo damageInfo)
        {
            // Matches by reference, so damage from any other attacker inside the scope is left
            // alone.
            if (HostBlowAttacker && damageInfo != null && ReferenceEquals(damageInfo.attacker, HostBlowAttacker))
            {
                damageInfo.procChainMask.AddProc(FlashProc);
            }
        }

        internal readonly struct Prepared
        {
            /// <summary>
            /// A missed roll carries multiplier 1, so callers can multiply without checking Landed.
            /// </summary>
            internal Prepared(bool landed, float multiplier) { Landed = landed; Multiplier = multiplier; }
            internal bool Landed { get; }
            internal float Multiplier { get; }
            internal ProcChainMask ProcMask => SureProcMask(Landed);
        }

        // A named blow's full beat: the burst, the sounds and that survivor's line, then the landing.
        internal static void Strike(CharacterBody body, Vector3 point, string character)
        {
            Land(point, character);
            Landed(body, point);
        }

        // The same beat for a blow the server raises itself.
        internal static void StrikeOnHost(CharacterBody body, Vector3 point, string character)
        {
            // Server only. The sure-proc effect always plays here, and the host handling runs as
            // uncertain, so the zone spreads.
            if (!NetworkServer.active || !body) { return; }
            PlaySureProc(point);
            Land(point, character);
            LandedOnHost(body, false);
        }

        // Rolls while the blow is wound up and bakes the outcome into the damage the server will
        // compute. Inside a Black Flash zone the chance is tripled.
        internal static Prepared Roll(float chanceScale, CharacterBody roller)
        {
            // A negative scale counts as 0, which never flashes.
            float scale = Mathf.Max(0f, chanceScale);
            if (BlackFlashZone.In(roller))
            {
                // The zone's factor multiplies the caller's scale. With scale 5 and a zone factor
                // of 3, the roll is at 15%.
                scale *= BlackFlashZone.ChanceScale;
                if (!loggedZoneRoll)
                {
                    loggedZoneRoll = true;
                    Plugin.Log.LogInfo("Black Flash zone: " + roller.GetDisplayName() + " rolls at " +
                        (Chance * scale).ToString("0.#") + "% (x" + BlackFlashZone.ChanceScale.ToString("0.#") + ")");
                }
            }
            // Kept within 0 to 100, so CheckRoll always gets a valid percent.
            float chance = Mathf.Clamp(Chance * scale, 0f, 100f);
            // The roller's master is passed so its luck counts. With no roller, no master is
            // passed.
            if (!Util.CheckRoll(chance, roller ? roller.master : null)) return new Prepared(false, 1f);
            if (!loggedSureProc)
            {
                loggedSureProc = true;
                Plugin.Log.LogInfo("Black Flash: rolled at " + chance.ToString("0.#") +
                    "%, the blow carries a sure proc");
            }
            return new Prepared(true, Multiplier);
        }

        // Turns the body's crit chance into a flat damage factor for a blow that is certain to flash.
        internal static float CertainCritScale(CharacterBody body)
        {
            // A zero or negative multiplier would divide by zero, so it yields a neutral 1.
            if (!body || body.critMultiplier <= 0f) { return 1f; }
            float crit = Mathf.Clamp(body.crit, 0f, 100f);
            // With critMultiplier 2 and 30% crit, the factor is (2 + 0.3) / 2 = 1.15. Crit over
            // 100 counts as 100, giving 1.5 at x2.
            float agreedCrit = (body.critMultiplier + crit * 0.01f) / body.critMultiplier;
            if (!loggedCertain)
            {
                loggedCertain = true;
                Plugin.Log.LogInfo("Black Flash: certain blow turns " + crit.ToString("0.#") + "% crit into x" + agreedCrit.ToString("0.00"));
            }
            return agreedCrit;
        }

        // Reports a landed flash from the body's authority: the sure-proc effect unless the blow
        // was certain, then the host's handling, directly or by message to the server.
        internal static void Landed(CharacterBody body, Vector3 point, bool certain = false)
        {
            // Only the body's authority reports, so one flash is handled once.
            if (!body || !Util.HasEffectiveAuthority(body.gameObject)) return;
            if (!certain)
            {
                PlaySureProc(point);
            }
            if (NetworkServer.active)
            {
                LandedOnHost(body, certain);
            }
            else if (body.networkIdentity)
            {
                // The message carries the net id so the server can find the body.
                new BlackFlashLandedMessage(body.networkIdentity.netId, point, certain).Send(R2API.Networking.NetworkDestination.Server);
            }
        }

        // On the host, a player's landed flash puts them in the Black Flash zone, and an
        // uncertain one spreads it.
        internal static void LandedOnHost(CharacterBody body, bool certain)
        {
            // Only player-team bodies enter a zone; a flash from any other team stops here.
            if (!NetworkServer.active || !body || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player)
            {
                return;
            }
            BlackFlashZone.Enter(body, BlackFlashZone.Seconds);
            if (!certain)
            {
                BlackFlashZone.Spread(body);
            }
        }

        private static void PlaySureProc(Vector3 point)
        {
            GameObject prefab = GlobalEventManager.CommonAssets.sureProcPrefab;
            if (!prefab) return;
            // The final true sends the effect to every client.
            EffectManager.SpawnEffect(prefab, new EffectData { origin = point, start = point }, true);
        }

        // The Black Flash sound and the survivor's line, without the burst.
        internal static void Announce(Vector3 position, string character)
        {
            JujutsuSfxAssets.PlayBlackFlash(position);
            Speak(position, character);
        }

        private static void Speak(Vector3 position, string character)
        {
            // An unknown character, or one without a flash voice, stays silent; so does null.
            JujutsuCharacters.For(character)?.FlashVoice?.Invoke(position);
        }

        // The burst and the heavy hit, with no speech.
        internal static void Land(Vector3 position, bool broadcast = true)
        {
            PlayBurst(position, broadcast);
            JujutsuSfxAssets.PlayMeleeHeavy(position);
        }

        // The burst, the heavy hit, the Black Flash sound and the survivor's line.
        internal static void Land(Vector3 position, string character, bool broadcast = true)
        {
            PlayBurst(position, broadcast);
            JujutsuSfxAssets.PlayMeleeHeavy(position);
            JujutsuSfxAssets.PlayBlackFlash(position);
            Speak(position, character);
        }

        // Whether a living body of another team lies within reach of the point, or of the segment
        // between two points, counting the body's own radius.
        internal static bool AnythingToHit(TeamIndex team, Vector3 point, float reach)
        {
            // A single point is checked as a zero-length segment.
            return AnythingToHit(team, point, point, reach);
        }

        internal static bool AnythingToHit(TeamIndex team, Vector3 near, Vector3 far, float reach)
        {
            System.Collections.ObjectModel.ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            if (bodies == null) return false;
            float range = Mathf.Max(0f, reach);
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody other = bodies[i];
                // Skips the caller's own team and bodies without health or already dead.
                if (!other || other.teamComponent == null || other.teamComponent.teamIndex == team || other.healthComponent == null || !other.healthComponent.alive)
                {
                    continue;
                }
                // Reach plus the body's radius, compared squared to avoid a square root. With
                // reach 3 and radius 1, a distance up to 4 (16 squared) counts.
                float listed = range + Mathf.Max(0f, other.radius);
                if (DistanceSquaredToSegment(other.corePosition, near, far) <= listed * listed)
                    return true;
            }
            return false;
        }

        private static float DistanceSquaredToSegment(Vector3 point, Vector3 near, Vector3 far)
        {
            Vector3 segment = far - near;
            float lengthSquared = segment.sqrMagnitude;
            // A segment under 0.01 long is measured from its near end, which avoids dividing by
            // almost zero.
            if (lengthSquared < 0.0001f) return (point - near).sqrMagnitude;
            // The body's projection onto the segment, held to the ends: 0 is near, 1 is far.
            float t = Mathf.Clamp01(Vector3.Dot(point - near, segment) / lengthSquared);
            return (point - (near + segment * t)).sqrMagnitude;
        }

        private static void PlayBurst(Vector3 position, bool broadcast = true)
        {
            JujutsuFxShake.BlackFlash(position);
            GojoTechniqueVisuals.CreateBurst(position, new Color(0.02f, 0f, 0.03f, 1f), 4.2f, 0.45f, GojoTechniqueStyle.Purple, default);
            GojoTechniqueVisuals.CreateBurst(position, new Color(0.85f, 0.05f, 0.12f, 1f), 2.4f, 0.3f, GojoTechniqueStyle.Red, default);
            PlayLightning(position, 1f);
            // Broadcast shows the text to everyone; otherwise only this client shows it.
            if (broadcast) { BlackFlashText.Play(position); }
            else { BlackFlashText.PlayLocal(position); }
        }

        private static void PlayLightning(Vector3 position, float scale)
        {
            GojoSatoruMod.Visuals.BlackFlashLightning.Play(position, scale);
        }
    }
}
