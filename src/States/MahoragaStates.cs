/*
 * Provides the helpers the Mahoraga states share: facing and aim, hit placement, effect sizing,
 * ground scuffs and health tolls that run only on the server, and logging capped by static
 * counters. Aim stays in the flat facing plane, and AimClimb and Along add a vertical tilt toward
 * a higher AI target.
 */
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    public abstract class MahoragaBaseState : BaseSkillState
    {
        /// <summary>
        /// Log caps shared by every Mahoraga state; once a cap reaches zero, those logs stop.
        /// </summary>
        private static int reportsLeft = 24;
        private static int tollReportsLeft = 12;

        protected void ReportBlow(string blow, Vector3 at, float radius, int hits)
        {
            if (reportsLeft <= 0) return;
            reportsLeft--;
            Plugin.Log.LogInfo($"mahoraga: blow={blow} hits={hits} radius={radius:0.0} " +
                $"at=({at.x:0.0}, {at.y:0.0}, {at.z:0.0}) authority={isAuthority} server={NetworkServer.active}" +
                (reportsLeft == 0 ? " cap=24 rest=silent" : string.Empty));
        }

        protected Vector3 Facing()
        {
            // Flattens the aim onto the ground plane. If the aim points almost straight up or
            // down, it falls back to the transform's forward.
            var aim = characterDirection ? characterDirection.forward : characterBody.transform.forward;
            aim.y = 0f;
            return aim.sqrMagnitude > 0.0001f ? aim.normalized : characterBody.transform.forward;
        }

        protected Vector3 InFront(float reach, float rise = 0f)
        {
            return characterBody.corePosition + Facing() * reach + Vector3.up * rise;
        }

        protected void Toll(string blow)
        {
            // The toll is charged only on the server, and the log line is skipped when nothing was
            // charged.
            if (!NetworkServer.active || !characterBody) return;
            float damage = MahoragaAdaptation.ChargeToll(characterBody);
            if (damage <= 0f || tollReportsLeft <= 0) return;
            tollReportsLeft--;
            Plugin.Log.LogInfo($"toll: blow={blow} health={damage:0} " +
                $"turns={MahoragaAdaptation.TurnsOf(characterBody)}" +
                (tollReportsLeft == 0 ? " cap=12 rest=silent" : string.Empty));
        }

        internal MahoragaWheel Wheel()
        {
            return characterBody ? characterBody.GetComponent<MahoragaWheel>() : null;
        }

        protected float Weight(float coefficient)
        {
            return JujutsuFxScale.Weight(coefficient * MahoragaAdaptation.PowerOf(characterBody));
        }

        protected float Span(float multiple)
        {
            return JujutsuFxScale.Of(characterBody, multiple);
        }

        protected static void Scuff(Vector3 at, Vector3 normal, float radius)
        {
            if (!NetworkServer.active) return;
            JujutsuImpact.Surface(at, normal, radius, true);
        }

        protected CharacterBody CurrentEnemy()
        {
            var master = characterBody ? characterBody.master : null;
            var ai = master ? master.GetComponent<RoR2.CharacterAI.BaseAI>() : null;
            return ai != null && ai.currentEnemy != null ? ai.currentEnemy.characterBody : null;
        }

        protected float AimClimb()
        {
            var enemy = CurrentEnemy();
            if (!enemy || !characterBody) return 0f;
            var to = enemy.corePosition - characterBody.corePosition;
            // Returns the sine of the elevation, but only when the target is at least 1.5 units
            // higher. A target 3 up and 4 across gives 0.6; a target 1 unit up gives 0.
            return to.y < 1.5f || to.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(to.normalized.y);
        }

        protected Vector3 Along(float climb)
        {
            var ground = Facing();
            if (climb <= 0f) return ground;
            climb = Mathf.Clamp01(climb);
            // Builds a unit vector with vertical part climb and horizontal part sqrt(1 − climb²)
            // along the facing. Climb 0.6 gives 0.8 forward and 0.6 up, the same tilt AimClimb
            // measured.
            var dir = ground * Mathf.Sqrt(Mathf.Max(0f, 1f - climb * climb)) + Vector3.up * climb;
            return dir.sqrMagnitude > 0.0001f ? dir.normalized : ground;
        }
    }
}
