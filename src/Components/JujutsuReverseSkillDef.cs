using RoR2;

namespace GojoSatoruMod.Components
{
    // The reverse technique's hidden slot: paid like any cursed energy skill, and refused while the reserve cannot begin a channel.
    public sealed class JujutsuReverseSkillDef : CursedEnergySkillDef
    {
        /// <summary>
        /// The base cost check runs first. A slot that passes it is still refused unless the
        /// reserve allows a channel.
        /// </summary>
        public override bool CanExecute(GenericSkill skillSlot) => base.CanExecute(skillSlot) && CanBegin(skillSlot);

        private static bool CanBegin(GenericSkill skillSlot)
        {
            // A slot with no body, or a body without JujutsuReverseCursed, can never execute; the
            // reason is discarded.
            JujutsuReverseCursed reverse = skillSlot && skillSlot.characterBody
                ? skillSlot.characterBody.GetComponent<JujutsuReverseCursed>() : null;
            string why;
            return reverse && reverse.CanBegin(out why);
        }
    }
}
