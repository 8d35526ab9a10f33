/*
 * Collects and logs diagnostics for the mod's own survivors. When one of these bodies starts, it
 * logs a session line and adds a render watcher. It also counts network messages by kind and
 * reports their rates periodically, logs a capped stream of teleport decisions, and offers a
 * console self-test. Sent only bumps a cumulative counter per kind; Report, run every 20 seconds
 * by the ReportPeriodically coroutine once a caller starts it, compares those totals with the ones
 * it last logged. Initialize must run to hook body start and to reset the per-scene teleport cap
 * on each scene change.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace GojoSatoruMod.Components
{
    internal static class JujutsuDiagnostics
    {
        /// <summary>
        /// Seconds between Report calls, and also the divisor that turns a per-interval count into
        /// a per-second rate.
        /// </summary>
        private const float ReportInterval = 20f;
        /// <summary>
        /// A kind whose rate reaches this many messages per second in one interval gets a one-time
        /// error line; for example 2000 new messages in 20 seconds is exactly 100/s and trips it.
        /// </summary>
        private const int RunawayPerSecond = 100;
        /// <summary>
        /// Cumulative message totals per kind, only ever incremented by Sent and read by Report and
        /// the self-test.
        /// </summary>
        private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        /// <summary>
        /// Total per kind as of the last traffic line, so each report shows only growth since then.
        /// </summary>
        private static readonly Dictionary<string, int> reported = new Dictionary<string, int>();
        /// <summary>
        /// Kinds already flagged as runaway; HashSet.Add returning false keeps the error to once
        /// per kind.
        /// </summary>
        private static readonly HashSet<string> runaway = new HashSet<string>();

        /// <summary>
        /// Teleport lines logged in the current scene, reset to zero by the scene-change handler in
        /// Initialize.
        /// </summary>
        private static int teleportsReported;
        private const int MostTeleportsReported = 24;
        /// <summary>
        /// Body names that have already been given a session line.
        /// </summary>
        private static readonly HashSet<string> describedBodies = new HashSet<string>();

        internal static void Initialize()
        {
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            SceneManager.activeSceneChanged += (Scene went, Scene arrived) =>
            {
                teleportsReported = 0;
            };
        }

        private static void OnBodyStart(CharacterBody body)
        {
            // Only the mod's own survivors are described and watched; every other body returns
            // here.
            if (!body || !Content.JujutsuOurSurvivors.Includes(body))
            {
                return;
            }
            // A null name becomes an empty key so it can be stored. Only the first body with a
            // given name gets a session line, but every qualifying body start still adds a new
            // watch component.
            string name = body.name ?? string.Empty;
            if (describedBodies.Add(name))
            {
                ReportSession(body);
            }
            body.gameObject.AddComponent<JujutsuVisibilityWatch>();
        }

        internal static void Sent(string kind)
        {
            int count;
            // TryGetValue leaves count at 0 for an unseen kind, so the first call stores 1.
            counts.TryGetValue(kind, out count);
            counts[kind] = count + 1;
        }

        internal static IEnumerator ReportPeriodically()
        {
            while (true)
            {
                // WaitForSeconds runs on scaled time, so a slowed game stretches the real gap
                // between reports while the rate still divides by 20.
                yield return new WaitForSeconds(ReportInterval);
                Report();
            }
        }

        private static void Report()
        {
            // No kind has been counted yet, so there is nothing to compare.
            if (counts.Count == 0)
            {
                return;
            }
            StringBuilder line = null;
            foreach (KeyValuePair<string, int> pair in counts)
            {
                int was;
                reported.TryGetValue(pair.Key, out was);
                // Growth since the last line; a kind with no new messages is left out of this
                // report and keeps its stored total.
                int sinceLast = pair.Value - was;
                if (sinceLast <= 0)
                {
                    continue;
                }
                reported[pair.Key] = pair.Value;
                // Example: 50 new messages in the interval give a rate of 2.5/s.
                float rate = sinceLast / ReportInterval;
                if (rate >= RunawayPerSecond && runaway.Add(pair.Key))
                {
                    Plugin.Log.LogError(
                        "network: runaway kind=" + pair.Key + " " +
                        "rate=" + rate.ToString("F0") + "/s " +
                        "likely=relay-echo risk=crash reported=once");
                }
                // The builder is only created once some kind has grown, so an interval with no
                // growth logs nothing at all.
                line = line ?? new StringBuilder("network: traffic ");
                line.Append(pair.Key).Append('=').Append(sinceLast).Append('(')
                    .Append(rate.ToString("F1")).Append("/s) ");
            }
            if (line != null)
            {
                Plugin.Log.LogInfo(line.ToString().TrimEnd());
            }
        }

        internal static void ReportSession(CharacterBody body)
        {
            if (!body)
            {
                return;
            }
            // Server and client both active means a host, server alone means a dedicated server,
            // and anything else is a client.
            string role = NetworkServer.active ? NetworkClient.active ? "host" : "dedicated server" : "client";
            int players = PlayerCharacterMasterController.instances != null
                ? PlayerCharacterMasterController.instances.Count : 0;
            Plugin.Log.LogInfo(
                "session: role=" + role + " players=" + players + " " +
                "body=" + body.GetDisplayName() + " " +
                "netId=" + (body.networkIdentity ? body.networkIdentity.netId.ToString() : "none") + " " +
                "authority=" + Util.HasEffectiveAuthority(body.gameObject) + " " +
                "playerControlled=" + body.isPlayerControlled);
        }

        [ConCommand(commandName = "jujutsu_selftest",
            helpText = "Checks the mod's teleport decisions and its network traffic without needing a second player.")]
        public static void CcJujutsuSelfTest(ConCommandArgs args)
        {
            // Prefers the body of whoever ran the command and otherwise takes the first local
            // user's cached body.
            CharacterBody body = args.senderBody ?? (LocalUserManager.GetFirstLocalUser() != null
                ? LocalUserManager.GetFirstLocalUser().cachedBody : null);
            if (!body)
            {
                Debug.Log("jujutsu_selftest: no body to test from. Start a run.");
                return;
            }
            Debug.Log("jujutsu_selftest: teleport, from " + body.footPosition.ToString("F1"));
            int refused = 0;
            int overRefused = 0;
            // Three radii times eight headings give the 24 destinations counted in the summary
            // line.
            float[] tries = { 4f, 12f, 25f };
            foreach (float distance in tries)
            {
                for (int i = 0; i < 8; i++)
                {
                    // Headings are 45 degrees apart; at i = 2 the angle is pi/2, so the target
                    // lies distance units along +z with no x offset.
                    float angle = i * Mathf.PI * 2f / 8f;
                    Vector3 wanted = body.footPosition + new Vector3(
                        Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    Vector3 given = JujutsuTeleport.SafePoint(body.footPosition, wanted, body);
                    // Unity's Vector3 equality is approximate, so tiny floating differences still
                    // count as taken as asked.
                    if (given == wanted)
                    {
                        continue;
                    }
                    refused++;
                    // A result equal to the starting foot position is counted as having nowhere to
                    // go.
                    if (given == body.footPosition)
                    {
                        overRefused++;
                    }
                }
            }
            Debug.Log(
                "  24 destinations tried: " + (24 - refused) + " taken as asked, " +
                refused + " refused, " + overRefused + " of those with nowhere to go. " +
                "On open ground almost all should be taken; if most are refused standing in a field, the solver is broken again.");
            Debug.Log("jujutsu_selftest: network traffic so far");
            if (counts.Count == 0)
            {
                Debug.Log("  nothing sent or received yet.");
            }
            // Prints cumulative totals since load, not the per-interval growth that Report shows.
            foreach (KeyValuePair<string, int> pair in counts)
            {
                Debug.Log("  " + pair.Key + ": " + pair.Value);
            }
            Debug.Log("  A RECEIVED count climbing well past its sent count is a message being relayed back to whoever sent it, which is the shape that crashed 4.142.");
        }

        /// <summary>
        /// Reads a named instance field, then a named instance property, of any visibility and
        /// returns the value as text. Otherwise it returns a marker: n/a for a null target, absent
        /// when neither member exists, or unreadable with the exception type when reflection
        /// throws.
        /// </summary>
        internal static string Read(object target, string field)
        {
            if (target == null)
            {
                return "n/a";
            }
            try
            {
                FieldInfo f = target.GetType().GetField(field,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                {
                    return System.Convert.ToString(f.GetValue(target));
                }
                PropertyInfo p = target.GetType().GetProperty(field,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return p != null ? System.Convert.ToString(p.GetValue(target, null)) : "absent";
            }
            catch (System.Exception e)
            {
                return "unreadable (" + e.GetType().Name + ")";
            }
        }

        internal static void Teleport(string ability, Vector3 wanted, Vector3 given, string why)
        {
            // At most 24 lines per scene; further calls in the same scene return without logging.
            if (teleportsReported >= MostTeleportsReported)
            {
                return;
            }
            teleportsReported++;
            float off = Vector3.Distance(wanted, given);
            Plugin.Log.LogInfo(
                "teleport: ability=" + ability + " asked=" + wanted.ToString("F1") + " " +
                "got=" + given.ToString("F1") + " why=" + why +
                (off > 0.01f ? " offFromAsked=" + off.ToString("F1") + "m" : string.Empty));
        }
    }

    internal sealed class JujutsuVisibilityWatch : MonoBehaviour
    {
        /// <summary>
        /// Shader property id that DrawnFade looks for in renderer property blocks.
        /// </summary>
        private static readonly int FadeProperty = Shader.PropertyToID("_Fade");
        private const float Interval = 2f;
        private const int MostReports = 8;

        /// <summary>
        /// One block shared by every watch; each GetPropertyBlock call overwrites it before it is
        /// read.
        /// </summary>
        private static MaterialPropertyBlock fadeBlock;

        private CharacterModel model;
        private CharacterBody body;
        /// <summary>
        /// Previous state string; a repeat of it is not logged and does not count toward the cap.
        /// </summary>
        private string last;
        /// <summary>
        /// Next unscaled time a sample is due; because it starts at zero, the first Update samples
        /// at once.
        /// </summary>
        private float next;
        private int reports;

        private void Start()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Caches the model once found. It looks through the ModelLocator's model transform when
        /// there is one, and only searches children, inactive ones included, when there is none.
        /// </summary>
        private bool Found()
        {
            if (model)
            {
                return true;
            }
            ModelLocator locator = GetComponent<ModelLocator>();
            Transform modelTransform = locator ? locator.modelTransform : null;
            model = modelTransform ? modelTransform.GetComponent<CharacterModel>()
                : GetComponentInChildren<CharacterModel>(true);
            return model;
        }

        private void Update()
        {
            // Unscaled time keeps sampling going while the game is paused or slowed; after eight
            // logged changes the watch goes quiet for good.
            if (Time.unscaledTime < next || reports >= MostReports)
            {
                return;
            }
            // The next check is scheduled before the model lookup, so a body whose model is not
            // found yet retries two seconds later.
            next = Time.unscaledTime + Interval;
            if (!Found())
            {
                return;
            }
            int on = 0;
            int off = 0;
            // Counts only the renderers the model itself tracks, skipping entries whose renderer
            // is destroyed or missing.
            if (model.baseRendererInfos != null)
            {
                foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
                {
                    if (!info.renderer)
                    {
                        continue;
                    }
                    if (info.renderer.enabled)
                    {
                        on++;
                    }
                    else
                    {
                        off++;
                    }
                }
            }
            int noDefaultMaterial = 0;
            if (model.baseRendererInfos != null)
            {
                foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
                {
                    if (info.renderer && !info.defaultMaterial)
                    {
                        noDefaultMaterial++;
                    }
                }
            }
            string cloak = "n/a";
            if (body)
            {
                try
                {
                    // Shows the two buff states as True/False text; any exception leaves the
                    // marker unreadable.
                    cloak = body.HasBuff(RoR2Content.Buffs.Cloak) + "/" +
                        body.HasBuff(RoR2Content.Buffs.CloakSpeed);
                }
                catch (System.Exception)
                {
                    cloak = "unreadable";
                }
            }
            // Fade values are part of the state, so a fade in progress changes the string at each
            // sample and can use up all eight reports.
            string state =
                "visibility=" + JujutsuDiagnostics.Read(model, "visibility") + " " +
                "fadeWants=" + WantedFade().ToString("0.00") + " fadeDrawn=" + DrawnFade() + " " +
                "invisibilityCount=" + JujutsuDiagnostics.Read(model, "invisibilityCount") + " " +
                "renderersOn=" + on + " renderersOff=" + off + " " +
                "onScreen=" + OnScreen() + " " +
                "noDefaultMaterial=" + noDefaultMaterial + " " +
                "cloak/cloakSpeed=" + cloak;
            if (state == last)
            {
                return;
            }
            last = state;
            reports++;
            Plugin.Log.LogInfo(
                "render: body=" + (body ? body.GetDisplayName() : name) + " " + state + " " +
                "authority=" + Util.HasEffectiveAuthority(gameObject) + " " +
                "server=" + NetworkServer.active + " changesOnly=true cap=" + MostReports);
        }

        /// <summary>
        /// Parses the model's fade member with the invariant culture; a marker from Read, such as
        /// absent or n/a, fails to parse and yields NaN.
        /// </summary>
        private float WantedFade()
        {
            float fade;
            return float.TryParse(JujutsuDiagnostics.Read(model, "fade"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out fade) ? fade : float.NaN;
        }

        /// <summary>
        /// Counts skinned and plain mesh renderers anywhere under the model that are enabled and
        /// active in the hierarchy, including ones the model does not track; other renderer types
        /// are ignored.
        /// </summary>
        private string OnScreen()
        {
            int skinned = 0;
            int mesh = 0;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (renderer is SkinnedMeshRenderer)
                {
                    skinned++;
                }
                else if (renderer is MeshRenderer)
                {
                    mesh++;
                }
            }
            // Example: two skinned and one mesh renderer give skinned:2+mesh:1.
            return skinned + mesh == 0 ? "NONE" : "skinned:" + skinned + "+mesh:" + mesh;
        }

        /// <summary>
        /// Reports the _Fade values set in renderer property blocks, not the values held by
        /// materials.
        /// </summary>
        private string DrawnFade()
        {
            fadeBlock = fadeBlock ?? new MaterialPropertyBlock();
            float lowest = float.PositiveInfinity;
            float highest = float.NegativeInfinity;
            int found = 0;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer)
                {
                    continue;
                }
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
                {
                    continue;
                }
                renderer.GetPropertyBlock(fadeBlock);
                if (!fadeBlock.HasFloat(FadeProperty))
                {
                    continue;
                }
                float fade = fadeBlock.GetFloat(FadeProperty);
                lowest = Mathf.Min(lowest, fade);
                highest = Mathf.Max(highest, fade);
                found++;
            }
            // No block carries _Fade, so whatever each material holds is in effect.
            if (found == 0)
            {
                return "unset(material-default)";
            }
            // Example: values 0.40 and 1.00 across three renderers give 0.40-1.00/n=3, while equal
            // values give a single number.
            if (!Mathf.Approximately(lowest, highest))
            {
                return lowest.ToString("0.00") + "-" + highest.ToString("0.00") + "/n=" + found;
            }
            return lowest.ToString("0.00") + "/n=" + found;
        }
    }
}
