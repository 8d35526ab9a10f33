/*
 * Turns the global Jujutsu key states into casts of the side Red, side Blue and Domain skills,
 * only for a player-controlled body with effective authority. Start binds the three GenericSkill
 * slots by skillName, and Configure can set them directly. Each Update acts only on a press edge,
 * held now but not last frame, and needs the Body state machine to accept a Skill-priority
 * interrupt before casting. Red is refused while the Weapon machine holds a Red state with a live
 * orb; a Blue press collapses a standing field instead of casting.
 */
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Route both sides and the domain from the global Jujutsu input. Red is not
    // recast while its orb is still live.
    internal sealed class GojoSideSkillController : MonoBehaviour
    {
        /// <summary>
        /// Gap in seconds after which the punch combo restarts at step 0.
        /// </summary>
        internal const float ComboResetSeconds = 2.9f;
        [SerializeField] RoR2.GenericSkill redSkill;
        [SerializeField] RoR2.GenericSkill blueSkill;
        [SerializeField] RoR2.GenericSkill domainSkill;

        internal bool RedHeld { get; private set; }
        internal bool BlueHeld { get; private set; }

        internal RoR2.GenericSkill RedSkill { get { return redSkill; } }
        internal RoR2.GenericSkill BlueSkill { get { return blueSkill; } }
        internal RoR2.GenericSkill DomainSkill { get { return domainSkill; } }

        bool previousRedHeld;
        bool previousBlueHeld;
        bool previousDomainHeld;
        /// <summary>
        /// Starts far in the past so the first ConsumeNextPunchStep call resets to step 0.
        /// </summary>
        float lastPunchStepAt = -100f;
        int nextPunchStep;
        EntityStateMachine weaponStateMachine;
        EntityStateMachine bodyStateMachine;
        CharacterBody body;

        void Start()
        {
            // Only slots whose skillName matches are overwritten; others keep their serialized or
            // configured value, and with duplicate names the last match wins.
            RoR2.GenericSkill[] skills = GetComponents<RoR2.GenericSkill>();
            for (int i = 0; i < skills.Length; i++)
            {
                switch (skills[i].skillName)
                {
                    case "SideRed": redSkill = skills[i]; break;
                    case "SideBlue": blueSkill = skills[i]; break;
                    case "Domain": domainSkill = skills[i]; break;
                }
            }
        }

        /// <summary>
        /// Hands out 0, 1, 2, 0, … while calls come within ComboResetSeconds; e.g. a call at t=10
        /// returning 1, then one at t=13.5 (3.5 s later, over 2.9 s) returns 0.
        /// </summary>
        internal int ConsumeNextPunchStep()
        {
            if (Time.time - lastPunchStepAt > ComboResetSeconds) nextPunchStep = 0;
            int step = nextPunchStep;
            nextPunchStep = (nextPunchStep + 1) % 3;
            lastPunchStepAt = Time.time;
            return step;
        }

        bool RedIsLive()
        {
            // Machine lookups are cached once found; without a Weapon machine Red is treated as
            // not live, so it may be cast.
            if (!weaponStateMachine)
                weaponStateMachine = RoR2.EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (!weaponStateMachine) return false;
            return weaponStateMachine.state is ReversalRedState
                || (weaponStateMachine.state is ReversalRedFlightState flight && flight.OrbLive);
        }

        bool BodyIsFree()
        {
            if (!bodyStateMachine)
                bodyStateMachine = RoR2.EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Without a Body machine the body counts as free.
            return !bodyStateMachine || bodyStateMachine.CanInterruptState(EntityStates.InterruptPriority.Skill);
        }

        internal void Configure(RoR2.GenericSkill red, RoR2.GenericSkill blue,
                                RoR2.GenericSkill domain)
        {
            redSkill = red;
            blueSkill = blue;
            domainSkill = domain;
        }

        void Update()
        {
            if (!body) body = GetComponent<CharacterBody>();
            // Without input, player control or authority every held and previous flag is cleared,
            // so a key still down when control returns counts as a fresh press.
            if (JujutsuInput.IsBlocked || !body || !body.isPlayerControlled
                || !RoR2.Util.HasEffectiveAuthority(gameObject))
            {
                RedHeld = false;
                BlueHeld = false;
                previousRedHeld = false;
                previousBlueHeld = false;
                previousDomainHeld = false;
                return;
            }

            RedHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill1Key);
            BlueHeld = JujutsuInput.GetKey(JujutsuConfig.SideSkill2Key);
            bool domainHeld = JujutsuInput.GetKey(JujutsuConfig.DomainKey);
            bool bodyFree = BodyIsFree();

            // Fires only on the frame the key goes down; ExecuteIfReady casts only if the skill is
            // ready.
            if (RedHeld && !previousRedHeld && !RedIsLive() && bodyFree)
                redSkill?.ExecuteIfReady();
            if (BlueHeld && !previousBlueHeld)
            {
                BlueFieldController field = GetComponent<BlueFieldController>();
                // A standing field consumes the press: it collapses instead of
                // spending a fresh charge.
                if (field != null && field.Standing) field.RequestCollapse();
                else if (bodyFree) blueSkill?.ExecuteIfReady();
            }
            // A press that disengages a running domain does not cast a new one.
            if (domainHeld && !previousDomainHeld
                && !DomainDisengage.Request(gameObject, DomainPress.Disengage) && bodyFree)
                domainSkill?.ExecuteIfReady();

            // Saved after all checks so the next frame's edge test compares against this frame.
            previousRedHeld = RedHeld;
            previousBlueHeld = BlueHeld;
            previousDomainHeld = domainHeld;
        }

    }
}
