/*
 * Builds sphere, cube, cylinder and quad objects that carry no collider. The first request for a
 * shape creates a throwaway Unity primitive, keeps its shared mesh in a static field, and then
 * destroys it. The first throwaway that has a renderer also supplies the one source material,
 * which all shapes share. Build goes through EnsureCached and then Cached, and adds a MeshFilter
 * and a MeshRenderer with shadows off. Flare builds on Quad by adding a billboard and an additive
 * material.
 */
using System;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Unity's primitives come with a collider, so the mesh and material are borrowed
    // once from a throwaway primitive and reused on objects that carry none.
    internal static class JujutsuPrimitives
    {
        private static Mesh sphereMesh;
        private static Mesh cubeMesh;
        private static Mesh cylinderMesh;
        private static Mesh quadMesh;
        private static Material sourceMaterial;
        private static bool reported;
        private static bool unknownReported;

        private static void EnsureCached(PrimitiveType type)
        {
            // Cached doubles as the test, using Unity's implicit bool on Mesh. An empty slot, such
            // as an unknown type, reads as false, so that type gets a new throwaway primitive on
            // every call.
            if (Cached(type))
            {
                return;
            }
            var temp = GameObject.CreatePrimitive(type);
            var filter = temp.GetComponent<MeshFilter>();
            var renderer = temp.GetComponent<Renderer>();
            var mesh = filter ? filter.sharedMesh : null;
            switch (type)
            {
                case PrimitiveType.Sphere: sphereMesh = mesh; break;
                case PrimitiveType.Cube: cubeMesh = mesh; break;
                case PrimitiveType.Cylinder: cylinderMesh = mesh; break;
                case PrimitiveType.Quad: quadMesh = mesh; break;
                default: ReportUnknown(type); break;
            }
            // Set only while no material is cached, so whichever shape is built first supplies the
            // material used by every shape.
            if (!sourceMaterial && renderer)
            {
                sourceMaterial = renderer.sharedMaterial;
            }
            // This removes the throwaway object and its collider, but not the shared mesh and
            // material held above.
            UnityEngine.Object.Destroy(temp);
            if (!reported)
            {
                reported = true;
                Plugin.Log.LogInfo("primitives: cached mesh+shader from throwaway primitive colliders=none");
            }
        }

        private static Mesh Cached(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Sphere: return sphereMesh;
                case PrimitiveType.Cube: return cubeMesh;
                case PrimitiveType.Cylinder: return cylinderMesh;
                case PrimitiveType.Quad: return quadMesh;
            }
            // Reached only for types that have no case above, so the caller gets a null mesh and
            // the object draws nothing.
            ReportUnknown(type);
            return null;
        }

        // Once. A type without a cache slot would otherwise draw nothing without a word.
        private static void ReportUnknown(PrimitiveType type)
        {
            if (unknownReported)
            {
                return;
            }
            unknownReported = true;
            Plugin.Log?.LogWarning($"primitives: no cache slot type={type} draw=none fix=add field and case to both switches");
        }

        internal static GameObject Sphere(string name, Vector3 position, bool ownMaterial = true)
        {
            return Build(PrimitiveType.Sphere, name, position, ownMaterial);
        }

        internal static GameObject Cube(string name, Vector3 position, bool ownMaterial = true)
        {
            return Build(PrimitiveType.Cube, name, position, ownMaterial);
        }

        internal static GameObject Cylinder(string name, Vector3 position, bool ownMaterial = true)
        {
            return Build(PrimitiveType.Cylinder, name, position, ownMaterial);
        }

        // A camera-facing quad with its own additive material, optionally spun by its
        // billboard.
        internal static GameObject Flare(string name, Vector3 position, Color colour, float size, float spin = 0f)
        {
            // Passes ownMaterial false because the additive material below replaces the renderer's
            // material anyway, so copying the source material would be wasted.
            var flare = Quad(name, position, false);
            // The floor keeps the scale above zero. For example, a size of 0 or -1 becomes a
            // 0.0001 cube of scale.
            flare.transform.localScale = Vector3.one * Mathf.Max(0.0001f, size);
            var billboard = flare.AddComponent<JujutsuBillboard>();
            billboard.spin = spin;
            var renderer = flare.GetComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            // Additive so the flare shows over a bright stage instead of disappearing.
            var material = JujutsuFxMaterials.CreateLineMaterial(name + "Material", colour, 4.4f, JujutsuFxTextures.Radial);
            // If the renderer or the material is missing, the quad is still returned but with no
            // material assigned.
            if (renderer && material)
            {
                renderer.material = material;
                JujutsuFxMaterials.Claim(flare, material);
            }
            return flare;
        }

        internal static GameObject Quad(string name, Vector3 position, bool ownMaterial = true)
        {
            return Build(PrimitiveType.Quad, name, position, ownMaterial);
        }

        private static GameObject Build(PrimitiveType type, string name, Vector3 position, bool ownMaterial)
        {
            EnsureCached(type);
            var mesh = Cached(type);
            var go = new GameObject(name)
            {
                transform = { position = position }
            };
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            // A copy is made so that tinting one object does not change the shared source. Without
            // ownMaterial, or before any material is cached, the renderer gets no material at all.
            if (ownMaterial && sourceMaterial)
            {
                renderer.material = new Material(sourceMaterial);
            }
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go;
        }
    }
}
