/*
 * Adds one skin per outfit slot to a character prefab, and at run time dresses each character
 * instance with skinned meshes read from the outfit model files. RegisterOnPrefab must run first:
 * it creates one inactive group object per skin, moves the stock meshes into a SUIT group, and
 * builds SkinDefs that switch exactly one of these groups on. Apply picks a template renderer on
 * the instance, reads every shipped model file once into the static sources and parts lists, and
 * builds a proxy skeleton for each model. Each proxy skeleton is scaled to the live body and
 * handed the live bones it follows. Each part then gets a mesh and a cloned material under its
 * skin's group. The loaded files, textures and the measured body height are cached statically and
 * shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    /// Wears extra outfits as skins.
    ///
    /// Every outfit is its own body rig, not rebound clothing: a proxy skeleton built from
    /// the outfit file follows the live skeleton bone by bone.
    internal static class GojoExtraSkins
    {
        /// <summary>
        /// Returned by WardrobeModelForSkin for skin index 0, the default skin, which has no outfit
        /// groups of its own.
        /// </summary>
        internal const string RigModel = "gojo-formal.model";

        /// <summary>
        /// Skin index 0 is the default SUIT skin, so outfit skin n sits at controller index n + 1,
        /// and at SkinNames[n] and groups[n].
        /// </summary>
        const int FirstOutfitSkin = 1;

        /// <summary>
        /// Child of the model root that holds the stock meshes; the default skin turns it on and
        /// every shipped outfit skin turns it off.
        /// </summary>
        const string RigGroupName = "GojoOutfitSUIT";

        /// One wardrobe: the outfit model and the skins it carries, in order.
        sealed class Wardrobe
        {
            internal string Model;
            internal string TextureDirectory;
            /// <summary>
            /// Skin names in slot order; a part's outfit slot in the file indexes this array before
            /// it is shifted to a global group index.
            /// </summary>
            internal string[] Skins;
            internal JujutsuClothChains.Lattice Cloth;
            /// <summary>
            /// Index into Skins whose group the cloth is worn with; only meaningful when Cloth is
            /// set.
            /// </summary>
            internal int ClothSkin;
        }

        /// Cloth strips of the haori, kept off the body by the capsules below.
        static readonly JujutsuClothChains.Lattice HaoriLattice = new JujutsuClothChains.Lattice
        {
            Pattern = @"^Haori_(\d+)_(\d+)_([HLR])$",
            Stiffness = 28f,
            Always = true,
            HungSides = "H",
            Capsules = new[]
            {
                new JujutsuClothChains.Capsule("mixamorig:Hips", "mixamorig:Spine2", 0.16f),
                new JujutsuClothChains.Capsule("mixamorig:Spine2", "mixamorig:Neck", 0.15f),
                new JujutsuClothChains.Capsule("mixamorig:LeftUpLeg", "mixamorig:LeftLeg", 0.14f),
                new JujutsuClothChains.Capsule("mixamorig:RightUpLeg", "mixamorig:RightLeg", 0.14f),
                new JujutsuClothChains.Capsule("mixamorig:LeftArm", "mixamorig:LeftForeArm", 0.055f),
                new JujutsuClothChains.Capsule("mixamorig:LeftForeArm", "mixamorig:LeftHand", 0.05f),
                new JujutsuClothChains.Capsule("mixamorig:RightArm", "mixamorig:RightForeArm", 0.055f),
                new JujutsuClothChains.Capsule("mixamorig:RightForeArm", "mixamorig:RightHand", 0.05f)
            }
        };

        /// <summary>
        /// Order matters: skin names, group indices, SkinOffset values and icon colours are all
        /// laid out by walking this array front to back.
        /// </summary>
        static readonly Wardrobe[] Wardrobes =
        {
            new Wardrobe { Model = "gojo-uniform.model", TextureDirectory = "gojo-uniform", Skins = new[] { "UNIFORM" } },
            new Wardrobe { Model = "gojo-hidden.model",  TextureDirectory = "gojo-hidden",  Skins = new[] { "HIDDEN" } },
            new Wardrobe { Model = "shinjuku.model", TextureDirectory = "shinjuku",
                           Skins = new[] { "SHINJUKU", "SHINJUKUBARE" },
                           Cloth = HaoriLattice, ClothSkin = 0 },
            new Wardrobe { Model = "gojo-casual.model", TextureDirectory = "gojo-casual", Skins = new[] { "DAYOFF" } },
            new Wardrobe { Model = "gojo-shirt.model",  TextureDirectory = "gojo-shirt",  Skins = new[] { "SHIRTSLEEVES" } }
        };

        /// <summary>
        /// Flattened in wardrobe order: UNIFORM, HIDDEN, SHINJUKU, SHINJUKUBARE, DAYOFF,
        /// SHIRTSLEEVES, so there are six outfit groups.
        /// </summary>
        static readonly string[] SkinNames =
            Wardrobes.SelectMany(wardrobe => wardrobe.Skins).ToArray();
        /// <summary>
        /// Indexed by controller skin index: entry 0 is the default skin and entries 1 to 6 follow
        /// SkinNames, so the seven pairs cover every skin.
        /// </summary>
        static readonly (Color Base, Color Accent)[] SkinIconColors = new[]
        {
            (new Color(0.03f, 0.03f, 0.04f), new Color(0.92f, 0.92f, 0.96f)),
            (new Color(0.05f, 0.05f, 0.06f), new Color(0.2f, 0.2f, 0.23f)),
            (new Color(0.11f, 0.13f, 0.17f), new Color(0.11f, 0.11f, 0.22f)),
            (new Color(0.1f, 0.09f, 0.09f), new Color(0.94f, 0.91f, 0.86f)),
            (new Color(0.14f, 0.11f, 0.1f), new Color(0.86f, 0.72f, 0.6f)),
            (new Color(0.55f, 0.51f, 0.33f), new Color(0.29f, 0.55f, 0.49f)),
            (new Color(0.42f, 0.42f, 0.34f), new Color(0.8f, 0.79f, 0.76f))
        };

        /// <summary>
        /// Keyed by "directory/file"; only textures that decoded are stored, so missing or broken
        /// files are looked up again on every request.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Null until Load first runs; after that it stays non-null even when nothing loaded, so
        /// the files are never read twice.
        /// </summary>
        static List<Source> sources;
        static List<Part> parts;
        /// <summary>
        /// Zero means not measured; it is set only when a measurement exceeds 0.5, and then it is
        /// reused for every character instance.
        /// </summary>
        static float rigStandCache;
        /// <summary>
        /// Ordered from the left foot up the leg and spine to the head, so MeasureHeights sums
        /// distances between neighbouring joints.
        /// </summary>
        static readonly string[] HeightChain =
        {
            "mixamorig:LeftFoot", "mixamorig:LeftLeg", "mixamorig:LeftUpLeg",
            "mixamorig:Hips", "mixamorig:Spine", "mixamorig:Spine1", "mixamorig:Neck", "mixamorig:Head"
        };

        /// Model file that dresses the given skin index; null when no wardrobe holds it.
        internal static string WardrobeModelForSkin(int skinIndex)
        {
            // Indices below FirstOutfitSkin (only 0) map to the stock rig model.
            if (skinIndex >= 0 && skinIndex < FirstOutfitSkin)
            {
                return RigModel;
            }

            // Walks the wardrobes, adding up skin counts: for skinIndex 4, relative is 3, and the
            // wardrobes cover 0, 1, 2 to 3, so shinjuku.model is returned.
            var relative = skinIndex - FirstOutfitSkin;
            var offset = 0;
            foreach (var wardrobe in Wardrobes)
            {
                if (relative >= offset && relative < offset + wardrobe.Skins.Length)
                {
                    return wardrobe.Model;
                }

                offset += wardrobe.Skins.Length;
            }

            // Reached for negative indices and for anything past the last wardrobe, such as 7,
            // where relative 6 exceeds the six outfit skins.
            return null;
        }

        // Finds or creates the named child group under root.
        static GameObject MakeGroup(Transform root, string name)
        {
            // Reusing an existing child keeps repeated registration from stacking duplicate
            // groups.
            var existing = root.Find(name);
            var group = existing ? existing.gameObject : new GameObject(name);
            // The group takes the root's layer so its renderers draw with the rest of the model;
            // SetParent with false keeps the local pose.
            group.layer = root.gameObject.layer;
            group.transform.SetParent(root, false);
            return group;
        }

        /// True when a transform belongs under one of the given wrapper groups.
        static bool IsInside(Transform candidate, GameObject[] groups)
        {
            foreach (var group in groups)
            {
                if (group && candidate.IsChildOf(group.transform))
                {
                    return true;
                }
            }

            return false;
        }

        /// Registers the default skin and one skin per outfit on the body prefab's
        /// ModelSkinController.
        internal static void RegisterOnPrefab(GameObject bodyPrefab)
        {
            try
            {
                // Searches inactive children too; a prefab with no skin controller is left
                // untouched.
                var controller = bodyPrefab ? bodyPrefab.GetComponentInChildren<ModelSkinController>(true) : null;
                if (!controller)
                {
                    return;
                }

                // Used only as a check that at least one model file exists; with none, the prefab
                // keeps its original skins.
                var first = Wardrobes.FirstOrDefault(wardrobe =>
                    File.Exists(JujutsuAssetPaths.Find("assets", wardrobe.Model)));
                if (first == null)
                {
                    Plugin.Log.LogInfo("extra skins: no outfit model shipped, skins=default only");
                    return;
                }

                var root = controller.characterModel ? controller.characterModel.transform : controller.transform;
                // One group per skin name, whether or not its model file exists, so the group
                // indices always line up with SkinNames.
                var groups = new GameObject[SkinNames.Length];
                for (var i = 0; i < groups.Length; i++)
                {
                    var name = "GojoOutfit" + SkinNames[i];
                    var existing = root.Find(name);
                    groups[i] = existing ? existing.gameObject : new GameObject(name);
                    groups[i].layer = root.gameObject.layer;
                    groups[i].transform.SetParent(root, false);
                    // Outfit groups start off; the SkinDefs decide which one is active.
                    groups[i].SetActive(false);
                }

                // Body meshes outside the outfit groups move into the SUIT group
                var own = MakeGroup(root, RigGroupName);
                own.SetActive(true);
                foreach (var mesh in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Skips the group object itself in case it carries a renderer.
                    if (mesh.gameObject == own)
                    {
                        continue;
                    }

                    // Only meshes not yet inside any outfit group or the SUIT group are moved, so
                    // running this again does not pull outfit meshes into SUIT.
                    if (!IsInside(mesh.transform, groups) && !mesh.transform.IsChildOf(own.transform))
                    {
                        // True keeps each mesh's world pose while it changes parent.
                        mesh.transform.SetParent(own.transform, true);
                    }
                }

                // The default skin passes shown = -1 and colour index 0, so all outfit groups are
                // off and the SUIT group is on.
                var skins = new List<SkinDef>
                {
                    BuildSkin("SUIT", -1, 0, root.gameObject, groups, own)
                };
                for (var i = 0; i < groups.Length; i++)
                {
                    // A skin whose model file is absent still gets registered, but with shown =
                    // -1, so choosing it shows the stock body.
                    var shipped = File.Exists(JujutsuAssetPaths.Find("assets", WardrobeModelForSkin(i + FirstOutfitSkin)));
                    skins.Add(BuildSkin(SkinNames[i], shipped ? i : -1, i + FirstOutfitSkin, root.gameObject, groups, own));
                }

                // Replaces the controller's skin list entirely; the default SUIT skin sits at
                // index 0.
                controller.skins = skins.ToArray();
                Plugin.Log.LogInfo($"extra skins: registered skins={skins.Count} " +
                    $"prefab={bodyPrefab.name} groups={groups.Length}");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the prefab can be left with groups
                // created but with its skins unchanged.
                Plugin.Log.LogError($"extra skins: register failed ex={ex}");
            }
        }

        /// shown < 0 selects the stock character; otherwise only that outfit's
        /// group is active.
        static SkinDef BuildSkin(string skinName, int shown, int colorIndex,
                                 GameObject root, GameObject[] groups, GameObject own)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinGojo" + skinName;
            skin.nameToken = "CODEX_GOJO_SKIN_" + skinName + "_NAME";
            // Colour index 0 to 6 gets an icon; an index outside that range leaves the SkinDef
            // without one.
            if (colorIndex >= 0 && colorIndex < SkinIconColors.Length)
            {
                // Copies the index for the icon factory closure, which builds the icon from the
                // colour pair only if LoadIcon calls it.
                var index = colorIndex;
                var key = "gojo-skin-" + skinName.ToLowerInvariant();
                skin.icon = GojoAssets.LoadIcon(key,
                    () => GojoAssets.CreateSkinIcon("texGojoSkin" + skinName, SkinIconColors[index].Base, SkinIconColors[index].Accent));
            }
            skin.rootObject = root;
            skin.baseSkins = Array.Empty<SkinDef>();
            skin.unlockableDef = null;

            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParams.name = "skinParamsGojo" + skinName;
            skinParams.rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            skinParams.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
            skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();

            // One entry per outfit group plus a final one for the SUIT group, so every skin names
            // the state of every group and no group keeps a state left from the previous skin.
            var activations = new SkinDefParams.GameObjectActivation[groups.Length + 1];
            for (var g = 0; g < groups.Length; g++)
            {
                activations[g] = new SkinDefParams.GameObjectActivation
                {
                    gameObject = groups[g],
                    shouldActivate = g == shown
                };
            }

            // SUIT is active exactly when no outfit group is shown.
            activations[groups.Length] = new SkinDefParams.GameObjectActivation
            {
                gameObject = own,
                shouldActivate = shown < 0
            };
            skinParams.gameObjectActivations = activations;
            skin.skinDefParams = skinParams;
            // Called after skinDefParams is assigned, so the activations are part of what gets
            // baked.
            skin.Bake();
            return skin;
        }

        /// Picks the template renderer for the outfits and fills them in.
        internal static void Apply(CharacterModel characterModel)
        {
            if (!characterModel)
            {
                return;
            }

            // Pick the biggest mesh that can actually draw the character.
            SkinnedMeshRenderer drawable = null;
            SkinnedMeshRenderer anySkin = null;
            foreach (var mesh in characterModel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers lacking either a mesh or a material cannot serve as a template and are
                // skipped.
                if (!mesh.sharedMesh || !mesh.sharedMaterial)
                {
                    continue;
                }

                // Tracks the largest mesh by vertex count as a fallback in case no material passes
                // the CanDrawSkin check.
                if (!anySkin || mesh.sharedMesh.vertexCount > anySkin.sharedMesh.vertexCount)
                {
                    anySkin = mesh;
                }

                // The preferred template is the largest mesh whose material passes CanDrawSkin.
                if (MixamoCharacterModel.CanDrawSkin(mesh.sharedMaterial) &&
                    (!drawable || mesh.sharedMesh.vertexCount > drawable.sharedMesh.vertexCount))
                {
                    drawable = mesh;
                }
            }

            // The fallback is used with a warning, because its cloned material may not render the
            // outfits.
            if (!drawable && anySkin)
            {
                Plugin.Log.LogWarning("extra skins: no body-drawable material, cloning fallback " +
                    $"material={anySkin.sharedMaterial.name} " +
                    $"shader={(anySkin.sharedMaterial.shader ? anySkin.sharedMaterial.shader.name : "none")} visible=maybe");
                drawable = anySkin;
            }

            if (!drawable)
            {
                Plugin.Log.LogWarning("extra skins: no skinned renderer for material and rest pose, skipped");
                return;
            }

            Plugin.Log.LogInfo($"extra skins: template={drawable.name} " +
                $"verts={drawable.sharedMesh.vertexCount} " +
                $"material={drawable.sharedMaterial.name} " +
                $"shader={(drawable.sharedMaterial.shader ? drawable.sharedMaterial.shader.name : "none")}");
            Apply(characterModel, drawable);
        }

        /// The renderer is a template only: its transform, its rest pose and its material.
        internal static void Apply(CharacterModel characterModel, SkinnedMeshRenderer template)
        {
            try
            {
                if (!characterModel || !template || !template.sharedMesh)
                {
                    return;
                }

                // Load returns false when no part was read, so instances without any outfit data
                // are left as they are.
                if (!Load())
                {
                    return;
                }

                // Built before any proxy rig is made, so names resolve to the original skeleton
                // rather than to proxy joints with the same names.
                var live = LiveBonesByName(characterModel);
                // Hips is required as a minimum before any rig is built.
                if (!live.ContainsKey("mixamorig:Hips"))
                {
                    Plugin.Log.LogWarning("extra skins: live rig lacks mixamorig:Hips, skipped");
                    return;
                }

                // The groups come from RegisterOnPrefab; if any is missing, the whole build is
                // skipped.
                var groups = FindGroups(characterModel);
                if (groups == null)
                {
                    Plugin.Log.LogWarning("extra skins: outfit groups missing on instance, skipped");
                    return;
                }

                // Groups are moved onto the template's transform so part meshes parented there
                // share the template's space.
                AlignToRenderer(groups, template.transform);

                // One rig per outfit model: several skins can point at the same .model.
                var rigs = new Dictionary<Source, GojoOutfitRig>();
                // Each Source is one model file, so a model carrying two skins, as shinjuku does,
                // gets a single rig shared by both groups.
                foreach (var source in sources)
                {
                    var rig = BuildRig(source, characterModel, live, template, groups, out var resolved);
                    Plugin.Log.LogInfo($"extra skins: model={source.Wardrobe.Model} " +
                        $"following={resolved}/{source.BoneNames.Length}");
                    // A rig following fewer than 20 live bones is destroyed, and its parts are
                    // skipped below.
                    if (resolved < 20)
                    {
                        Plugin.Log.LogWarning($"extra skins: too few bones model={source.Wardrobe.Model} skipped");
                        UnityEngine.Object.Destroy(rig.gameObject);
                        continue;
                    }

                    rigs[source] = rig;
                }

                if (rigs.Count == 0)
                {
                    return;
                }

                // Starts from the existing renderer list and appends the new ones, so the stock
                // renderers stay registered.
                var rendererInfos = new List<CharacterModel.RendererInfo>(characterModel.baseRendererInfos);
                foreach (var part in parts)
                {
                    // Parts whose model's rig was rejected have no rig here and get no renderer.
                    if (!rigs.TryGetValue(part.From, out var rig))
                    {
                        continue;
                    }

                    // part.Outfit was shifted to a global group index during loading, so it
                    // indexes groups directly.
                    var renderer = BuildRenderer(part, rig, template, groups[part.Outfit].transform);
                    if (renderer)
                    {
                        rendererInfos.Add(new CharacterModel.RendererInfo
                        {
                            renderer = renderer,
                            defaultMaterial = renderer.sharedMaterial,
                            ignoreOverlays = false,
                            defaultShadowCastingMode = ShadowCastingMode.On
                        });
                    }
                }

                // The whole array is reassigned and materialsDirty is set after it, so the model
                // picks up the new renderers' materials.
                characterModel.baseRendererInfos = rendererInfos.ToArray();
                JujutsuImportedMaterials.Remember(characterModel, rendererInfos);
                characterModel.materialsDirty = true;

                // Looked up only for the log line that follows; a missing SUIT group means the
                // default skin shows no meshes.
                var extra = characterModel.transform.Find(RigGroupName);
                var gray = extra ? extra.gameObject : null;
                ReportTally();
                Plugin.Log.LogInfo($"extra skins: filled parts={parts.Count} groups={groups.Length}");
                foreach (var group in groups)
                {
                    Plugin.Log.LogInfo($"  group={group.name} renderers={group.transform.childCount} " +
                        $"active={group.activeSelf}");
                }

                Plugin.Log.LogInfo(gray
                    ? $"  group={gray.name} renderers={gray.transform.childCount} " +
                        $"active={gray.activeSelf}"
                    : "  group=GojoOutfitSUIT MISSING skin0=no meshes");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"extra skins: build failed ex={ex}");
            }
        }

        /// <summary>
        /// Maps each transform name to the first transform with that name in
        /// GetComponentsInChildren order; later duplicates are ignored.
        /// </summary>
        static Dictionary<string, Transform> LiveBonesByName(CharacterModel characterModel)
        {
            var live = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (var transform in characterModel.GetComponentsInChildren<Transform>(true))
            {
                if (!live.ContainsKey(transform.name))
                {
                    live[transform.name] = transform;
                }
            }

            return live;
        }

        /// Proxy skeleton in outfit form: every joint named and parented like the
        /// outfit file, at the outfit file's local transform (ROTATION INCLUDED).
        static GojoOutfitRig BuildRig(Source source, CharacterModel characterModel,
                                      Dictionary<string, Transform> live,
                                      SkinnedMeshRenderer template,
                                      GameObject[] groups, out int resolved)
        {
            // Inverting each template bind pose gives that bone's rest matrix in the template's
            // mesh space, keyed by the live bone transform.
            var templateBones = template.bones;
            var templatePoses = template.sharedMesh.bindposes;
            var restByBone = new Dictionary<Transform, Matrix4x4>();
            for (var i = 0; i < templateBones.Length && i < templatePoses.Length; i++)
            {
                if (templateBones[i])
                {
                    restByBone[templateBones[i]] = templatePoses[i].inverse;
                }
            }

            var rigRoot = new GameObject("GojoOutfitRig_" + source.Wardrobe.Model);
            rigRoot.transform.SetParent(characterModel.transform, false);
            rigRoot.layer = characterModel.gameObject.layer;
            // The rig root sits on the template transform before bones are added, so proxy joints
            // share the template's space.
            AlignToRenderer(new[] { rigRoot }, template.transform);

            var bones = new Transform[source.BoneNames.Length];
            var targets = new Transform[source.BoneNames.Length];
            var preRotations = new Quaternion[source.BoneNames.Length];
            var rootIndex = 0;
            resolved = 0;
            for (var i = 0; i < source.BoneNames.Length; i++)
            {
                var go = new GameObject(source.BoneNames[i]);
                go.layer = rigRoot.layer;
                // A bone's parent must come earlier in the file order, because bones[parent] has
                // to exist already when the child is parented.
                go.transform.SetParent(source.Parents[i] < 0 ? rigRoot.transform : bones[source.Parents[i]], false);
                go.transform.localPosition = source.LocalPositions[i];
                go.transform.localRotation = source.LocalRotations[i];
                go.transform.localScale = source.LocalScales[i];
                bones[i] = go.transform;
                preRotations[i] = Quaternion.identity;
                // If several bones have no parent, the last of them becomes the root passed to
                // Configure.
                if (source.Parents[i] < 0)
                {
                    rootIndex = i;
                }

                // A proxy follows a live bone only when the name matches and that bone is in the
                // template's bind poses; other proxies get a null target and an identity
                // pre-rotation.
                if (live.TryGetValue(source.BoneNames[i], out var liveBone) && liveBone &&
                    restByBone.TryGetValue(liveBone, out var restInverse))
                {
                    targets[i] = liveBone;
                    // The rotation from the live bone's rest orientation to the outfit bone's rest
                    // orientation, which Configure receives alongside the target.
                    preRotations[i] = Quaternion.Inverse(restInverse.rotation) * source.Rest[i].rotation;
                    resolved++;
                }
            }

            // Measured before scaling, while the rig root has only the template's scale, so the
            // two chains are compared on equal terms.
            MeasureHeights(source, live, bones, out var rigHeight, out var outfitHeight);

            // Scale by the crown-above-foot height of both rigs; fall back to bone chain lengths.
            var rigStand = RigStand(characterModel, template, restByBone, live);
            var outfitStand = OutfitStand(source);
            // The stand measurement is used only when both heights are above 0.0001; either one
            // being 0 marks it unreadable.
            bool standable = rigStand > 0.0001f && outfitStand > 0.0001f;
            float tuning = GojoSatoruMod.Content.JujutsuConfig.GojoOutfitScale != null
                ? GojoSatoruMod.Content.JujutsuConfig.GojoOutfitScale.Value : 1f;
            // For example, rigStand 1.8, outfitStand 1.5 and tuning 1 give scale 1.2. Without a
            // stand, the chain ratio is used, and if that fails too, the tuning value alone.
            float scale = standable
                ? rigStand / outfitStand * tuning
                : (rigHeight > 1e-4f && outfitHeight > 1e-4f ? rigHeight / outfitHeight * tuning : tuning);
            // Multiplies onto the scale AlignToRenderer already set, rather than replacing it.
            rigRoot.transform.localScale *= scale;
            Plugin.Log.LogInfo($"extra skins: scaled model={source.Wardrobe.Model} " +
                $"scale={scale:0.000} " +
                $"{(standable ? $"crownAboveFoot={rigStand:0.000}/{outfitStand:0.000}" : "crownAboveFoot=UNREADABLE fallback=chain")} " +
                $"chainsWorld={rigHeight:0.000}/{outfitHeight:0.000} tuning={tuning:0.00}");
            var wardrobe = source.Wardrobe;
            if (wardrobe.Cloth != null)
            {
                var solved = JujutsuClothChains.Attach(rigRoot, bones, wardrobe.Cloth,
                    "Gojo/" + wardrobe.Model);
                // For shinjuku, SkinOffset 2 plus ClothSkin 0 gives group 2, SHINJUKU, so the
                // cloth is tied to that group and not to SHINJUKUBARE.
                var skin = source.SkinOffset + wardrobe.ClothSkin;
                if (solved && skin < groups.Length)
                {
                    solved.WornWith(groups[skin]);
                }
            }

            var rig = rigRoot.AddComponent<GojoOutfitRig>();
            rig.SetLabel(source.Wardrobe.Model);
            // Both live feet and their proxies are passed in; any of them may be null when the
            // name is not found.
            rig.Configure(bones, targets, preRotations, rootIndex,
                Live(live, "mixamorig:LeftFoot"), Live(live, "mixamorig:RightFoot"),
                FindProxy(source, bones, "mixamorig:LeftFoot"),
                FindProxy(source, bones, "mixamorig:RightFoot"));
            return rig;
        }

        /// Largest distance from the foot along (head - foot), over all vertices (local metres)
        static float StandOver(Vector3 foot, Vector3 head, IEnumerable<Vector3[]> meshes)
        {
            // A foot and head at the same point give no axis, so the height reads as 0.
            var axis = head - foot;
            if (axis.sqrMagnitude < 1e-8f)
            {
                return 0f;
            }
            axis.Normalize();
            // Starts below every real value so that negative heights still count; it stays
            // MinValue only when no vertices were seen.
            float top = float.MinValue;
            foreach (var mesh in meshes)
            {
                if (mesh == null)
                {
                    continue;
                }
                foreach (var v in mesh)
                {
                    // Projection onto the unit foot-to-head axis: with the foot at the origin, the
                    // head at (0, 1.5, 0) and a vertex at (0.1, 1.7, 0), h is 1.7, so hair above
                    // the head joint counts.
                    var h = Vector3.Dot(v - foot, axis);
                    if (h > top)
                    {
                        top = h;
                    }
                }
            }
            // Null meshes are skipped, and an empty input returns 0, which callers treat as
            // unreadable.
            return top > float.MinValue ? top : 0f;
        }

        /// <summary>
        /// Finds the first bone with this exact name and returns its rest position in model space.
        /// </summary>
        static bool RestPosition(Source source, string boneName, out Vector3 position)
        {
            for (var i = 0; i < source.BoneNames.Length; i++)
            {
                if (string.Equals(source.BoneNames[i], boneName, StringComparison.Ordinal))
                {
                    // Column 3 of the composed rest matrix is the bone's translation.
                    position = source.Rest[i].GetColumn(3);
                    return true;
                }
            }
            position = Vector3.zero;
            return false;
        }

        /// Crown above foot read off all of the outfit's part meshes; measured once
        static float OutfitStand(Source source)
        {
            // Any value of 0 or above is cached, including a failed measurement of 0, so a source
            // is measured at most once.
            if (source.Stand >= 0f)
            {
                return source.Stand;
            }
            // Set before measuring, so an early return below still marks the source as measured.
            source.Stand = 0f;
            if (!RestPosition(source, "mixamorig:LeftFoot", out var foot) ||
                !RestPosition(source, "mixamorig:Head", out var head))
            {
                return source.Stand;
            }
            var meshes = new List<Vector3[]>();
            // Only this model's part vertices are used; they are in the same model space as its
            // Rest matrices. The parts list must already be loaded.
            foreach (var part in parts)
            {
                if (ReferenceEquals(part.From, source))
                {
                    meshes.Add(part.Vertices);
                }
            }
            source.Stand = StandOver(foot, head, meshes);
            return source.Stand;
        }

        /// Stock rig's crown above foot read off the meshes of its own group,
        /// falling back to the template mesh
        static float RigStand(CharacterModel characterModel, SkinnedMeshRenderer template,
                              Dictionary<Transform, Matrix4x4> restByBone,
                              Dictionary<string, Transform> live)
        {
            // A cached value is reused for every instance and every model, even when the template
            // changes.
            if (rigStandCache > 0f)
            {
                return rigStandCache;
            }
            // Foot and head must both be on the live rig and in the template's bind poses, because
            // their rest positions come from restByBone.
            if (!live.TryGetValue("mixamorig:LeftFoot", out var foot) ||
                !live.TryGetValue("mixamorig:Head", out var head) ||
                !foot || !head ||
                !restByBone.TryGetValue(foot, out var footRest) ||
                !restByBone.TryGetValue(head, out var headRest))
            {
                return 0f;
            }
            // The SUIT group holds the stock meshes after RegisterOnPrefab, which makes them the
            // measure of the stock body.
            var gray = characterModel.transform.Find(RigGroupName);
            var meshGroups = new List<Vector3[]>();
            if (gray)
            {
                foreach (var mesh in gray.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (mesh.sharedMesh)
                    {
                        meshGroups.Add(mesh.sharedMesh.vertices);
                    }
                }
            }
            // With no SUIT meshes, the height is read from the template mesh alone, which may give
            // a different result.
            if (meshGroups.Count == 0)
            {
                Plugin.Log.LogWarning($"extra skins: rig group missing or empty heightFrom={template.name} " +
                    "outfits=maybe tall");
                if (template.sharedMesh)
                {
                    meshGroups.Add(template.sharedMesh.vertices);
                }
            }
            // Foot and head positions come from the template bind-pose space.
            float stand = StandOver(footRest.GetColumn(3), headRest.GetColumn(3), meshGroups);
            // Values of 0.5 or below are returned but not cached, so the next call measures again.
            if (stand > 0.5f)
            {
                rigStandCache = stand; // measure once
            }
            return stand;
        }

        /// <summary>
        /// Returns null rather than throwing when the name is absent.
        /// </summary>
        static Transform Live(Dictionary<string, Transform> live, string name)
        {
            return live.TryGetValue(name, out var bone) ? bone : null;
        }

        /// Bone-to-bone distances along the leg and spine chains, in world metres.
        static void MeasureHeights(Source source, Dictionary<string, Transform> live,
                                   Transform[] proxies, out float rigHeight, out float outfitHeight)
        {
            rigHeight = 0f;
            outfitHeight = 0f;
            Transform rigPrev = null;
            Transform proxyPrev = null;
            // Joints missing on either rig are skipped, so a missing Spine1 makes Spine to Neck
            // count as one straight segment on both sides.
            for (var i = 0; i < HeightChain.Length; i++)
            {
                var rigBone = Live(live, HeightChain[i]);
                var proxy = FindProxy(source, proxies, HeightChain[i]);
                if (!rigBone || !proxy)
                {
                    continue;
                }
                // The first joint present on both rigs only sets the starting point; distances
                // start with the second.
                if (rigPrev && proxyPrev)
                {
                    rigHeight += Vector3.Distance(rigPrev.position, rigBone.position);
                    outfitHeight += Vector3.Distance(proxyPrev.position, proxy.position);
                }
                rigPrev = rigBone;
                proxyPrev = proxy;
            }
        }

        /// <summary>
        /// Linear search by name; the proxy array is indexed in the source's bone order.
        /// </summary>
        static Transform FindProxy(Source source, Transform[] proxies, string boneName)
        {
            for (var i = 0; i < source.BoneNames.Length; i++)
            {
                if (string.Equals(source.BoneNames[i], boneName, StringComparison.Ordinal))
                {
                    return proxies[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Built on first use and kept on the Source, so every part of one model uses the same bind
        /// poses.
        /// </summary>
        static Matrix4x4[] BindPoses(Source source)
        {
            if (source.BindPoses != null)
            {
                return source.BindPoses;
            }
            // Each bind pose is the inverse of that bone's composed rest matrix, which matches the
            // model-space vertices in the file.
            source.BindPoses = new Matrix4x4[source.Rest.Length];
            for (var i = 0; i < source.Rest.Length; i++)
            {
                source.BindPoses[i] = source.Rest[i].inverse;
            }
            return source.BindPoses;
        }

        /// Builds one part's skinned renderer on the outfit rig.
        static Renderer BuildRenderer(Part part, GojoOutfitRig rig,
                                      SkinnedMeshRenderer template, Transform parent)
        {
            // Bone weights in the file index the source's bone order, the same order as these bind
            // poses.
            var vertexCount = part.Vertices.Length;
            var mesh = new Mesh
            {
                name = "meshGojo_" + part.Name,
                // Large parts need 32-bit indices
                indexFormat = vertexCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                vertices = part.Vertices,
                normals = part.Normals,
                uv = part.Uvs,
                boneWeights = part.Weights,
                bindposes = BindPoses(part.From),
                triangles = part.Triangles
            };
            // Bounds come from the rest-pose vertices.
            mesh.RecalculateBounds();

            var clothing = new GameObject(part.Name) { layer = parent.gameObject.layer };
            clothing.transform.SetParent(parent, false);
            var renderer = clothing.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            // Bone weights index into this array, so it must stay in the source's bone order.
            renderer.bones = rig.Bones;
            renderer.rootBone = rig.Root;
            renderer.sharedMaterial = BuildMaterial(template, part);
            // Four bones per vertex, matching the four weights read for each vertex.
            renderer.quality = SkinQuality.Bone4;
            // Keeps skinning and bounds updating while the part is off screen.
            renderer.updateWhenOffscreen = true;
            return renderer;
        }

        /// Cloned from the template's material so it keeps the body's shader.
        static Material BuildMaterial(SkinnedMeshRenderer template, Part part)
        {
            // Each part gets its own copy, so changes below leave the template's material
            // untouched.
            var material = UnityEngine.Object.Instantiate(template.sharedMaterial);
            material.name = "matGojoSkin_" + part.Name;
            // A missing texture comes back as the white texture, so the part draws untextured.
            var texture = LoadTexture(part.From.Wardrobe.TextureDirectory, part.Texture);
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
            }
            if (material.HasProperty("_Color"))
            {
                // The cloned material may carry a tint - neutralise it.
                material.SetColor("_Color", Color.white);
            }
            // Cutout is only switched on for parts marked cutout; other parts keep whatever the
            // cloned material had.
            if (part.IsCutout && material.HasProperty("_EnableCutout"))
            {
                material.SetFloat("_EnableCutout", 1f);
            }
            Report(part, material, texture);
            return material;
        }

        /// <summary>
        /// Per-model counters: total parts, untextured, cutout and dithered or faded. ReportTally
        /// clears them after each Apply.
        /// </summary>
        static readonly Dictionary<string, int[]> reported = new Dictionary<string, int[]>(StringComparer.Ordinal);

        static void Report(Part part, Material material, Texture2D texture)
        {
            // The white fallback counts as missing, the same as no texture.
            var missing = !texture || texture == Texture2D.whiteTexture;
            float cutout = material.HasProperty("_EnableCutout") ? material.GetFloat("_EnableCutout") : 0f;
            float dither = material.HasProperty("_DitherOn") ? material.GetFloat("_DitherOn") : 0f;
            float fade = material.HasProperty("_Fade") ? material.GetFloat("_Fade") : 1f;

            // Every part is counted per model; only unusual parts get a line of their own.
            int[] tally;
            // A new model starts with all four counters at zero.
            if (!reported.TryGetValue(part.From.Wardrobe.Model, out tally))
            {
                tally = new[] { 0, 0, 0, 0 };
                reported[part.From.Wardrobe.Model] = tally;
            }
            tally[0]++;
            if (missing) tally[1]++;
            if (cutout > 0.5f) tally[2]++;
            if (dither > 0.5f || fade < 0.999f) tally[3]++;

            // A part with a texture, no cutout, no dither and full fade is only counted, not
            // logged.
            if (!missing && cutout < 0.5f && dither < 0.5f && fade > 0.999f)
            {
                return;
            }

            Plugin.Log.LogInfo($"skin part: model={part.From.Wardrobe.Model} part={part.Name} texture={part.Texture} " +
                $"{(missing ? "MISSING drawn=white" : $"{texture.width}x{texture.height} {texture.format}")} " +
                $"authoredCutout={part.IsCutout} cutout={cutout:0.##} dither={dither:0.##} fade={fade:0.###}");
        }

        static void ReportTally()
        {
            foreach (var entry in reported)
            {
                Plugin.Log.LogInfo($"skin parts: model={entry.Key} parts={entry.Value[0]} " +
                    $"untextured={entry.Value[1]} masked={entry.Value[2]} faded={entry.Value[3]}");
            }

            // Cleared after printing, so each Apply reports only its own parts.
            reported.Clear();
        }

        /// <summary>
        /// An empty texture name yields the white texture without touching the cache or the disk.
        /// </summary>
        static Texture2D LoadTexture(string directory, string textureName)
        {
            if (string.IsNullOrEmpty(textureName))
            {
                return Texture2D.whiteTexture;
            }

            var cacheKey = directory + "/" + textureName;
            // An entry whose texture has been destroyed fails the check and is loaded again.
            if (textureCache.TryGetValue(cacheKey, out var cached) && cached)
            {
                return cached;
            }

            var path = JujutsuAssetPaths.Find("assets", directory, textureName);
            var exists = File.Exists(path);
            // Each lookup that misses the cache is recorded, whether the file exists or not.
            TextureAudit.Record(directory, textureName, exists);
            if (!exists)
            {
                Plugin.Log.LogWarning($"skin texture: not found path={path}");
                return Texture2D.whiteTexture;
            }

            var texture = JujutsuTextures.Load(path, "texGojoSkin_" + Path.GetFileNameWithoutExtension(textureName), TextureWrapMode.Clamp, false);
            if (!texture)
            {
                Plugin.Log.LogWarning($"skin texture: decode failed path={path}");
                return Texture2D.whiteTexture;
            }

            // Only successful loads are cached.
            textureCache[cacheKey] = texture;
            return texture;
        }

        /// Places each group at the reference transform, matching its world scale.
        static void AlignToRenderer(GameObject[] groups, Transform reference)
        {
            foreach (var group in groups)
            {
                var parent = group.transform.parent;
                // A group without a parent is treated as having unit scale.
                var parentScale = parent ? parent.lossyScale : Vector3.one;
                group.transform.SetPositionAndRotation(reference.position, reference.rotation);
                var referenceScale = reference.lossyScale;
                // Component-wise ratio: a reference scale of 1 under a parent at 2 gives 0.5, so
                // the group's world scale matches the reference. A zero parent axis gives 1.
                group.transform.localScale = new Vector3(
                    Mathf.Approximately(parentScale.x, 0f) ? 1f : referenceScale.x / parentScale.x,
                    Mathf.Approximately(parentScale.y, 0f) ? 1f : referenceScale.y / parentScale.y,
                    Mathf.Approximately(parentScale.z, 0f) ? 1f : referenceScale.z / parentScale.z);
            }
        }

        /// <summary>
        /// Looks up the groups by their RegisterOnPrefab names under the model transform, in
        /// SkinNames order.
        /// </summary>
        static GameObject[] FindGroups(CharacterModel characterModel)
        {
            var groups = new GameObject[SkinNames.Length];
            for (var i = 0; i < groups.Length; i++)
            {
                var group = characterModel.transform.Find("GojoOutfit" + SkinNames[i]);
                if (!group)
                {
                    // One missing group fails the whole lookup.
                    return null;
                }
                groups[i] = group.gameObject;
            }

            return groups;
        }

        /// Reads every shipped outfit model once: joints, the exact local
        /// transforms (rotations included), and the parts per outfit slot.
        static bool Load()
        {
            // Later calls return the first result and do not read the files again.
            if (sources != null)
            {
                return parts.Count > 0;
            }

            sources = new List<Source>();
            parts = new List<Part>();
            // Counts skins of every wardrobe, shipped or not, so SkinOffset always equals the
            // first global group index of that wardrobe.
            var offset = 0;
            foreach (var wardrobe in Wardrobes)
            {
                var path = JujutsuAssetPaths.Find("assets", wardrobe.Model);
                if (File.Exists(path))
                {
                    try
                    {
                        ReadSource(path, wardrobe, offset);
                    }
                    catch (Exception ex)
                    {
                        // Removes whatever was partly read, so a corrupt file leaves no bones and
                        // no parts behind.
                        sources.RemoveAll(source => source.Wardrobe == wardrobe);
                        parts.RemoveAll(part => part.From.Wardrobe == wardrobe);
                        Plugin.Log.LogError($"extra skins: unreadable model={wardrobe.Model} ex={ex}");
                    }
                }
                else
                {
                    Plugin.Log.LogInfo($"extra skins: absent model={wardrobe.Model} " +
                        $"skins={string.Join(", ", wardrobe.Skins)} offered=no");
                }

                // Advanced for absent and failed wardrobes too, to keep later offsets aligned with
                // SkinNames.
                offset += wardrobe.Skins.Length;
            }

            return parts.Count > 0;
        }

        /// <summary>
        /// Reads one file: an 8-character header, an int version that must be 2, the bones, then
        /// the parts.
        /// </summary>
        static void ReadSource(string path, Wardrobe wardrobe, int offset)
        {
            var source = new Source { Wardrobe = wardrobe, SkinOffset = offset };
            // Added before reading so that Load's cleanup on failure can find and remove it.
            sources.Add(source);
            var firstPart = parts.Count;
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                // A wrong header or version throws, and Load handles it by dropping this model.
                if (new string(reader.ReadChars(8)) != "SUKNMDL1")
                {
                    throw new InvalidDataException("Gojo skin model header is invalid.");
                }

                var version = reader.ReadInt32();
                if (version != 2)
                {
                    throw new InvalidDataException($"Unsupported Gojo skin model version {version}.");
                }

                // Each bone: a length-prefixed name, a parent index, a position, a quaternion read
                // x, y, z, w, then a scale.
                var boneCount = reader.ReadInt32();
                source.BoneNames = new string[boneCount];
                source.Parents = new int[boneCount];
                source.LocalPositions = new Vector3[boneCount];
                source.LocalRotations = new Quaternion[boneCount];
                source.LocalScales = new Vector3[boneCount];
                Matrix4x4[] localMatrices = new Matrix4x4[boneCount];
                for (var i = 0; i < boneCount; i++)
                {
                    source.BoneNames[i] = reader.ReadString();
                    source.Parents[i] = reader.ReadInt32();
                    source.LocalPositions[i] = ReadVector3(reader);
                    source.LocalRotations[i] = ReadQuaternion(reader);
                    source.LocalScales[i] = ReadVector3(reader);
                    localMatrices[i] = Matrix4x4.TRS(
                        source.LocalPositions[i], source.LocalRotations[i], source.LocalScales[i]);
                }

                source.Rest = new Matrix4x4[boneCount];
                for (var i = 0; i < boneCount; i++)
                {
                    // Rest = parent rest times local, which needs parents to come earlier in the
                    // file; a root bone's rest is its own local matrix.
                    source.Rest[i] = source.Parents[i] < 0
                        ? localMatrices[i]
                        : source.Rest[source.Parents[i]] * localMatrices[i];
                }

                var partCount = reader.ReadInt32();
                for (var p = 0; p < partCount; p++)
                {
                    // Each part: its name, an int outfit slot local to this wardrobe, a material
                    // name, a texture file name, a cutout flag, vertices, then triangles.
                    var part = new Part { Name = reader.ReadString(), Outfit = reader.ReadInt32(), From = source };
                    reader.ReadString(); // material name, unused
                    part.Texture = reader.ReadString();
                    part.IsCutout = reader.ReadBoolean();
                    var vertexCount = reader.ReadInt32();
                    part.Vertices = new Vector3[vertexCount];
                    part.Normals = new Vector3[vertexCount];
                    part.Uvs = new Vector2[vertexCount];
                    part.Weights = new BoneWeight[vertexCount];
                    for (var v = 0; v < vertexCount; v++)
                    {
                        part.Vertices[v] = ReadVector3(reader);
                        part.Normals[v] = ReadVector3(reader);
                        part.Uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        // Four int bone indices followed by four float weights per vertex.
                        part.Weights[v] = new BoneWeight
                        {
                            boneIndex0 = reader.ReadInt32(), boneIndex1 = reader.ReadInt32(),
                            boneIndex2 = reader.ReadInt32(), boneIndex3 = reader.ReadInt32(),
                            weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(),
                            weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
                        };
                    }

                    var triangleCount = reader.ReadInt32();
                    part.Triangles = new int[triangleCount];
                    for (var t = 0; t < triangleCount; t++)
                    {
                        part.Triangles[t] = reader.ReadInt32();
                    }

                    // Parts for an outfit slot the wardrobe does not offer are dropped.
                    if ((uint)part.Outfit < (uint)wardrobe.Skins.Length)
                    {
                        // Converts the wardrobe-local slot to a global group index; with
                        // SkinOffset 2, slot 1 becomes group 3, SHINJUKUBARE.
                        part.Outfit += source.SkinOffset;
                        parts.Add(part);
                    }
                }
            }

            Plugin.Log.LogInfo($"extra skins: read model={wardrobe.Model} " +
                $"parts={parts.Count - firstPart} bones={source.BoneNames.Length} " +
                $"skins={string.Join(", ", wardrobe.Skins)}");
        }

        /// <summary>
        /// Reads three floats in x, y, z order.
        /// </summary>
        static Vector3 ReadVector3(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        /// <summary>
        /// Reads x, y, z, w, the order of Unity's Quaternion constructor.
        /// </summary>
        static Quaternion ReadQuaternion(BinaryReader reader)
        {
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        /// One loaded .model: its skeleton and rest pose.
        sealed class Source
        {
            internal Wardrobe Wardrobe;
            internal string[] BoneNames;
            internal int[] Parents;
            internal Vector3[] LocalPositions;
            internal Quaternion[] LocalRotations;
            internal Vector3[] LocalScales;
            internal Matrix4x4[] Rest;
            internal Matrix4x4[] BindPoses;
            /// <summary>
            /// Global index of this wardrobe's first skin in SkinNames and in the groups array.
            /// </summary>
            internal int SkinOffset;
            internal float Stand = -1f; // <0 = not measured; else crown - foot, outfit rest pose
        }

        /// <summary>
        /// One mesh section of a model: geometry in the model's rest space, its texture, and the
        /// skin group it belongs to.
        /// </summary>
        sealed class Part
        {
            internal string Name;
            /// <summary>
            /// Global group index after loading, not the slot number stored in the file.
            /// </summary>
            internal int Outfit;
            internal Source From;
            /// <summary>
            /// File name inside the wardrobe's TextureDirectory; an empty name draws white.
            /// </summary>
            internal string Texture;
            internal bool IsCutout;
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector2[] Uvs;
            internal BoneWeight[] Weights;
            internal int[] Triangles;
        }
    }
}
