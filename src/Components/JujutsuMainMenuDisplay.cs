/*
 * Stands the mod's characters on the title screen in front of the menu camera. At load, or when
 * the menu starts if nothing was built then, each roster character's display prefab is
 * instantiated under a persistent off-stage root and given its menu skin. When the menu controller
 * starts, a coroutine polls for a camera, waits a bounded time for skinned meshes to get
 * materials, and then places each model. Each model is set at a viewport position and depth,
 * dropped to the floor by raycast, turned to the camera, posed and given a gaze, and the group is
 * shrunk if heads cross the title band. Placed models hang under a marker found by name, which
 * blocks a second placement; the console commands change settings or marks and call Rebuild. With
 * the grid setting on, JujutsuMenuGrid.Build takes the camera instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Stands the finished characters on the title screen, beside the real menu.
    // The models are built off-stage first, dressed, and then placed in front of
    // the menu camera, grounded by a raycast and turned towards the lens.
    public static class JujutsuMainMenuDisplay
    {
        /// <summary>
        /// Name of the parent object of every placed model; GameObject.Find on this name is the
        /// only handle the placement, report, Rebuild and DestroyLineUp code uses to reach the
        /// line-up.
        /// </summary>
        const string MarkerName = "JujutsuMainMenuDisplays";
        /// <summary>
        /// Warmed models are parked far below any menu scenery so they cannot be seen while their
        /// skins load.
        /// </summary>
        static readonly Vector3 OffStage = new Vector3(0f, -900f, 0f);
        /// <summary>
        /// Model scale grows in proportion to depth, so at 18 m a figure is scaled ×1.5 and keeps
        /// roughly the apparent size it has at 12 m.
        /// </summary>
        const float ReferenceDepth = 12f; // scale is calibrated at this distance
        /// <summary>
        /// Multiplier on the head bone's height above the feet; a head bone 1.5 m up gives a crown
        /// estimate of 1.755 m.
        /// </summary>
        const float CrownOverHead = 1.17f;
        // One parked model per character that is still dressing, keyed by the
        // character's key.
        static readonly Dictionary<string, GameObject> warming = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Name of the persistent parent of the warmed models; it is looked up by name so it is not
        /// created twice.
        /// </summary>
        const string WarmupName = "JujutsuMainMenuWarmup";

        /// <summary>
        /// Both hooks are needed: onLoad builds before the title screen exists, and the Start hook
        /// places the models once a menu controller runs.
        /// </summary>
        internal static void Initialize()
        {
            On.RoR2.UI.MainMenu.MainMenuController.Start += Spawn;
            RoR2Application.onLoad += BuildDuringLoad;
        }

        // Build the models now, while the title screen does not exist, so they are
        // never visible while dressing.
        private static void BuildDuringLoad()
        {
            // Nothing is built here when menu characters are off or when the grid is chosen.
            if (!JujutsuConfig.MainMenuCharacters.Value || JujutsuConfig.MainMenuGrid.Value)
            {
                return; // the grid is performed by the title screen itself, on a visible camera
            }
            // A failure here must not break game loading, so it is only logged.
            try { BuildOutOfSight(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("menu characters: load build failed ex=" + e);
            }
        }

        /// <summary>
        /// Replaces MainMenuController.Start; the original runs first so the menu is set up before
        /// the coroutine is started on it.
        /// </summary>
        static void Spawn(On.RoR2.UI.MainMenu.MainMenuController.orig_Start original, MainMenuController self)
        {
            original(self);
            if (JujutsuConfig.MainMenuCharacters.Value)
            {
                // The coroutine is owned by the menu controller, so it stops if that controller is
                // destroyed.
                self.StartCoroutine(PlaceWhenCameraExists());
            }
        }

        /// <summary>
        /// Polls once per frame, for at most 120 frames, until a camera exists, and then either
        /// hands off to the grid or places the line-up.
        /// </summary>
        static IEnumerator PlaceWhenCameraExists()
        {
            // Covers the case where the load-time build did not run or its models were destroyed;
            // BuildOutOfSight returns early while warmed models are still alive.
            if (!JujutsuConfig.MainMenuGrid.Value)
            {
                BuildOutOfSight();
            }
            int attempt = 0;
            while (attempt < 120)
            {
                // A marker that already exists means the line-up was placed, for example by a
                // console Rebuild, so placing again would duplicate it.
                if (GameObject.Find(MarkerName)) { yield break; }
                Camera camera = FindMenuCamera();
                if (camera && JujutsuConfig.MainMenuGrid.Value)
                {
                    try { JujutsuMenuGrid.Build(camera); }
                    catch (Exception e) { Plugin.Log.LogError("menu grid: build failed ex=" + e); }
                    yield break;
                }
                if (camera)
                {
                    Plugin.Log.LogInfo("menu characters: camera name='" + camera.name + "' pos="
                        + camera.transform.position);
                    // Placement waits for materials, because a model shown before its skin arrives
                    // would appear bare.
                    yield return WaitUntilDressed();
                    // Place reparents the warmed models under the new marker, so they leave the
                    // off-stage root here.
                    try { SpawnPair(camera); }
                    catch (Exception e) { Plugin.Log.LogError("menu characters: place failed ex=" + e); }
                    // Measure once the game has had two frames to draw what was stood up.
                    yield return null;
                    yield return null;
                    // Renderer bounds and isVisible are read after drawing, which is why two
                    // frames pass first.
                    try { ReportWhatIsDrawn(camera); }
                    catch (Exception e) { Plugin.Log.LogWarning("menu characters: measure failed ex=" + e); }
                    yield break;
                }
                yield return null;
                attempt++;
            }
            Plugin.Log.LogInfo("menu characters: no camera appeared");
        }

        // What the game's own renderers say about where each model sits, how
        // large, and on what.
        static void ReportWhatIsDrawn(Camera camera)
        {
            GameObject marker = GameObject.Find(MarkerName);
            if (!marker) { Plugin.Log.LogInfo("menu characters: nothing to measure"); return; }
            // Iterates only the marker's direct children, which are the placed model roots.
            foreach (Transform instance in marker.transform)
            {
                int drawn = 0;
                int off = 0;
                Bounds box = default;
                bool any = false;
                HashSet<int> layers = new HashSet<int>();
                HashSet<string> shaders = new HashSet<string>();
                List<Renderer> chosen = new List<Renderer>();
                foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
                {
                    // Only mesh renderers count; particle, line and trail renderers are ignored.
                    if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) { continue; }
                    // Inactive renderers are counted as off and left out of the bounds.
                    if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) { off++; continue; }
                    drawn++;
                    // The first drawn renderer seeds the box, so it is not grown from the default
                    // box at the origin.
                    if (any) { box.Encapsulate(renderer.bounds); } else { box = renderer.bounds; any = true; }
                    layers.Add(renderer.gameObject.layer);
                    if (renderer.sharedMaterial && renderer.sharedMaterial.shader)
                    {
                        shaders.Add(renderer.sharedMaterial.shader.name);
                    }
                    // Only the first four drawn renderers are described, to keep the log short.
                    if (chosen.Count < 4) { chosen.Add(renderer); }
                }
                Plugin.Log.LogInfo("menu drawn: name=" + instance.name + " drawn=" + drawn
                    + " off=" + off + " root=" + instance.position
                    + " scale=" + instance.lossyScale
                    + " layers=[" + string.Join(",", layers) + "]"
                    + " shaders=[" + string.Join(" | ", shaders) + "]");
                if (any)
                {
                    Plugin.Log.LogInfo("  box centre=" + box.center + " size=" + box.size + " screen=" + Describe(camera, box));
                }
                else
                {
                    Plugin.Log.LogInfo("  bounds=none meshes=off-or-absent");
                }
                foreach (Renderer renderer in chosen)
                {
                    Plugin.Log.LogInfo("  " + Describe(renderer));
                }
                Plugin.Log.LogInfo("  " + DescribeHandedness(camera, instance));
            }
        }

        // Which hand reaches across the figure in the viewer's horizontal, and any
        // negative local scale along the right hand's ancestor chain.
        static string DescribeHandedness(Camera camera, Transform instance)
        {
            Transform right = FindBone(instance, "mixamorig:RightHand");
            Transform left = FindBone(instance, "mixamorig:LeftHand");
            if (right == null || left == null) { return "handedness: mixamorig hands=missing"; }
            // The hand offset is projected on the camera's right axis; right hand at +0.3 and left
            // at -0.3 gives across = +0.6, reported as MIRRORED.
            float across = Vector3.Dot(right.position - left.position, camera.transform.right);
            System.Text.StringBuilder chain = new System.Text.StringBuilder();
            int negatives = 0;
            // The walk goes past the model root up to the scene root, so a negative scale on the
            // marker or above is also listed.
            for (Transform walk = right; walk != null; walk = walk.parent)
            {
                if (walk.localScale.x < 0f || walk.localScale.y < 0f || walk.localScale.z < 0f)
                {
                    negatives++;
                    if (chain.Length > 0) { chain.Append(" <- "); }
                    chain.Append(walk.name + " " + walk.localScale);
                }
            }
            return "handedness: rightHand=" + (across > 0f ? "viewer-right drawn=MIRRORED" : "viewer-left drawn=true")
                + " across=" + across.ToString("+0.000;-0.000") + "m"
                + " lossyScale=" + right.lossyScale
                + " negatives=" + negatives
                + (chain.Length > 0 ? " chain=" + chain : "");
        }

        static Transform FindBone(Transform instance, string name)
        {
            // The search includes inactive children and the instance itself, and returns the first
            // match in hierarchy order; null when no transform has that exact name.
            foreach (Transform child in instance.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name) { return child; }
            }
            return null;
        }

        /// <summary>
        /// Screen extent of a world box: all eight corners go to viewport space, x and y as 0..1
        /// fractions of the screen and z as distance from the camera in world units.
        /// </summary>
        static string Describe(Camera camera, Bounds box)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            for (int corner = 0; corner < 8; corner++)
            {
                // Each bit of the corner index picks min or max on one axis; corner 5 (binary 101)
                // is max x, min y, max z.
                Vector3 point = new Vector3((corner & 1) == 0 ? box.min.x : box.max.x,
                    (corner & 2) == 0 ? box.min.y : box.max.y, (corner & 4) == 0 ? box.min.z : box.max.z);
                Vector3 viewport = camera.WorldToViewportPoint(point);
                minX = Mathf.Min(minX, viewport.x); maxX = Mathf.Max(maxX, viewport.x);
                minY = Mathf.Min(minY, viewport.y); maxY = Mathf.Max(maxY, viewport.y);
                minZ = Mathf.Min(minZ, viewport.z); maxZ = Mathf.Max(maxZ, viewport.z);
            }
            return "x=" + minX.ToString("0.00") + ".." + maxX.ToString("0.00")
                + " y=" + minY.ToString("0.00") + ".." + maxY.ToString("0.00")
                + " depth=" + minZ.ToString("0.0") + ".." + maxZ.ToString("0.0") + "m";
        }

        /// <summary>
        /// One log line for a renderer: its mesh vertex count, and for skinned meshes the bone
        /// count, the destroyed or null bone slots and the root bone.
        /// </summary>
        static string Describe(Renderer renderer)
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            string bones = "bones=unskinned";
            string mesh = "mesh=none";
            if (skinned)
            {
                int missing = 0;
                int count = skinned.bones == null ? 0 : skinned.bones.Length;
                for (int index = 0; index < count; index++)
                {
                    // A null or destroyed bone slot counts as missing.
                    if (!skinned.bones[index]) { missing++; }
                }
                bones = "bones=" + count + " missing=" + missing + " root='" + (skinned.rootBone ? skinned.rootBone.name : "NONE") + "'";
                mesh = skinned.sharedMesh ? "verts=" + skinned.sharedMesh.vertexCount : "mesh=none";
            }
            else
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                mesh = filter && filter.sharedMesh ? "verts=" + filter.sharedMesh.vertexCount : "mesh=none";
            }
            return "renderer='" + renderer.name + "' layer=" + renderer.gameObject.layer
                + " visible=" + renderer.isVisible + " " + mesh + " " + bones
                + " material='" + (renderer.sharedMaterial ? renderer.sharedMaterial.name : "NONE") + "'"
                + " shader='" + (renderer.sharedMaterial && renderer.sharedMaterial.shader ? renderer.sharedMaterial.shader.name : "none") + "'"
                + " boxCentre=" + renderer.bounds.center + " boxSize=" + renderer.bounds.size;
        }

        /// <summary>
        /// With no arguments the command only prints the current values and rebuilds.
        /// </summary>
        [ConCommand(commandName = "jujutsu_menu", flags = ConVarFlags.None,
            helpText = "jujutsu_menu [depth spread height [scale]] - moves the title screen pair and saves where they end up.")]
        public static void CcJujutsuMenu(ConCommandArgs args)
        {
            // All three of the first numbers must parse or none is written; scale is checked on
            // its own, so a fourth number applies even when the first three fail.
            if (args.Count >= 3 && TryNumber(args[0], out float depth) && TryNumber(args[1], out float spread) && TryNumber(args[2], out float height))
            {
                JujutsuConfig.MainMenuDistance.Value = depth;
                JujutsuConfig.MainMenuSpacing.Value = spread;
                JujutsuConfig.MainMenuHeight.Value = height;
            }
            if (args.Count >= 4 && TryNumber(args[3], out float scale))
            {
                JujutsuConfig.MainMenuScale.Value = scale;
            }
            Debug.Log("jujutsu_menu depth=" + Number(JujutsuConfig.MainMenuDistance.Value, "0.###")
                + " spread=" + Number(JujutsuConfig.MainMenuSpacing.Value, "0.###")
                + " height=" + Number(JujutsuConfig.MainMenuHeight.Value, "0.###")
                + " (scale " + Number(JujutsuConfig.MainMenuScale.Value, "0.###") + ")");
            // The config values are read only while placing, so the line-up is rebuilt to show
            // them.
            Rebuild();
        }

        static bool TryNumber(string text, out float value)
        {
            // Invariant culture is tried first, so "1.5" always reads as 1.5; "1,5" fails there
            // (NumberStyles.Float allows no group separator) and then succeeds under a culture
            // whose decimal separator is a comma.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Formats with the invariant culture so that logged numbers parse back through TryNumber.
        /// </summary>
        internal static string Number(float value, string format)
        {
            // numbers go into logged commands and are read back; the current
            // culture's decimal comma would not read back.
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        [ConCommand(commandName = "jujutsu_stage", flags = ConVarFlags.None,
            helpText = "jujutsu_stage - prints the title screen tableau. jujutsu_stage <who> <across> <deeper> <yaw> [size] - moves one of them. jujutsu_stage <who> pose <clip> <seconds> [sway] [rate] - reposes one of them, and 'pose none 0' takes the hold off. jujutsu_stage on|off - switches the tableau and saves that.")]
        public static void CcJujutsuStage(ConCommandArgs args)
        {
            // A single on or off switches the tableau, saves it to config and rebuilds; any other
            // first word is taken as a character key further down.
            if (args.Count == 1 && (args[0].Equals("on", StringComparison.OrdinalIgnoreCase) || args[0].Equals("off", StringComparison.OrdinalIgnoreCase)))
            {
                JujutsuConfig.MainMenuTableau.Value = args[0].Equals("on", StringComparison.OrdinalIgnoreCase);
                Debug.Log("jujutsu_stage: tableau " + (JujutsuConfig.MainMenuTableau.Value ? "on" : "off") + "; standing them up again.");
                Rebuild();
                return;
            }
            // With no arguments, lists each roster character with either its tableau placement or
            // its slot on the even line.
            if (args.Count == 0)
            {
                Debug.Log("jujutsu_stage: tableau is " + (JujutsuConfig.MainMenuTableau.Value ? "on" : "off") + ".");
                List<JujutsuCharacter> characters = JujutsuCharacters.Roster();
                // When the tableau is off, the empty map sends every character to the even line
                // branch.
                Dictionary<string, JujutsuMenuTableau.Placement> placed = JujutsuConfig.MainMenuTableau.Value
                    ? JujutsuMenuTableau.LayOut(characters, JujutsuConfig.MainMenuSpacing.Value)
                    : new Dictionary<string, JujutsuMenuTableau.Placement>(StringComparer.Ordinal);
                for (int index = 0; index < characters.Count; index++)
                {
                    if (!placed.TryGetValue(characters[index].Key, out JujutsuMenuTableau.Placement placement))
                    {
                        Debug.Log("  " + characters[index].Key + ": the even line, across "
                            + Number(JujutsuMenuTableau.LineAcross(index, characters.Count), "0.00"));
                        continue;
                    }
                    // A placement can stand away from its mark after closing up; the difference is
                    // shown only when it exceeds 0.005.
                    string standing = Mathf.Abs(placement.Across - placement.Mark.Across) > 0.005f
                        ? " (standing at " + Number(placement.Across, "0.00") + " after closing up)" : "";
                    Debug.Log("  " + (placement.Seated ? "SEATED " : "") + JujutsuMenuTableau.Describe(placement.Mark) + standing
                        + (placement.Seated ? " - " + placement.Note : ""));
                }
                return;
            }
            // Changes go to the mark object returned by For, and Rebuild reads them back through
            // LayOut and For.
            JujutsuMenuTableau.Mark mark = JujutsuMenuTableau.For(args[0]);
            if (mark == null)
            {
                Debug.Log("jujutsu_stage: nobody is staged under '" + args[0] + "'. Run it with no arguments for the names; somebody listed there as SEATED has no mark to move.");
                return;
            }
            // The pose form needs at least who, pose, clip and seconds; the seconds must parse or
            // nothing changes.
            if (args.Count >= 4 && args[1].Equals("pose", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryNumber(args[3], out float at)) { Debug.Log("jujutsu_stage: the time has to be a number."); return; }
                // "none" or "-" clears the clip, which leaves the model in its stance on the next
                // placement.
                bool none = args[2].Equals("none", StringComparison.OrdinalIgnoreCase) || args[2] == "-";
                mark.Clip = none ? null : args[2];
                mark.At = at;
                // An optional third number says how much weight moves; a fourth,
                // how long a breath takes. Left out, neither is touched.
                if (args.Count >= 5 && TryNumber(args[4], out float sway)) { mark.Sway = sway; }
                if (args.Count >= 6 && TryNumber(args[5], out float rate)) { mark.SwayRate = rate; }
            }
            else if (args.Count >= 4 && TryNumber(args[1], out float across) && TryNumber(args[2], out float deeper) && TryNumber(args[3], out float yaw))
            {
                mark.Across = across;
                mark.Deeper = deeper;
                mark.Yaw = yaw;
                if (args.Count >= 5 && TryNumber(args[4], out float size)) { mark.Size = size; }
            }
            else
            {
                Debug.Log("jujutsu_stage: expected <who> <across> <deeper> <yaw> [size], or <who> pose <clip> <seconds> [sway] [rate].");
                return;
            }
            Debug.Log("jujutsu_stage " + JujutsuMenuTableau.Describe(mark));
            // Placement reads the marks only while standing models up, so the line-up is rebuilt
            // to show the change.
            Rebuild();
        }

        // Takes the pair down and stands them up again, which is what
        // "jujutsu_menu" / "jujutsu_stage" need: moving an object that is already
        // built moves nothing.
        internal static void Rebuild()
        {
            // Destroy takes effect at the end of the frame, so the warmed models still under the
            // old marker are alive when SpawnPair runs and Place moves them under the new marker.
            GameObject old = GameObject.Find(MarkerName);
            if (old) { UnityEngine.Object.Destroy(old); }
            Camera camera = FindMenuCamera();
            // If no camera is found, or menu characters are off, the old line-up is removed and
            // nothing replaces it.
            if (camera && JujutsuConfig.MainMenuCharacters.Value)
            {
                SpawnPair(camera);
            }
        }

        // Takes the line-up down without standing it up again.
        internal static void DestroyLineUp()
        {
            // Same removal as Rebuild, with no placement after it.
            GameObject old = GameObject.Find(MarkerName);
            if (old) { UnityEngine.Object.Destroy(old); }
        }

        // Builds every character's display model off-stage, parented under a
        // warmup root that survives scene loads, and starts dressing each one.
        static void BuildOutOfSight()
        {
            // Entries whose model has been destroyed, for example with a scene the marker belonged
            // to, are removed first so they neither block a rebuild nor get reused.
            List<string> orphaned = null;
            foreach (KeyValuePair<string, GameObject> entry in warming)
            {
                if (!entry.Value) { (orphaned ?? (orphaned = new List<string>())).Add(entry.Key); }
            }
            if (orphaned != null)
            {
                for (int index = 0; index < orphaned.Count; index++)
                {
                    warming.Remove(orphaned[index]);
                }
            }
            GameObject existing = GameObject.Find(WarmupName);
            // Any live warmed model, or children left under an existing root, means a build
            // already happened, so nothing is added and no model is built twice.
            if (warming.Count > 0
                || (existing && existing.transform.childCount > 0)) { return; }
            if (!existing)
            {
                existing = new GameObject(WarmupName);
                // The root persists across scene loads, so models built during loading survive
                // until the title screen appears.
                UnityEngine.Object.DontDestroyOnLoad(existing);
            }
            existing.transform.position = OffStage;
            List<JujutsuCharacter> roster = JujutsuCharacters.Roster();
            for (int index = 0; index < roster.Count; index++)
            {
                // Characters without a survivor or display prefab are skipped; Place logs them
                // later.
                GameObject prefab = roster[index].Survivor ? roster[index].Survivor.displayPrefab : null;
                if (prefab)
                {
                    // Each instance is created at the off-stage point as a child of the root, so
                    // it starts out of sight.
                    GameObject instance = UnityEngine.Object.Instantiate(prefab, OffStage, Quaternion.identity, existing.transform);
                    instance.name = prefab.name + "MainMenu";
                    WearMenuSkin(instance, roster[index].MenuSkin, roster[index].Key);
                    // Keyed by character key; a repeated key overwrites the earlier entry.
                    warming[roster[index].Key] = instance;
                }
            }
            Plugin.Log.LogInfo("menu characters: built off-stage count=" + warming.Count + " show=when-dressed");
        }

        // Waits, bounded, for every warmed model's materials to arrive.
        private static IEnumerator WaitUntilDressed()
        {
            float waited = 0f;
            Renderer blocking = null;
            while (waited < 1.5f)
            {
                blocking = Undressed();
                if (!blocking)
                {
                    Plugin.Log.LogInfo("menu characters: dressed waited=" + waited.ToString("0.00") + "s");
                    yield break;
                }
                // Unscaled time keeps the limit in real seconds even if the time scale is zero.
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            Plugin.Log.LogWarning("menu characters: undressed limit=" + 1.5f.ToString("0")
                + "s show=anyway renderer='" + (blocking ? blocking.name : "nothing")
                + "' material='" + (blocking && blocking.sharedMaterial ? blocking.sharedMaterial.name : "none") + "'");
        }

        // A skinned mesh that is drawn but still has no material has not dressed.
        static Renderer Undressed()
        {
            foreach (GameObject instance in warming.Values)
            {
                if (!instance) { continue; }
                SkinnedMeshRenderer[] renderers = instance.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // A live model with no skinned renderers ends the scan with null, which the caller
                // reads as dressed.
                if (renderers.Length == 0) { return null; } // still discovering
                for (int index = 0; index < renderers.Length; index++)
                {
                    SkinnedMeshRenderer renderer = renderers[index];
                    if (renderer && renderer.enabled && renderer.gameObject.activeInHierarchy && !renderer.sharedMaterial)
                    {
                        return renderer;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a new marker and places every roster character under it, using tableau placements
        /// when the tableau is on and the even line otherwise, then aims gazes and checks title
        /// clearance.
        /// </summary>
        static void SpawnPair(Camera camera)
        {
            GameObject marker = new GameObject(MarkerName);

            float spacing = JujutsuConfig.MainMenuSpacing.Value;
            List<JujutsuCharacter> roster = JujutsuCharacters.Roster();
            // A tableau that is on but lays out nobody gives an empty map, which counts as not
            // staged below.
            Dictionary<string, JujutsuMenuTableau.Placement> tableau = JujutsuConfig.MainMenuTableau.Value
                ? JujutsuMenuTableau.LayOut(roster, spacing)
                : new Dictionary<string, JujutsuMenuTableau.Placement>();
            bool staged = tableau.Count > 0;
            int marks = 0;
            int seated = 0;
            foreach (JujutsuMenuTableau.Placement placement in tableau.Values)
            {
                if (placement.Seated) { seated++; } else { marks++; }
            }
            Plugin.Log.LogInfo("menu characters: installed=" + roster.Count
                + (staged ? " layout=tableau marked=" + marks + " seated=" + seated : " layout=line"));
            // Only seated placements are logged here, with their row, position and size.
            for (int index = 0; index < roster.Count; index++)
            {
                if (!tableau.TryGetValue(roster[index].Key, out JujutsuMenuTableau.Placement placement) || !placement.Seated) { continue; }
                Plugin.Log.LogInfo("menu characters: seated key=" + roster[index].Key
                    + " row=" + JujutsuMenuSeating.RowOf(placement.Mark.Deeper)
                    + " across=" + Number(placement.Across, "0.00") + " deeper=" + Number(placement.Mark.Deeper, "0.0") + "m"
                    + " size=" + Number(placement.Mark.Size, "0.00") + " note=" + placement.Note);
            }

            List<GameObject> standing = new List<GameObject>(roster.Count);
            Dictionary<string, GameObject> placed = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            for (int index = 0; index < roster.Count; index++)
            {
                // Characters missing from the tableau get no mark and stand on the even line.
                JujutsuMenuTableau.Mark mark = tableau.TryGetValue(roster[index].Key, out JujutsuMenuTableau.Placement given) ? given.Mark : null;
                float screenX = mark != null ? given.Across : JujutsuMenuTableau.LineAcross(index, roster.Count);
                // The mark's yaw is applied only when it looks at nothing, at the lens, or at
                // someone present in the tableau; a mark looking at an absent character stands
                // square to the camera.
                bool partnered = mark == null || string.IsNullOrEmpty(mark.Looks)
                    || mark.Looks == "the lens" || tableau.ContainsKey(mark.Looks);
                GameObject warmed;
                warming.TryGetValue(roster[index].Key, out warmed);
                // Viewport x is 0.5 plus spacing times the across value; spacing 0.2 and across -1
                // give 0.3.
                GameObject model = Place(marker.transform, camera,
                    roster[index].Survivor, 0.5f + spacing * screenX, mark, partnered,
                    roster[index].Key, roster[index].MenuSkin, warmed);
                if (model) { standing.Add(model); placed[roster[index].Key] = model; }
            }
            // Gazes come after every model stands, because a mark can look at a character placed
            // later.
            AimGazes(camera, roster, placed, staged);
            // Clearance is checked after all models stand, because one shared factor shrinks the
            // whole group.
            ClearTitle(camera, standing);
        }

        // Gazes are given after every member stands, because a mark can look at a
        // character placed after it. One whose target cannot be found loses its gaze.
        static void AimGazes(Camera camera, List<JujutsuCharacter> roster,
            Dictionary<string, GameObject> placed, bool staged)
        {
            for (int index = 0; index < roster.Count; index++)
            {
                GameObject model;
                if (!placed.TryGetValue(roster[index].Key, out model) || !model) { continue; }
                // The mark is fetched again by key rather than from the placement; For returns
                // null for seated characters, so they get no gaze.
                JujutsuMenuTableau.Mark mark = staged ? JujutsuMenuTableau.For(roster[index].Key) : null;
                Transform target = null;
                string aimed = null;
                if (mark != null && !string.IsNullOrEmpty(mark.Looks))
                {
                    if (mark.Looks == "the lens")
                    {
                        target = camera ? camera.transform : null;
                        aimed = "the lens";
                    }
                    else if (placed.TryGetValue(mark.Looks, out GameObject other) && other)
                    {
                        // A looked-at character is targeted at its head bone, or at its root when
                        // it has none.
                        target = FindBone(other.transform, "mixamorig:Head") ?? other.transform;
                        aimed = mark.Looks;
                    }
                }
                JujutsuMenuTableau.Gaze gaze = model.GetComponent<JujutsuMenuTableau.Gaze>();
                if (!target)
                {
                    if (gaze)
                    {
                        gaze.enabled = false;
                        // Destroy is deferred, so the gaze is disabled first to stop it acting in
                        // the meantime.
                        UnityEngine.Object.Destroy(gaze);
                        Plugin.Log.LogInfo("menu characters: gaze released key=" + roster[index].Key);
                    }
                    continue;
                }
                if (!gaze) { gaze = model.AddComponent<JujutsuMenuTableau.Gaze>(); }
                // A target is only set when a mark exists, so mark is non-null here.
                gaze.Limit = mark.GazeLimit;
                gaze.Target = target;
                Plugin.Log.LogInfo("menu characters: gaze key=" + roster[index].Key
                    + " target=" + aimed + " limit=" + mark.GazeLimit.ToString("0.#") + "°");
            }
        }

        // Stands one model at its screen position and depth, dropped onto the
        // ground below that point and turned towards the camera.
        static GameObject Place(Transform parent, Camera camera, SurvivorDef survivor, float screenX,
            JujutsuMenuTableau.Mark mark, bool partnered, string label, string menuSkin, GameObject warmed)
        {
            // A warmed model alone is enough; the prefab is only needed to build a fresh instance
            // or to read the base scale.
            GameObject prefab = survivor ? survivor.displayPrefab : null;
            if (!prefab && !warmed)
            {
                Plugin.Log.LogInfo("menu characters: no display prefab label=" + label);
                return null;
            }
            // The configured distance plus the mark's extra depth; for example 12 m plus 3 m gives
            // 15 m.
            float depth = JujutsuConfig.MainMenuDistance.Value + (mark != null ? mark.Deeper : 0f);
            float extraYaw = mark != null & partnered ? mark.Yaw : 0f;
            float size = mark != null ? mark.Size : 1f;
            // The model's spot sits at the configured screen height and at that depth in front of
            // the camera, before it is grounded.
            Vector3 spot = camera.ViewportToWorldPoint(new Vector3(screenX, JujutsuConfig.MainMenuHeight.Value, depth));
            // The ray starts 60 m above the spot and reaches 200 m down, so ground up to 140 m
            // below the spot can be found.
            Vector3 from = spot + Vector3.up * 60f;
            RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, 200f, -1, QueryTriggerInteraction.Ignore);
            bool grounded = false;
            RaycastHit floor = default;
            RaycastHit highest = default;
            bool anyHit = false;
            foreach (RaycastHit hit in hits)
            {
                // The highest hit of any kind is kept only to log what was passed over.
                if (!anyHit || hit.point.y > highest.point.y) { highest = hit; anyHit = true; }
                if (hit.normal.y < 0.5f) { continue; } // too steep to stand on
                if (parent && hit.collider.transform.IsChildOf(parent)) { continue; } // our own models
                // The lowest standable hit wins, so a prop top above the floor is passed over;
                // hits at y = 3 and y = 0 stand the model at y = 0.
                if (!grounded || hit.point.y < floor.point.y) { floor = hit; grounded = true; }
            }
            if (!grounded)
            {
                // The fallback takes the nearest hit of any slope, including the mod's own models.
                grounded = Physics.Raycast(from, Vector3.down, out floor, 200f, -1, QueryTriggerInteraction.Ignore);
            }
            string ground = grounded
                ? "hits=" + hits.Length + " floor='" + floor.collider.name + "' floorY=" + floor.point.y.ToString("0.00")
                : "hits=" + hits.Length;
            if (grounded)
            {
                // Without a hit the spot stays at its screen height and the model floats there.
                spot = floor.point;
                if (anyHit && highest.collider != floor.collider)
                {
                    Transform skippedRoot = highest.collider.transform.root;
                    ground += " skipped='" + highest.collider.name + "' skippedRoot='" + skippedRoot.name + "'"
                        + " skippedLayer=" + highest.collider.gameObject.layer
                        + " skippedY=" + highest.point.y.ToString("0.00");
                }
            }
            // The turn uses only the horizontal direction to the camera, so the model stays
            // upright.
            Vector3 toCamera = camera.transform.position - spot;
            toCamera.y = 0f;
            // A camera straight above the spot gives no horizontal direction, so the camera's
            // reversed forward is used; Vector3.forward is the last resort.
            if (toCamera.sqrMagnitude < 0.0001f)
            {
                toCamera = -camera.transform.forward;
                toCamera.y = 0f;
            }
            toCamera = toCamera.sqrMagnitude > 0.0001f ? toCamera.normalized : Vector3.forward;
            // The warmed model is reused when it exists; otherwise a fresh instance is built and
            // its skin is started here.
            GameObject instance = warmed;
            if (!instance)
            {
                instance = UnityEngine.Object.Instantiate(prefab);
                instance.name = prefab.name + "MainMenu";
                WearMenuSkin(instance, menuSkin, label);
            }
            // The angle between facing the camera's position and facing square to the lens; a
            // model off to the side gets a few degrees of toe-in.
            float toeIn = Vector3.SignedAngle(-camera.transform.forward, toCamera, Vector3.up);
            // FacesLens removes that toe-in, so the model faces along the camera's axis rather
            // than towards its position.
            if (mark != null && mark.FacesLens) { extraYaw -= toeIn; }
            instance.transform.SetPositionAndRotation(spot,
                Quaternion.AngleAxis(extraYaw, Vector3.up) * Quaternion.LookRotation(toCamera, Vector3.up));
            // World position and rotation are kept while moving under the marker.
            instance.transform.SetParent(parent, true);
            Vector3 baseScale = prefab ? prefab.transform.localScale : Vector3.one;
            // Scale is base times configured scale times mark size times depth/12; base 1, scale
            // 1, size 0.9 at 18 m gives 1.35.
            instance.transform.localScale = baseScale * (JujutsuConfig.MainMenuScale.Value * size * (depth / ReferenceDepth));
            // Characters without a tableau mark can still get a pose from ExtraPose.
            mark = mark ?? JujutsuMenuTableau.ExtraPose(label);
            string pose = StageClip(instance, mark, label, out bool posed);
            // Face and heart staging get the mark's settings only when the clip hold succeeded,
            // and null otherwise.
            JujutsuMenuFace.Stage(instance, posed ? mark.Face : null, label);
            JujutsuMenuHeart.Stage(instance, posed ? mark.Heart : null, camera, label);
            // Logged angle between the model's facing and the camera's reversed forward, after yaw
            // and toe-in.
            float offLens = Vector3.SignedAngle(-camera.transform.forward, instance.transform.forward, Vector3.up);
            Plugin.Log.LogInfo("menu characters: placed label=" + label
                + " screen=(" + screenX.ToString("0.00") + ", " + JujutsuConfig.MainMenuHeight.Value.ToString("0.00") + ")"
                + " depth=" + depth.ToString("0.0") + "m world=" + spot
                + " offLens=" + offLens.ToString("0.#") + "°"
                + " toeIn=" + toeIn.ToString("0.#") + "° extraYaw=" + extraYaw.ToString("0.#") + "°"
                + " size=×" + size.ToString("0.00") + " " + pose
                + " " + (grounded ? "grounded=true" : "grounded=false height=screen") + " " + ground);
            return instance;
        }

        // Holds the mark's clip on the model's animation driver, or leaves it in
        // its stance when there is no clip or the clip is missing.
        static string StageClip(GameObject instance, JujutsuMenuTableau.Mark mark, string label, out bool posed)
        {
            posed = false;
            GojoSatoruMod.Visuals.SukunaMixamoAnimationDriver driver =
                instance.GetComponentInChildren<GojoSatoruMod.Visuals.SukunaMixamoAnimationDriver>(true);
            if (!driver)
            {
                return mark == null || string.IsNullOrEmpty(mark.Clip)
                    ? "driver=none"
                    : "driver=none clip='" + mark.Clip + "'";
            }
            // Any earlier hold is released first, so a reused model does not keep an old pose when
            // its clip is cleared or missing.
            driver.ReleaseClip();
            if (mark == null || string.IsNullOrEmpty(mark.Clip))
            {
                return "pose=stance";
            }
            if (driver.HoldClip(mark.Clip, mark.At, mark.Sway, mark.SwayRate))
            {
                posed = true;
                return "pose=hold clip='" + mark.Clip + "' at=" + mark.At.ToString("0.00") + "s";
            }
            Plugin.Log.LogWarning("menu characters: clip missing label=" + label + " clip='" + mark.Clip + "' fallback=stance");
            return "pose=stance clip='" + mark.Clip + "' absent";
        }

        /// <summary>
        /// Shrinks all standing models by one shared factor so the highest head stays below the
        /// configured screen height, between 0.75 and 1.
        /// </summary>
        static void ClearTitle(Camera camera, List<GameObject> standing)
        {
            // The clearance is a viewport height; 1 or more means the title band is off the
            // screen, and the check is skipped.
            float ceiling = JujutsuConfig.MainMenuTitleClearance.Value;
            if (ceiling >= 1f || standing.Count == 0) { return; }
            float factor = 1f;
            string binding = "none";
            bool measured = false;
            bool bound = false;
            float tallest = float.NegativeInfinity;
            string tallestName = "none";
            for (int index = 0; index < standing.Count; index++)
            {
                GameObject model = standing[index];
                if (!TryMeasureHead(camera, model, out float head, out float feet, out string owner)) { continue; }
                measured = true;
                if (head > tallest) { tallest = head; tallestName = (model ? model.name : "?") + "/" + owner; }
                Plugin.Log.LogInfo("  " + (model ? model.name : "?") + ": headScreenY=" + head.ToString("0.000")
                    + " feetScreenY=" + feet.ToString("0.000") + " measured='" + owner + "'");
                // Heads already at or below the ceiling need no shrinking.
                if (head <= ceiling) { continue; }
                // Feet already behind the title: shrinking cannot clear it.
                if (feet >= ceiling - 0.02f)
                {
                    bound = true;
                    Plugin.Log.LogWarning("menu characters: feet above title name=" + model.name
                        + " feetScreenY=" + feet.ToString("0.000") + " ceiling=" + ceiling.ToString("0.00")
                        + " fix=nearer-or-lower correction=skipped");
                    continue;
                }
                // A zero or negative screen span cannot be shrunk, so that model only marks the
                // result as bound.
                float span = head - feet;
                if (span <= 0.0001f)
                {
                    bound = true;
                    continue;
                }
                // Scaling about the feet keeps the feet fixed on screen; feet at 0.2, head at 0.95
                // and ceiling 0.8 give (0.8-0.2)/0.75 = 0.8.
                float permitted = (ceiling - feet) / span;
                // The smallest permitted factor over all models binds, along with the model that
                // needs it.
                if (permitted < factor) { factor = permitted; binding = model.name + "/" + owner; }
            }
            if (!measured)
            {
                Plugin.Log.LogInfo("menu characters: title clearance skipped measurable=none scale=configured");
                return;
            }
            if (factor >= 1f)
            {
                Plugin.Log.LogInfo(bound
                    ? "menu characters: title not cleared tallest=" + tallestName
                        + " headScreenY=" + tallest.ToString("0.000") + " ceiling=" + ceiling.ToString("0.00")
                        + " cause=too-high-for-size scaled=no"
                    : "menu characters: title clear tallest=" + tallestName
                        + " headScreenY=" + tallest.ToString("0.000") + " ceiling=" + ceiling.ToString("0.00") + " scaled=no");
                return;
            }
            // Shrinking never goes below 0.75; with a needed factor of 0.6 the models are scaled
            // by 0.75 and the log reports the title as still covered.
            float scale = Mathf.Clamp(factor, 0.75f, 1f);
            for (int index = 0; index < standing.Count; index++)
            {
                // Multiplies onto the depth-based scale already set in Place.
                standing[index].transform.localScale *= scale;
            }
            string verdict = bound ? "title=covered cause=too-high-for-size"
                : scale > factor + 0.0001f ? "title=covered cause=floor needed=" + factor.ToString("0.000") : "title=clear";
            Plugin.Log.LogInfo("menu characters: scaled binding=" + binding
                + " standing=" + standing.Count + " ceiling=" + ceiling.ToString("0.00")
                + " factor=" + scale.ToString("0.000") + " " + verdict);
        }

        // With a head bone, the crown is taken as the head's height above the
        // feet times CrownOverHead. Without one, the tallest renderer stands in,
        // ignoring any that reach far above the median (a long accessory).
        static bool TryMeasureHead(Camera camera, GameObject instance, out float head, out float feet, out string measured)
        {
            head = 0f;
            feet = 0f;
            measured = "none";
            if (!instance) { return false; }
            Vector3 floor = instance.transform.position;
            Transform headBone = FindBone(instance.transform, "mixamorig:Head");
            if (headBone)
            {
                // The crown is measured straight up from the root, so a leaning or seated pose
                // still uses the head's height, not its sideways position.
                float crownOffset = (headBone.position.y - floor.y) * CrownOverHead;
                measured = "mixamorig:Head x" + Number(CrownOverHead, "0.00");
                head = camera.WorldToViewportPoint(new Vector3(floor.x, floor.y + crownOffset, floor.z)).y;
                feet = camera.WorldToViewportPoint(floor).y;
                return true;
            }

            List<float> heights = new List<float>();
            List<string> owners = new List<string>();
            // Without the include-inactive flag, inactive renderers are already skipped; the
            // checks below also drop disabled ones.
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>())
            {
                if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) { continue; }
                if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) { continue; }
                heights.Add(renderer.bounds.max.y - floor.y);
                owners.Add(renderer.name);
            }
            if (heights.Count == 0) { return false; }
            List<float> ordered = new List<float>(heights);
            ordered.Sort();
            // The upper middle value is taken for even counts; heights 1.7, 1.8, 1.9 and 6 give a
            // median of 1.9.
            float median = ordered[ordered.Count / 2];
            // Anything above 2.5 times the median is ignored; with a median of 1.9 the limit is
            // 4.75, so the 6 m renderer is skipped and 1.9 is used.
            float ceiling = median > 0.001f ? median * 2.5f : float.MaxValue;
            float tallest = float.NegativeInfinity;
            for (int index = 0; index < heights.Count; index++)
            {
                // Equal heights keep the first owner found.
                if (heights[index] > ceiling || heights[index] <= tallest) { continue; }
                tallest = heights[index];
                measured = owners[index];
            }
            if (float.IsNegativeInfinity(tallest)) { return false; }
            head = camera.WorldToViewportPoint(new Vector3(floor.x, floor.y + tallest, floor.z)).y;
            feet = camera.WorldToViewportPoint(floor).y;
            return true;
        }

        // Which skin the menu figure wears: the first whose name ends with the
        // character's menu skin suffix.
        static void WearMenuSkin(GameObject instance, string menuSkin, string label)
        {
            if (string.IsNullOrEmpty(menuSkin) || !instance) { return; }
            ModelSkinController controller = instance.GetComponentInChildren<ModelSkinController>(true);
            if (!controller || controller.skins == null) { return; }
            for (int index = 0; index < controller.skins.Length; index++)
            {
                SkinDef skin = controller.skins[index];
                // Matches on the end of the skin asset name, ignoring case; the first match wins.
                if (!skin || !skin.name.EndsWith(menuSkin, StringComparison.OrdinalIgnoreCase)) { continue; }
                // An inactive controller cannot start a coroutine, so the skin is skipped.
                if (!controller.isActiveAndEnabled)
                {
                    Plugin.Log.LogWarning("menu characters: skin skipped label=" + label
                        + " skin=" + skin.name + " model=inactive fallback=first");
                    return;
                }
                // The skin loads through a coroutine on the controller, so its materials may
                // arrive in later frames; WaitUntilDressed waits for that before showing the
                // models.
                controller.StartCoroutine(controller.ApplySkinAsync(index, RoR2.ContentManagement.AsyncReferenceHandleUnloadType.Preload));
                Plugin.Log.LogInfo("menu characters: skin label=" + label + " name=" + skin.name + " index=" + index);
                return;
            }
            Plugin.Log.LogWarning("menu characters: skin missing label=" + label + " suffix='" + menuSkin + "' fallback=first");
        }

        /// <summary>
        /// Camera.main is the first enabled camera tagged MainCamera; failing that, the first
        /// active, enabled camera in FindObjectsOfType order is used, and null is returned when
        /// there is none.
        /// </summary>
        internal static Camera FindMenuCamera()
        {
            if (Camera.main) { return Camera.main; }
            Camera[] cameras = UnityEngine.Object.FindObjectsOfType<Camera>();
            for (int index = 0; index < cameras.Length; index++)
            {
                if (cameras[index] && cameras[index].isActiveAndEnabled) { return cameras[index]; }
            }
            return null;
        }
    }
}
