using UnityEngine;

namespace GojoSatoruMod.States {
    // Owns a GC-heap Mesh a beam effect grows at runtime, so that Unity
    // destroys it with the effect rather than leaking one per cast.
    internal sealed class SukunaFxMeshKeeper : MonoBehaviour {
        private Mesh mesh;

        internal void Own(Mesh owned) => mesh = owned;

        private void OnDestroy() {
            // Unity's overloaded truth test skips a mesh never handed over or already destroyed.
            if (mesh) {
                Destroy(mesh);
            }
        }
    }
}
