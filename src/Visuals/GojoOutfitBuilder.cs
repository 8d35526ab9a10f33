using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Puts Gojo's outfit on the character model it sits on or under, once.
    internal sealed class GojoOutfitBuilder : MonoBehaviour
    {
        bool built;

        void Start()
        {
            // Retries here when OnEnable found no model yet.
            Build();
        }

        void OnEnable()
        {
            Build();
        }

        void Build()
        {
            // Only one apply, however often the object is re-enabled.
            if (built) return;

            var model = GetComponent<CharacterModel>() ?? GetComponentInChildren<CharacterModel>(true);
            if (!model) return;

            // Set only once a model is found, so a failed attempt is retried on the next enable.
            built = true;
            GojoExtraSkins.Apply(model);
        }
    }
}
