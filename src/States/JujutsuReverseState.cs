using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.States
{
    // Reversal channel. Held open by the key; ends when the key lets go,
    // when another skill is pressed, when energy runs out, when a stop is
    // requested, or after the fifteen-second ceiling. The patient relationship
    // lives on JujutsuReverseCursed, so this state is free to come and go.
    public sealed class JujutsuReverseState : BaseSkillState
    {
        private JujutsuReverseCursed bank;
        private JujutsuReverseProfile profile;
        private CursedEnergyController energy;
        private GojoFlightController flight;
        private bool pushedArmor;
        private float pulse;
        private GojoFlare aura;
        private GojoShape ring;
        private ParticleSystem motes;
        private CharacterBody patient;
        private ParticleSystem patientMotes;
        private int seed;

        private NetworkInstanceId patientId = NetworkInstanceId.Invalid;

        /// <summary>
        /// Ramps from 0 to 1 over the first 1.25 seconds of the channel; at 0.5 seconds it reads
        /// 0.4.
        /// </summary>
        internal float AnimationPhase => Mathf.Clamp01(fixedAge / 1.25f);
        internal float Surge => JujutsuReverseCursed.SurgeAt(fixedAge, profile);
        internal float Pulse => pulse;
        /// <summary>
        /// Uses Unity's object truth test, so a destroyed patient reads as no patient.
        /// </summary>
        internal bool HasPatient => patient;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                bank = characterBody.GetComponent<JujutsuReverseCursed>();
                energy = characterBody.GetComponent<CursedEnergyController>();
                flight = characterBody.GetComponent<GojoFlightController>();
            }
            // With no bank there is no profile. A null profile means a rooted channel with no
            // drain.
            profile = bank ? bank.Profile : null;
            // The patient has to be resolved before BeginChannel so the bank is handed the chosen
            // body.
            ResolvePatient();
            bank?.BeginChannel(patient);

            // Without anyone to aim at the motes would linger with nothing to
            // do. The host learns the truth here because it is the only side
            // that makes the selection.
            if (NetworkServer.active && patient && bank && !bank.Patient)
            {
                patient = null;
                patientId = NetworkInstanceId.Invalid;
                JujutsuMotes.Stop(patientMotes);
                patientMotes = null;
            }

            // pushedArmor records the push so OnExit pops exactly once, and only if a push
            // happened here.
            if (profile == null || !profile.Mobile)
            {
                RootedArmorController.Find(characterBody)?.Push();
                pushedArmor = true;
                if (characterMotor) characterMotor.velocity = Vector3.zero;
            }

            BuildAura();
            if (characterBody) GojoSatoruMod.Content.JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.45f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // She is concentrating on the thing, so she holds her aim too.
            if (characterBody) characterBody.SetAimTimer(0.2f);
            HoldPosition();

            float surge = Surge;
            // Pulse advances faster under a stronger surge; at surge 2 it runs twice as fast as
            // time. It runs on every machine and drives the flicker and ring beat.
            pulse += Time.fixedDeltaTime * surge;
            DriveAura(AnimationPhase, surge);

            // Healing runs on the server before the authority check, so the host heals even when
            // it does not own the body.
            if (NetworkServer.active && bank) bank.ServerHealTick(Time.fixedDeltaTime, surge);
            // Only the authority pays energy and decides when to leave. Other machines follow
            // through the state machine.
            if (!isAuthority) return;

            // The channel pays its own drain, so passive income is held off
            // while it runs.
            energy?.SuspendIncomeFor(2f);
            // Each tick costs drain × fixedDeltaTime. A RentPerSecond of 10 at surge 1.5 costs 15
            // per second.
            float drain = profile != null ? profile.RentPerSecond * surge : 0f;
            // A positive drain with no energy controller ends the channel. A zero drain never
            // touches energy.
            if (drain > 0f && (!energy || !energy.TrySpendUnstrained(drain * Time.fixedDeltaTime)))
            {
                Leave();
                return;
            }

            // Only justPressed counts, so a skill already held when the channel began does not end
            // it. A null key reads as released, which ends the channel on the first authority
            // tick.
            if (!KeyHeld() || SkillPressed() || fixedAge >= 15f ||
                (bank != null && bank.StopRequested))
                Leave();
        }

        // While flight is active the flight controller owns the motor, so the
        // channel only pins her in place; a rooted channel holds its ground too.
        private void HoldPosition()
        {
            if (!characterMotor) return;
            bool flying = flight && flight.IsFlightActive;
            // Rooted or flying, velocity is zeroed on every machine each tick. Only the mobile
            // ground case steers, and only on the authority.
            if ((profile == null || !profile.Mobile) || flying)
            {
                characterMotor.velocity = Vector3.zero;
                return;
            }
            if (!isAuthority || !inputBank) return;
            characterMotor.moveDirection = inputBank.moveVector * profile.MobileSpeed;
        }

        private bool KeyHeld() => JujutsuConfig.RctKey != null &&
                                  JujutsuInput.GetKey(JujutsuConfig.RctKey);

        private bool SkillPressed() =>
            inputBank && (inputBank.skill1.justPressed || inputBank.skill2.justPressed ||
                          inputBank.skill3.justPressed || inputBank.skill4.justPressed);

        private void Leave() => outer.SetNextStateToMain();

        // Every machine needs to agree on who the patient is. The authority
        // finds a target and publishes its identity through OnSerialize;
        // everyone else looks it up from the received id.
        private void ResolvePatient()
        {
            // Cleared first so a failed lookup leaves no stale body.
            patient = null;
            if (isAuthority)
            {
                patient = bank != null ? bank.FindPatient() : null;
                patientId = patient ? patient.netId : NetworkInstanceId.Invalid;
            }
            else if (patientId != NetworkInstanceId.Invalid)
            {
                var net = Util.FindNetworkObject(patientId);
                patient = net ? net.GetComponent<CharacterBody>() : null;
            }
            if (patient) patientMotes = JujutsuMotes.Attach(patient.transform,
                JujutsuReverseCursed.Reversed, JujutsuFxScale.Of(patient, 1.2f), JujutsuMoteKind.Ember);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Must stay in the same order as OnDeserialize.
            writer.Write(patientId);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // Non-authority copies only get a patient id from here. If it stays Invalid,
            // ResolvePatient finds nobody.
            patientId = reader.ReadNetworkId();
        }

        private void BuildAura()
        {
            var body = characterBody;
            if (!body) return;
            // Sixteen seconds outlasts the fifteen-second ceiling; OnExit dismisses the effects
            // early in any case.
            float life = 16f;
            seed = GojoFx.Seed(body.corePosition);
            aura = GojoFx.Flare("JujutsuReverseAura", body.corePosition, JujutsuReverseCursed.Reversed,
                life, -30f, GojoFxLook.Soft, false);
            ring = GojoFx.Shape("JujutsuReverseRing", body.footPosition, Quaternion.identity,
                JujutsuReverseCursed.Reversed, JujutsuFxLayer.Body, life);
            motes = JujutsuMotes.Attach(body.transform, JujutsuReverseCursed.Reversed, JujutsuFxScale.Of(body, 1.4f), JujutsuMoteKind.Ember);
            DriveAura(0f, 1f);
        }

        // Concentration quiets the aura when she was rushed into casting,
        // and a stronger surge swells it.
        private void DriveAura(float through, float surge)
        {
            var body = characterBody;
            if (!body) return;
            // Fades in over the first 0.18 of AnimationPhase, which is 0.225 seconds.
            float strength = JujutsuEase.OutCubic(JujutsuEase.Window(through, 0f, 0.18f));
            // Focus only dims the aura while the bank reports a channel. It ranges from 0.45 at
            // zero concentration to full.
            float focus = bank != null && bank.Channelling
                ? Mathf.Lerp(0.45f, 1f, bank.Concentration) : 1f;
            // 0 at surge 1 or below and 1 at surge 3 or above. Surge 2 gives 0.5, which scales the
            // ring by 1.125.
            float surgeHeat = Mathf.InverseLerp(1f, 3f, surge);
            float alpha = strength * focus;
            float scale = JujutsuFxScale.Of(body, 2.2f) * Mathf.Lerp(1f, 1.25f, surgeHeat);
            aura?.Place(body.corePosition);
            aura?.Set(JujutsuFxScale.Of(body, 1.6f) * Mathf.Lerp(0.7f, 1f, strength) *
                      Mathf.Lerp(1f, 1.3f, surgeHeat),
                alpha * JujutsuEase.FlickerScaled(pulse, 0.82f, 5f));
            // The ring can expire on its own, so the check sits here rather than at build time.
            if (ring == null || !ring.Alive) return;
            ring.Place(body.footPosition + Vector3.up * 0.1f);
            float fall = JujutsuEase.OutQuint(1f - JujutsuEase.Beat(pulse, 1.1f));
            GojoFx.Ring(ring, scale * Mathf.Lerp(1f, 0.25f, fall),
                scale * Mathf.Lerp(0.16f, 0.05f, fall), 40, seed);
            ring.Envelope(alpha * fall * 0.85f);
        }

        public override void OnExit()
        {
            if (pushedArmor)
            {
                // Balances the Push from OnEnter.
                RootedArmorController.Find(characterBody)?.Pop();
                pushedArmor = false;
            }
            bank?.EndChannel();
            // The authority holds income off for 2 seconds after the channel, matching the
            // per-tick renewal.
            if (isAuthority) energy?.SuspendIncomeFor(2f);
            aura?.Dismiss();
            ring?.Dismiss();
            aura = null;
            ring = null;
            JujutsuMotes.Stop(motes);
            motes = null;
            JujutsuMotes.Stop(patientMotes);
            patientMotes = null;
            base.OnExit();
        }

        // A rock to the head should not be able to eat a channel that is
        // holding somebody's bone together.
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
