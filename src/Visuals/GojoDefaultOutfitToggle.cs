/*
 * Each frame after animation, this picks the renderers of the first active outfit group that has
 * any, or the default renderer if none does. When that choice or the model's registered count
 * changes, it shows only those renderers and registers them as the character model's base renderer
 * infos. Configure must run first. It caches each group's renderers once and looks for an optional
 * visibility controller, which then does the showing and hiding in place of ShowOnly. The applied
 * array carries the last choice between frames.
 */
using RoR2;
using UnityEngine;
using R2API;

namespace GojoSatoruMod.Visuals
{
    // Keeps the character model's registered renderers in step with whichever outfit group is
    // active, falling back to the default renderer when none is.
    // Applies only on change.
    internal sealed class GojoDefaultOutfitToggle : MonoBehaviour
    {
        internal void Configure(Renderer renderer, GameObject[] outfitGroups, CharacterModel model)
        {
            defaultRenderer = renderer;
            groups = outfitGroups;
            characterModel = model;

            // groupRenderers runs parallel to groups. A null or destroyed group gets an empty
            // array, so DesiredRenderers skips it and ShowOnly loops over nothing for it.
            groupRenderers = new Renderer[outfitGroups.Length][];
            for (int i = 0; i < outfitGroups.Length; i++)
            {
                // The true argument includes inactive children, so groups that are switched off at
                // configure time still have their renderers cached.
                groupRenderers[i] = outfitGroups[i]
                    ? outfitGroups[i].GetComponentsInChildren<Renderer>(true)
                    : System.Array.Empty<Renderer>();
            }

            // When a visibility controller is present it takes over showing and hiding renderers.
            visibility = model ? model.GetComponentInChildren<GojoModelVisibilityController>(true) : null;
            // With applied cleared, SameSet returns false, so the next LateUpdate with a default
            // renderer applies the choice again.
            applied = null;
        }

        // Diagnostic description of what the component currently believes.
        internal string DescribeState()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (groups != null)
            {
                for (int i = 0; i < groups.Length; i++)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(groups[i]
                        ? $"{groups[i].name} active={groups[i].activeSelf}"
                        : "<destroyed>");
                }
            }

            return "default=" + (defaultRenderer ? $"'{defaultRenderer.name}'" : "<null - THIS COMPONENT DOES NOTHING>")
                + $", showing {(applied == null ? 0 : applied.Length)} renderer(s)"
                + $", registered {RegisteredCount()}"
                + ", groups: " + (sb.Length > 0 ? sb.ToString() : "none");
        }

        private void LateUpdate()
        {
            // Until Configure has supplied a default renderer and a group array, nothing is shown
            // or registered.
            if (!defaultRenderer || groups == null)
            {
                return;
            }

            Renderer[] desired = DesiredRenderers();
            // SameSet compares renderer references element by element. The count check forces a
            // reapply if something else replaced the model's infos: for example, applied holds 3
            // renderers but the model now reports 1.
            if (SameSet(desired, applied) && RegisteredCount() == desired.Length)
            {
                return;
            }

            // The stored array is the one compared next frame. For a group it is the cached array
            // itself.
            applied = desired;

            if (visibility)
            {
                visibility.ReplaceVisibleRenderers(desired);
            }
            else
            {
                ShowOnly(desired);
            }

            // Registration runs on every change, whichever path did the showing.
            Register(desired);
        }

        // First active group wins.
        private Renderer[] DesiredRenderers()
        {
            for (int i = 0; i < groups.Length; i++)
            {
                // The group's own activeSelf is checked, not its hierarchy. A group with no
                // renderers falls through to the next one.
                if (groups[i] && groups[i].activeSelf && groupRenderers[i].Length > 0)
                {
                    return groupRenderers[i];
                }
            }

            // This is a fresh array each call, but SameSet compares elements, so the same default
            // renderer still counts as unchanged.
            return new[] { defaultRenderer };
        }

        private static bool SameSet(Renderer[] left, Renderer[] right)
        {
            if (left == null || right == null) return false;
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) return false;
            }
            return true;
        }

        // Without a model registration, the applied set's count stands in for it.
        private int RegisteredCount()
        {
            // Without a model, the fallback equals applied.Length, so the count check in
            // LateUpdate cannot force a reapply on its own.
            return characterModel && characterModel.baseRendererInfos != null
                ? characterModel.baseRendererInfos.Length
                : (applied != null ? applied.Length : 0);
        }

        // Registers the visible renderers with the model and marks its materials dirty.
        private void Register(Renderer[] visible)
        {
            if (!characterModel)
            {
                return;
            }

            // There is one info per visible renderer. The default material comes from its shared
            // material, shadows are on and overlays are allowed. A destroyed entry gets a null
            // material.
            CharacterModel.RendererInfo[] infos = new CharacterModel.RendererInfo[visible.Length];
            for (int i = 0; i < visible.Length; i++)
            {
                infos[i] = new CharacterModel.RendererInfo
                {
                    renderer = visible[i],
                    defaultMaterial = visible[i] ? visible[i].sharedMaterial : null,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                };
            }

            characterModel.baseRendererInfos = infos;
            characterModel.materialsDirty = true;
        }

        // Only used when no controller is present: draw these, hide the rest.
        private void ShowOnly(Renderer[] visible)
        {
            // Everything is disabled before the visible set is enabled, so a renderer that appears
            // in both ends up enabled.
            if (defaultRenderer)
            {
                defaultRenderer.enabled = false;
            }

            for (int i = 0; i < groupRenderers.Length; i++)
            {
                Renderer[] set = groupRenderers[i];
                for (int j = 0; j < set.Length; j++)
                {
                    if (set[j]) set[j].enabled = false;
                }
            }

            for (int i = 0; i < visible.Length; i++)
            {
                if (visible[i]) visible[i].enabled = true;
            }
        }

        private Renderer defaultRenderer;
        private GameObject[] groups;
        private CharacterModel characterModel;
        private GojoModelVisibilityController visibility;
        private Renderer[] applied;
        private Renderer[][] groupRenderers;
    }
}
