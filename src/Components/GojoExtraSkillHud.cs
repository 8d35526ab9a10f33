/*
 * Supplies the skill strip with one entry per slot: icon, bind label, short name, accent,
 * readiness, cooldown text, stock and domain clock. Awake caches the body, its
 * GojoSideSkillController, its IDomainClock components and its Weapon state machine. When
 * Configure has given slots they are drawn in order, each taking the equipped variant's icon and
 * name where one matches; otherwise three fixed slots are built from the side-skill controller.
 * Describe turns a GenericSkill into a JujutsuStripSlot, and DomainClock attaches the running
 * domain state and the close-hold progress.
 */
using System;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    internal sealed class GojoExtraSkillHud : MonoBehaviour, IJujutsuSkillStrip
    {
        /// <summary>
        /// Static, so the missing-variant warning is logged once across all instances.
        /// </summary>
        private static bool reportedMissingVariants;

        // A skill variant that a slot may carry, with the icon and short name drawn for it.
        [Serializable]
        internal sealed class Variant
        {
            public SkillDef SkillDef;
            public Sprite Icon;
            public string ShortName;
        }

        /// <summary>
        /// Fixed uses the slot's own Bind text; the other keys are read from JujutsuConfig on each
        /// draw, so a rebind shows up without calling Configure again.
        /// </summary>
        internal enum BindKey
        {
            Fixed,
            SideSkill1,
            SideSkill2,
            Domain,
        }

        [Serializable]
        internal sealed class Slot
        {
            public GenericSkill Skill;
            public Sprite Icon;
            public BindKey Key;
            /// <summary>
            /// Drawn only when Key is Fixed.
            /// </summary>
            public string Bind;
            public string ShortName;
            public Color Accent;
            /// <summary>
            /// Matched by SkillDef against the skill the slot holds; a null table turns variant
            /// lookup off.
            /// </summary>
            public Variant[] Variants;
        }

        private CharacterBody body;
        private GojoSideSkillController skills;
        private IDomainClock[] domainClocks;
        private EntityStateMachine weaponStateMachine;

        private static string BindOf(Slot slot)
        {
            // Configurable binds are read live from the config; a fixed slot keeps its own label.
            switch (slot.Key)
            {
                case BindKey.SideSkill1:
                    return JujutsuInput.Describe(JujutsuConfig.SideSkill1Key);
                case BindKey.SideSkill2:
                    return JujutsuInput.Describe(JujutsuConfig.SideSkill2Key);
                case BindKey.Domain:
                    return JujutsuInput.Describe(JujutsuConfig.DomainKey);
                default:
                    return slot.Bind;
            }
        }
        [SerializeField]
        private Slot[] configured;
        /// <summary>
        /// Static, so the panel geometry is logged once across all instances.
        /// </summary>
        private static bool reported;

        internal void Configure(params Slot[] slots)
        {
            // Replaces the whole slot list; a null or empty array falls back to the three fixed
            // slots.
            configured = slots;
        }

        private bool HasConfiguredSlots
        {
            get { return configured != null && configured.Length != 0; }
        }

        private void Report(float x, float y, float width, float size)
        {
            if (reported) return;
            reported = true;
            Plugin.Log.LogInfo($"gojo panel: drawn x={x:0}-{x + width:0} y={y:0} " +
                               $"screen={Screen.width}x{Screen.height} slot={size:0}px " +
                               $"red/blue/domain=" + (skills && skills.RedSkill ? "yes" : "no") + "/" +
                               (skills && skills.BlueSkill ? "yes" : "no") + "/" +
                               (skills && skills.DomainSkill ? "yes" : "no"));
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            skills = GetComponent<GojoSideSkillController>();
            domainClocks = GetComponents<IDomainClock>();
            // Casting looks this up again if it is still missing.
            weaponStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
        }

        // The domain clock for this skill: a running clock (time left or rent being paid) is
        // preferred over an idle one; otherwise the first clock bound to the skill.
        private JujutsuDomainClock DomainClock(GenericSkill skill)
        {
            // With no clocks or no skill the result is a default clock.
            if (domainClocks == null || !skill) return default;
            IDomainClock chosen = null;
            for (int i = 0; i < domainClocks.Length; i++)
            {
                IDomainClock clock = domainClocks[i];
                if (clock == null || clock.DomainSlot != skill) continue;
                // The first running clock wins at once; otherwise the first matching idle clock is
                // kept, so clocks [idle, running] give the running one.
                if (clock.RemainingSeconds > 0f || clock.RentPerSecond > 0f)
                {
                    chosen = clock;
                    break;
                }
                if (chosen == null) chosen = clock;
            }
            if (chosen == null) return default;
            JujutsuDomainClock value = JujutsuDomainClock.Of(chosen.RemainingSeconds,
                chosen.FullDuration, Casting(skill), chosen.Sustains, chosen.RentPerSecond);
            // The close progress rides the clock so every strip host draws the same sweep.
            value.CloseProgress = DomainKeyHold.ProgressFor(gameObject);
            return value;
        }

        private bool Casting(GenericSkill skill)
        {
            // Resolve the caster's own Weapon machine by name and compare its state with the
            // skill's activation state.
            if (!weaponStateMachine)
            {
                weaponStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
                // Without a Weapon machine the skill counts as not being cast.
                if (!weaponStateMachine) return false;
            }
            SkillDef def = skill.skillDef;
            // The types must match exactly: a state derived from the activation state does not
            // count as casting.
            return def != null && weaponStateMachine.state != null
                && weaponStateMachine.state.GetType() == def.activationState.stateType;
        }

        /// <summary>
        /// Configured slots take precedence; without them the three fixed slots need the side-skill
        /// controller, and with neither the strip is empty.
        /// </summary>
        public int StripSlotCount =>
            HasConfiguredSlots ? configured.Length : skills ? 3 : 0;

        public JujutsuStripSlot GetStripSlot(int index)
        {
            if (HasConfiguredSlots)
            {
                // index must lie in 0..StripSlotCount-1; a null entry is drawn as a default slot.
                Slot slot = configured[index];
                if (slot == null) return default;
                Variant equipped = Equipped(slot);
                // Icon and name each fall back to the slot's own value separately, so a variant
                // with a name but no icon keeps the slot's icon.
                return Describe(slot.Skill, (equipped != null ? equipped.Icon : null) ?? slot.Icon, BindOf(slot),
                    (equipped != null ? equipped.ShortName : null) ?? slot.ShortName, slot.Accent, DomainClock(slot.Skill));
            }

            switch (index)
            {
                case 0: return Describe(skills.RedSkill, GojoAssets.RedIcon, JujutsuInput.Describe(JujutsuConfig.SideSkill1Key), "RED", GojoAssets.Red);
                case 1: return Describe(skills.BlueSkill, GojoAssets.BlueIcon, JujutsuInput.Describe(JujutsuConfig.SideSkill2Key), "BLUE", GojoAssets.Blue);
                // Any index other than 0 or 1 draws the domain slot, and of the fixed slots only
                // this one gets a clock.
                default: return Describe(skills.DomainSkill, GojoAssets.DomainIcon, JujutsuInput.Describe(JujutsuConfig.DomainKey), "DOMAIN", GojoAssets.Purple, DomainClock(skills.DomainSkill));
            }
        }

        // The variant matching the skill the slot currently carries, or null when none matches;
        // the slot then keeps its own icon and name.
        private static Variant Equipped(Slot slot)
        {
            // With no skill, or no variant table, there is nothing to match against.
            SkillDef def = slot.Skill ? slot.Skill.skillDef : null;
            if (!def || slot.Variants == null)
            {
                // A family with several variants but no variant table always draws the slot's
                // own icon; logged once.
                if (def && slot.Variants == null && slot.Skill.skillFamily != null
                    && slot.Skill.skillFamily.variants != null && slot.Skill.skillFamily.variants.Length > 1
                    && !reportedMissingVariants)
                {
                    reportedMissingVariants = true;
                    Plugin.Log.LogWarning("strip: variant table missing slot='" + slot.Skill.skillName + "' "
                        + $"skills={slot.Skill.skillFamily.variants.Length} "
                        + "draws='" + slot.ShortName + "'");
                }
                return null;
            }
            // The first variant whose SkillDef equals the held one wins; later duplicates are
            // ignored.
            for (int i = 0; i < slot.Variants.Length; i++)
                if (slot.Variants[i] != null && slot.Variants[i].SkillDef == def) return slot.Variants[i];
            return null;
        }

        // The skill's state as drawn by the strip.
        private static JujutsuStripSlot Describe(GenericSkill skill, Sprite icon, string bind, string shortName, Color accent, JujutsuDomainClock domain = default)
        {
            // The shared disabled-skill placeholder counts as no skill: it is never available and
            // shows no cooldown or stock.
            bool disabled = skill && skill.skillDef && skill.skillDef == CharacterBody.CommonAssets.disabledSkill;
            // Available needs a stock of at least one and IsReady together.
            bool available = skill && !disabled && skill.stock > 0 && skill.IsReady();
            float cooldown = skill && !disabled ? Mathf.Max(0f, skill.cooldownRemaining) : 0f;

            // The countdown is shown only when over 0.05 s remain and no stock is left: 12.3 s
            // reads "13" and 4.26 s reads "4.3". -1 marks an unused charge or gauge, and stock
            // text appears only when maxStock is above 1, for example "1/2".
            return new JujutsuStripSlot
            {
                Icon = icon,
                Bind = bind,
                ShortName = shortName,
                Accent = accent,
                Available = available,
                OverlayText = cooldown > 0.05f && (!skill || skill.stock <= 0) ? (cooldown >= 10f ? Mathf.CeilToInt(cooldown).ToString() : cooldown.ToString("0.0")) : null,
                ChargeFraction = domain.CloseProgress > 0f ? domain.CloseProgress : -1f,
                StockText = skill && !disabled && skill.maxStock > 1 ? string.Format("{0}/{1}", skill.stock, skill.maxStock) : null,
                GaugeFraction = -1f,
                Domain = domain,
            };
        }
    }
}
