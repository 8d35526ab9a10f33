/*
 * Trims a body prefab: when it carries more than one skin, only the first is kept, and every
 * GenericSkill not held by the locator's primary, secondary, utility or special slot is destroyed
 * and logged.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal static class InheritedSkins
    {
        internal static void KeepFirstOnly(GameObject bodyPrefab)
        {
            ModelSkinController controller = bodyPrefab ? bodyPrefab.GetComponentInChildren<ModelSkinController>(true) : null;
            // With zero or one skin it returns early, so a prefab holding only its own skin is
            // left as it is.
            if (!controller || controller.skins == null || controller.skins.Length <= 1) return;

            SkinDef kept = controller.skins[0];
            Plugin.Log.LogInfo(
                $"skins: dropped inherited body={bodyPrefab.name} " +
                $"count={controller.skins.Length - 1} kept=" + (kept ? kept.name : "<null>"));

            controller.skins = new[] { kept };
        }

        internal static void DropForeignSkillSlots(GameObject bodyPrefab)
        {
            SkillLocator locator = bodyPrefab ? bodyPrefab.GetComponent<SkillLocator>() : null;
            if (!locator) return;

            // GetComponents returns an array, so destroying entries during this loop does not
            // disturb the iteration.
            foreach (GenericSkill slotless in bodyPrefab.GetComponents<GenericSkill>())
            {
                if (!slotless) continue;
                bool assigned = slotless == locator.primary || slotless == locator.secondary ||
                                slotless == locator.utility || slotless == locator.special;
                if (assigned) continue;

                ScriptableObject family = slotless.skillFamily;
                Plugin.Log.LogInfo(
                    $"skills: dropped foreign slot body={bodyPrefab.name} family={(family ? family.name : "<null>")} " +
                    $"source=clone from another mod");
                // The second argument allows destroying components that belong to assets, which
                // prefab components can be.
                Object.DestroyImmediate(slotless, true);
            }
        }
    }
}
