using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // The materials an imported model's renderers were built with, kept on the model itself so every copy
    // of the prefab carries them. A skin that paints another model's materials over those renderers is
    // undone by Restore.
    internal sealed class JujutsuImportedMaterials : MonoBehaviour
    {
        [SerializeField] Renderer[] renderers;
        [SerializeField] Material[] materials;

        internal static void Remember(CharacterModel model, IList<CharacterModel.RendererInfo> infos)
        {
            if (!model || infos == null)
                return;
            JujutsuImportedMaterials kept = model.GetComponent<JujutsuImportedMaterials>();
            if (!kept)
                kept = model.gameObject.AddComponent<JujutsuImportedMaterials>();
            kept.renderers = new Renderer[infos.Count];
            kept.materials = new Material[infos.Count];
            for (int i = 0; i < infos.Count; i++)
            {
                kept.renderers[i] = infos[i].renderer;
                kept.materials[i] = infos[i].defaultMaterial;
            }
        }

        // Puts each remembered renderer's own material back; the number of renderers changed.
        internal static int Restore(CharacterModel model)
        {
            JujutsuImportedMaterials kept = model ? model.GetComponent<JujutsuImportedMaterials>() : null;
            if (!kept || kept.renderers == null)
                return 0;
            int restored = 0;
            for (int i = 0; i < kept.renderers.Length; i++)
            {
                Renderer renderer = kept.renderers[i];
                Material own = kept.materials[i];
                if (!renderer || !own || renderer.sharedMaterial == own)
                    continue;
                renderer.sharedMaterial = own;
                restored++;
            }
            return restored;
        }
    }
}
