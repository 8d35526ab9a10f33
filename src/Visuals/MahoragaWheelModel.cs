/*
 * Loads the wheel mesh and material once from a packaged binary file and hands out renderers that
 * share them. EnsureLoaded guards each entry: a successful Read fills the static mesh and
 * material, while a missing file or a read exception sets loadFailed so later calls return false
 * without retrying. Draw attaches a scaled renderer using the shared assets. PickupPrefab builds a
 * tilted, spinning wheel under a temporary root, adds logbook framing, clones it with PrefabAPI,
 * destroys the root and caches the clone.
 */
using System;
using System.IO;
using GojoSatoruMod.Content;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    // Built once from the packaged assets. A missing or unreadable file leaves Draw returning
    // null and the pickup prefab unbuilt.
    internal static class MahoragaWheelModel
    {
        private const string ModelFileName = "mahoraga-wheel.model";
        private const string TextureFolder = "mahoraga";
        /// <summary>
        /// A non-null mesh is the loaded flag that EnsureLoaded checks first.
        /// </summary>
        private static Mesh mesh;
        private static Material material;
        private static bool loadFailed;
        private static GameObject pickupPrefab;

        internal static GameObject PickupPrefab
        {
            get
            {
                // Returns the cached prefab, or null for good after a failed load.
                if (pickupPrefab || loadFailed) return pickupPrefab;
                if (!EnsureLoaded()) return null;
                var root = new GameObject("MahoragaRingPickup");
                // Draw cannot return null here because the load has already succeeded and root is
                // live.
                var wheel = Draw(root.transform, 0.5f);
                wheel.transform.localRotation = Quaternion.Euler(-18f, 0f, 8f);
                wheel.AddComponent<Spin>();
                FrameForTheLogbook(root);
                pickupPrefab = PrefabAPI.InstantiateClone(root, "MahoragaRingPickupModel", false);
                // Only the clone is kept; the temporary root is destroyed.
                UnityEngine.Object.Destroy(root);
                Plugin.Log.LogInfo($"mahoraga ring: pickup model built vertices={mesh.vertexCount} " +
                    "source=rig");
                return pickupPrefab;
            }
        }

        private static void FrameForTheLogbook(GameObject root)
        {
            var focus = new GameObject("LogbookFocus");
            focus.transform.SetParent(root.transform, false);
            focus.transform.localPosition = Vector3.zero;
            var camera = new GameObject("LogbookCamera");
            camera.transform.SetParent(root.transform, false);
            // The camera sits 0.75 behind and 0.18 above the focus at the wheel's centre.
            camera.transform.localPosition = new Vector3(0f, 0.18f, -0.75f);
            var parameters = root.AddComponent<ModelPanelParameters>();
            parameters.focusPointTransform = focus.transform;
            parameters.cameraPositionTransform = camera.transform;
            parameters.modelRotation = Quaternion.identity;
            parameters.modelPositionOffset = Vector3.zero;
            parameters.minDistance = 0.55f;
            parameters.maxDistance = 1.85f;
            // An empty event is assigned so the field is not left null.
            parameters.triggerOnLogbook = new UnityEvent();
        }

        internal static GameObject Draw(Transform parent, float diameter)
        {
            if (!parent || !EnsureLoaded()) return null;
            var wheel = new GameObject("MahoragaWheel");
            wheel.transform.SetParent(parent, false);
            // Diameter becomes a uniform scale, so the mesh is treated as unit-sized; a diameter
            // of 0.5 halves it.
            wheel.transform.localScale = Vector3.one * diameter;
            wheel.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = wheel.AddComponent<MeshRenderer>();
            // Every wheel shares this one material, so changing it changes all of them.
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return wheel;
        }

        private static bool EnsureLoaded()
        {
            if (mesh) return true;
            if (loadFailed) return false;
            string packaged = JujutsuAssetPaths.Find("assets", ModelFileName);
            if (!File.Exists(packaged))
            {
                loadFailed = true;
                Plugin.Log.LogWarning($"mahoraga wheel: not found path={packaged} " +
                    "ring=fallback cocoon=unsealed gameplay=ok");
                return false;
            }
            try
            {
                Read(packaged);
                return true;
            }
            catch (Exception exception)
            {
                // Read assigns mesh before it builds the material, so clearing both after a
                // failure keeps mesh trustworthy as the loaded flag.
                loadFailed = true;
                mesh = null;
                material = null;
                Plugin.Log.LogWarning($"mahoraga wheel: read failed ring=fallback ex={exception}");
                return false;
            }
        }

        // Turns the wheel slowly about its own forward axis.
        internal sealed class Spin : MonoBehaviour
        {
            /// <summary>
            /// At 42 degrees per second one turn takes about 8.6 seconds.
            /// </summary>
            internal float DegreesPerSecond = 42f;
            private void Update()
            {
                // Self space turns the wheel about its own tilted axis rather than world forward.
                transform.Rotate(Vector3.forward, DegreesPerSecond * Time.deltaTime, Space.Self);
            }
        }

        private static void Read(string path)
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            // The file starts with an eight-character tag and a version number, then a bone table
            // that is read past, then a part count; only the first part's header and geometry are
            // read.
            string magic = new string(reader.ReadChars(8));
            if (magic != "SUKNMDL1") throw new InvalidDataException($"Bad magic '{magic}'.");
            int version = reader.ReadInt32();
            if (version != 2) throw new InvalidDataException($"Bad version {version}.");

            int bones = reader.ReadInt32();
            for (int i = 0; i < bones; i++)
            {
                reader.ReadString();
                reader.ReadInt32();
                // Each bone record is a string, an int and ten floats, all discarded.
                for (int j = 0; j < 10; j++) reader.ReadSingle();
            }
            // A file with no parts is rejected.
            if (reader.ReadInt32() < 1) throw new InvalidDataException("No parts.");
            reader.ReadString();
            reader.ReadInt32();
            string materialName = reader.ReadString();
            string textureName = reader.ReadString();
            reader.ReadByte();

            int vertexCount = reader.ReadInt32();
            var positions = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uvs = new Vector2[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                positions[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                // Each vertex carries four ints and four floats after its UV, all discarded.
                reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadSingle();
                reader.ReadSingle();
                reader.ReadSingle();
                reader.ReadSingle();
            }
            int indexCount = reader.ReadInt32();
            var indices = new int[indexCount];
            for (int i = 0; i < indexCount; i++) indices[i] = reader.ReadInt32();

            // HideAndDontSave keeps the mesh out of the hierarchy and scene saves and stops
            // unused-asset unloading from freeing it.
            mesh = new Mesh { name = "meshMahoragaWheel", hideFlags = HideFlags.HideAndDontSave };
            mesh.vertices = positions;
            mesh.normals = normals;
            mesh.uv = uvs;
            // Triangles are set after the vertices because Unity checks each index against the
            // current vertex count.
            mesh.triangles = indices;
            // Normals come from the file, so only bounds are recalculated.
            mesh.RecalculateBounds();
            material = JujutsuFxMaterials.CreateSurfaceMaterial("matMahoraga" + materialName, Color.white);
            // A failed material still leaves the mesh loaded, and Draw then assigns a null
            // material.
            if (material)
            {
                material.hideFlags = HideFlags.HideAndDontSave;
                Texture2D artwork = GojoAssets.LoadPersistentTexture(TextureFolder + "/" + textureName,
                    "texMahoragaWheel");
                if (artwork && material.HasProperty("_MainTex")) material.SetTexture("_MainTex", artwork);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_EmissionColor"))
                {
                    // Black emission with the keyword off keeps the wheel lit only by the scene.
                    material.SetColor("_EmissionColor", Color.black);
                    material.DisableKeyword("_EMISSION");
                }
            }
            Plugin.Log.LogInfo($"mahoraga wheel: read vertices={vertexCount} triangles={indexCount / 3} " +
                $"texture={textureName}" + (material ? " material=ok" : " material=failed"));
        }
    }
}
