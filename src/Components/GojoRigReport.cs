/*
 * Logs a staged diagnostic of a character's model renderers. Update advances an age clock and, as
 * each ReportTimes entry passes, calls Report with a one-based pass number, then disables itself
 * after the last. Report finds the model through ModelLocator and builds a renderer table that
 * also counts visible skinned and static mesh renderers. When any skinned renderer is visible it
 * logs one short line. Otherwise it dumps the CharacterModel renderer infos, the table, the
 * visibility components' states and a verdict.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Runtime rig diagnostic: at a few fixed times after spawn it logs the model's
    // renderers, their skin bindings and the visibility components on the model.
    // `verdict=NOTHING_VISIBLE` means neither a skinned nor a static body mesh is
    // showing.
    internal sealed class GojoRigReport : MonoBehaviour
    {
        /// <summary>
        /// Seconds of accumulated age at which each pass fires; Report reads it back as
        /// ReportTimes[pass - 1], so pass numbers run 1 to 3.
        /// </summary>
        static readonly float[] ReportTimes = { 2f, 6f, 12f };

        /// <summary>
        /// Reflection lookup cached for all instances; the searched flag keeps a lookup that found
        /// nothing (null) from being repeated on every report.
        /// </summary>
        static FieldInfo invisibilityCountField;
        static bool invisibilityCountSearched;
        /// <summary>
        /// Instance IDs of shared meshes whose weights were already audited; being static, a mesh
        /// seen on later passes or by another body is audited only on first sight.
        /// </summary>
        static readonly HashSet<int> auditedMeshes = new HashSet<int>();

        float age;
        int nextReport;
        /// <summary>
        /// Previous renderer table text, compared so an identical dump is logged as 'unchanged'
        /// instead of repeated.
        /// </summary>
        string lastTable;

        void Update()
        {
            // After the third pass the component disables itself, so Update stops being called.
            if (nextReport >= ReportTimes.Length) { enabled = false; return; }
            age += Time.deltaTime;
            // At most one pass fires per frame; if one long frame passes two report times, the
            // second fires on the next frame.
            if (age < ReportTimes[nextReport]) return;
            // Incremented before Report, so passes are one-based: the 2 s report is pass=1 and
            // prints ReportTimes[0].
            nextReport++;

            Report(nextReport);
        }

        void Report(int pass)
        {
            CharacterBody body = GetComponent<CharacterBody>();
            ModelLocator locator = GetComponent<ModelLocator>();
            Transform model = locator ? locator.modelTransform : null;
            string name = body ? body.name : base.name;

            if (!model)
            {
                Plugin.Log.LogInfo("rig report: pass=" + pass + " t="
                    + ReportTimes[pass - 1].ToString("0.0") + "s " + "body=" + name + " modelTransform=none");
                return;
            }

            // One logged outcome, one table: rig=SKINNED_LIVE closes the question
            // and the full dump is only repeated if it changes.
            int skinned = 0; int mesh = 0;
            // The counters are filled by the table builder: skinned counts enabled,
            // active-in-hierarchy SkinnedMeshRenderers; mesh counts visible MeshRenderers only.
            string table = BuildRendererTable(model, ref skinned, ref mesh);
            if (skinned > 0)
            {
                Plugin.Log.LogInfo("rig report: pass=" + pass + " t="
                    + ReportTimes[pass - 1].ToString("0.0") + "s "
                    + "body=" + name + " skinnedVisible=" + skinned + " " + "rig=SKINNED_LIVE");
                // Stored on the success path too, so a later failing pass compares against the
                // latest table.
                lastTable = table;
                return;
            }

            Plugin.Log.LogInfo("rig report: pass=" + pass + " t="
                + ReportTimes[pass - 1].ToString("0.0") + "s " + "body=" + name
                + " model='" + model.name + "'");

            // Looks on the model root first, then in any child including inactive ones.
            ReportCharacterModel(model.GetComponent<CharacterModel>()
                                 ?? model.GetComponentInChildren<CharacterModel>(true));

            if (table == lastTable) Plugin.Log.LogInfo("  renderers: unchanged");
            else Plugin.Log.LogInfo(table.TrimEnd());
            lastTable = table;

            ReportWatchdogs(model);

            // Here skinned is always 0, so any visible MeshRenderer gives STATIC_FALLBACK_LIVE and
            // none gives NOTHING_VISIBLE.
            Plugin.Log.LogInfo("  visible body renderers: skinned=" + skinned + " "
                + "mesh=" + mesh + " "
                + "verdict=" + (mesh > 0 ? "STATIC_FALLBACK_LIVE" : "NOTHING_VISIBLE bodyMesh=none")
                    );
        }

        static void ReportCharacterModel(CharacterModel characterModel)
        {
            if (!characterModel)
            {
                Plugin.Log.LogInfo("  CharacterModel: missing");
                return;
            }

            CharacterModel.RendererInfo[] infos = characterModel.baseRendererInfos;
            Plugin.Log.LogInfo("  CharacterModel: name='" + characterModel.name + "' "
                + "invisibilityCount=" + ReadInvisibilityCount(characterModel) + " "
                + "materialsDirty=" + characterModel.materialsDirty + " "
                + "baseRendererInfos=" + (infos != null ? infos.Length : 0));

            // A null array was already reported as baseRendererInfos=0 above.
            if (infos == null) return;

            for (int i = 0; i < infos.Length; i++)
            {
                Renderer infoRenderer = infos[i].renderer;
                // Unity's overloaded bool test is false for a destroyed renderer, so stale entries
                // print <destroyed> instead of throwing on access.
                Plugin.Log.LogInfo("    [" + i + "] " + (infoRenderer
                    ? "'" + infoRenderer.name + "' enabled=" + infoRenderer.enabled + " "
                      + "active=" + infoRenderer.gameObject.activeInHierarchy
                    : "<destroyed>"));
            }
        }

        /// <summary>
        /// Reads invisibilityCount by reflection, public or not; returns 'n/a' when the field does
        /// not exist and 'unreadable:' plus the exception type when reading throws.
        /// </summary>
        static string ReadInvisibilityCount(CharacterModel characterModel)
        {
            if (!invisibilityCountSearched)
            {
                invisibilityCountSearched = true;
                invisibilityCountField = typeof(CharacterModel).GetField("invisibilityCount",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            if (invisibilityCountField == null) return "n/a";

            try
            {
                return Convert.ToString(invisibilityCountField.GetValue(characterModel));
            }
            catch (Exception ex)
            {
                return "unreadable:" + ex.GetType().Name;
            }
        }

        string BuildRendererTable(Transform model, ref int visibleSkinned, ref int visibleMesh)
        {
            StringBuilder page = new StringBuilder();
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            page.AppendLine("  renderers: count=" + renderers.Length);

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // Skips entries that test false, such as renderers destroyed after the lookup.
                if (!r) continue;

                SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
                bool isMesh = r is MeshRenderer;
                bool visible = r.enabled && r.gameObject.activeInHierarchy;
                // A visible renderer counts as skinned or mesh, never both; other renderer kinds
                // count in neither total.
                if (visible && skin) visibleSkinned++;
                else if (visible && isMesh) visibleMesh++;

                // Labels are padded to equal width so the logged columns line up.
                string kind = skin ? "SKINNED" : (isMesh ? "mesh   " : "other  ");
                page.AppendLine("    " + kind + " '" + r.name + "' " +
                    "enabled=" + r.enabled + " " +
                    "active=" + r.gameObject.activeInHierarchy + " " +
                    DescribeSkin(skin) +
                    "path=" + PathUnder(model, r.transform));
            }

            return page.ToString();
        }

        static string DescribeSkin(SkinnedMeshRenderer skin)
        {
            // Non-skinned renderers add nothing to their row.
            if (!skin) return string.Empty;

            int bones = skin.bones != null ? skin.bones.Length : 0;
            Mesh sharedMesh = skin.sharedMesh;
            if (!sharedMesh) return "bones=" + bones + " mesh=<none> ";

            int bindposes = sharedMesh.bindposes != null ? sharedMesh.bindposes.Length : 0;
            string issue = string.Empty;
            // On a bone/bindpose mismatch the weight audit is skipped; otherwise HashSet.Add is
            // false for an already-audited mesh, so its later rows carry no issue text.
            if (bones != bindposes)
            {
                issue = "BONE_BINDPOSE_MISMATCH ";
            }
            else if (auditedMeshes.Add(sharedMesh.GetInstanceID()))
            {
                issue = AuditWeights(sharedMesh, bones);
            }

            return "bones=" + bones + " "
                + "bindposes=" + bindposes + " "
                + issue
                + "rootBone=" + (skin.rootBone ? skin.rootBone.name : "<null>") + " "
                + "verts=" + sharedMesh.vertexCount + " ";
        }

        /// <summary>
        /// Takes the highest of the four bone indices over every vertex; with bones = 20, a maximum
        /// of 20 or more reports WEIGHTS_OUT_OF_RANGE, while 19 reports maxWeightBone=19.
        /// </summary>
        static string AuditWeights(Mesh sharedMesh, int bones)
        {
            try
            {
                BoneWeight[] weights = sharedMesh.boneWeights;
                if (weights == null || weights.Length == 0) return "boneWeights=NONE ";

                int maxBone = 0;
                for (int i = 0; i < weights.Length; i++)
                {
                    BoneWeight w = weights[i];
                    maxBone = Mathf.Max(maxBone, Mathf.Max(Mathf.Max(w.boneIndex0, w.boneIndex1),
                                                           Mathf.Max(w.boneIndex2, w.boneIndex3)));
                }

                return maxBone >= bones
                    ? "WEIGHTS_OUT_OF_RANGE maxBone=" + maxBone + " bones=" + bones + " "
                    : "maxWeightBone=" + maxBone + " ";
            }
            catch (Exception ex)
            {
                return "weights=unreadable ex=" + ex.GetType().Name + " ";
            }
        }

        /// <summary>
        /// Both searches include inactive children, so disabled components still appear with their
        /// state.
        /// </summary>
        static void ReportWatchdogs(Transform model)
        {
            GojoModelVisibilityController[] watchdogs =
                model.GetComponentsInChildren<GojoModelVisibilityController>(true);
            if (watchdogs.Length == 0)
                Plugin.Log.LogInfo("  GojoModelVisibilityController: none");
            for (int i = 0; i < watchdogs.Length; i++)
            {
                GojoModelVisibilityController w = watchdogs[i];
                Plugin.Log.LogInfo("  GojoModelVisibilityController: name='" + w.name + "' "
                    + DescribeHost(w) + " "
                    + w.DescribeState());
            }

            GojoDefaultOutfitToggle[] picker =
                model.GetComponentsInChildren<GojoDefaultOutfitToggle>(true);
            if (picker.Length == 0)
                Plugin.Log.LogInfo("  GojoDefaultOutfitToggle: none");
            for (int i = 0; i < picker.Length; i++)
            {
                GojoDefaultOutfitToggle p = picker[i];
                Plugin.Log.LogInfo("  GojoDefaultOutfitToggle: name='" + p.name + "' "
                    + DescribeHost(p) + " "
                    + p.DescribeState());
            }
        }

        static string DescribeHost(Behaviour behaviour)
        {
            return "enabled=" + behaviour.enabled + " "
                + "active=" + behaviour.gameObject.activeInHierarchy + " "
                + "lateUpdate=" + (behaviour.isActiveAndEnabled ? "running" : "NOT_RUNNING");
        }

        /// <summary>
        /// Builds a slash path from leaf up to, but excluding, root: leaf 'Body' under 'Mesh' under
        /// the model gives 'Mesh/Body'. If root is not an ancestor, the loop stops at the scene
        /// root.
        /// </summary>
        static string PathUnder(Transform root, Transform leaf)
        {
            StringBuilder path = new StringBuilder(leaf.name);
            for (Transform cursor = leaf.parent; cursor && cursor != root; cursor = cursor.parent)
            {
                path.Insert(0, cursor.name + "/");
            }
            return path.ToString();
        }
    }
}
