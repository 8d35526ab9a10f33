using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Imported skins ship no baseRendererInfos, so CharacterModel can leave
    // their renderers faded out or disabled. After a skin applies, foreign
    // paint comes off, every mesh renderer's _Fade is forced solid and
    // renderers switched off are enabled again.
    internal static class SkinFadeRepair
    {
        static readonly int FadeProperty = Shader.PropertyToID("_Fade");
        static MaterialPropertyBlock block;
        const float Solid = 1f;
        static int reports, paintReports;
        const int MostReports = 6;

        internal static void AfterSkinApplied(GameObject modelObject)
        {
            if (!modelObject)
                return;
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            if (!model)
                model = modelObject.GetComponentInChildren<CharacterModel>(true);
            // Models that do have baseRendererInfos are left to CharacterModel.
            if (!model || model.baseRendererInfos != null && model.baseRendererInfos.Length > 0)
                return;
            // Foreign material overrides come off first.
            int cleaned = JujutsuImportedMaterials.Restore(model);
            if (cleaned > 0 && paintReports < MostReports)
            {
                paintReports++;
                Plugin.Log.LogInfo($"skin: foreign paint taken off model={model.name} renderers={cleaned}");
            }
            // One shared block is reused. Reading the renderer's block first keeps its other
            // properties while _Fade is overwritten.
            block = block ?? new MaterialPropertyBlock();
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            int solid = 0;
            int revived = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                // Only mesh renderers are touched; particle and trail renderers are left as they
                // are.
                if (!renderer || !(renderer is SkinnedMeshRenderer || renderer is MeshRenderer))
                    continue;
                renderer.GetPropertyBlock(block);
                block.SetFloat(FadeProperty, Solid);
                renderer.SetPropertyBlock(block);
                solid++;
                // Renderers under inactive objects are not switched on.
                if (!renderer.enabled && renderer.gameObject.activeInHierarchy)
                {
                    renderer.enabled = true;
                    revived++;
                }
            }
            // Visibility coordinators reassert their own state after a revive.
            if (revived > 0)
                foreach (GojoModelVisibilityController coordinator in model.GetComponentsInChildren<GojoModelVisibilityController>(true))
                    if (coordinator)
                        coordinator.Reassert();
            // Each of the two logs stops after 6 reports per session.
            if (reports < MostReports)
            {
                reports++;
                Plugin.Log.LogInfo($"skin fade: repaired model={model.name}"
                    + $" baseRendererInfos=empty solid={solid} enabled={revived} cap={MostReports}/session");
            }
        }
    }
}
