using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // The passive: while the Six Eyes are open, Gojo regrows on the clock. A
    // slice of his full combined health per second is spent on missing health
    // first, then on barrier up to the configured cap of his combined health.
    [DefaultExecutionOrder(10000)]
    internal sealed class SixEyesController : MonoBehaviour
    {
        CharacterBody body;
        TemporaryVisualEffect suppressedBarrierEffect;
        Renderer[] barrierRenderers;
        Light[] barrierLights;
        float stopwatch;
        // The reveal: the Six Eyes read the stage a few seconds after it
        // loads, and again whenever the Domain starts standing.
        internal const float StageScanRadius = 80f;
        internal const float DomainScanRadius = 64f;
        // How long revealed interactables stay revealed.
        internal const float RevealSeconds = 10f;
        static Stage scannedStage;
        // Which bodies were read on the stage just loaded.
        readonly static HashSet<UnityEngine.Object> scannedOnStage = new HashSet<UnityEngine.Object>();
        static GameObject scanPulseEffect;
        // ChestRevealer's own speed field, taken from the scanner template;
        // the fallback holds until the template reads.
        static float scanTravelSpeed = 10f;
        // The template's own pulse-effect scale.
        static float scanEffectScale = 1f;
        const float StageScanDelay = 3f;
        static bool scanTemplateRead, stageScanLogged, domainScanLogged;
        float scanAge;
        bool stageScanDone;
        DomainFieldController domain;
        bool domainLooked;
        // A new cast: the Domain starting to stand, or its stood clock
        // rewinding past what was last read.
        bool domainWasStanding;
        float domainLastStood;

        void Awake() { body = GetComponent<CharacterBody>(); }

        /// <summary>
        /// The reveal runs before the server check because it belongs to the client with authority.
        /// Only the regrowth is server-side.
        /// </summary>
        void FixedUpdate()
        {
            ReadTheStage();
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive)
                return;
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch < 1f)
                return;
            // Subtracting rather than zeroing keeps the remainder, so ticks stay one second apart
            // on average.
            stopwatch -= 1f;
            HealthComponent health = body.healthComponent;
            // Worked example: with 500 combined health and BarrierPerSecond 0.02, 10 is regrown
            // each second. If 4 health is missing, 4 heals and 6 goes to barrier. Under a 0.5 cap
            // the ceiling is 250, so a barrier of 246 takes only 4 more.
            float regrow = health.fullCombinedHealth * Mathf.Max(0f, JujutsuConfig.BarrierPerSecond.Value);
            if (regrow <= 0f)
                return;
            // Only plain health counts as missing; shield is not refilled here.
            float missingHealth = health.fullHealth - health.health;
            if (missingHealth > 0f)
            {
                float mended = Mathf.Min(regrow, missingHealth);
                health.Heal(mended, default(ProcChainMask), false);
                regrow -= mended;
                if (regrow <= 0f)
                    return;
            }
            float ceiling = health.fullCombinedHealth * Mathf.Max(0f, JujutsuConfig.BarrierCap.Value);
            float room = ceiling - health.barrier;
            if (room <= 0f)
                return;
            health.AddBarrier(Mathf.Min(regrow, room));
        }

        // The reveal: a few seconds after the player's body with authority
        // stands on a stage, the Six Eyes read it once.
        void ReadTheStage()
        {
            if (!body || !body.hasEffectiveAuthority || !body.isPlayerControlled
                || !body.healthComponent || !body.healthComponent.alive)
                return;
            if (!stageScanDone)
            {
                scanAge += Time.fixedDeltaTime;
                if (scanAge >= StageScanDelay)
                {
                    // Marked done before the pulse, so a failed pulse is not retried on this body.
                    // FirstReadOnStage is evaluated before Pulse, and Pulse before the log flag,
                    // so the reveal does not depend on whether it was already logged.
                    stageScanDone = true;
                    // Once per body per stage.
                    if (FirstReadOnStage() && Pulse(StageScanRadius) && !stageScanLogged)
                    {
                        stageScanLogged = true;
                        Plugin.Log.LogInfo($"Six Eyes read the stage: {body.GetDisplayName()} {StageScanRadius:0} m for {RevealSeconds:0} s");
                    }
                }
            }
            // The Domain's reveal: the first moment of each cast.
            if (!domain)
            {
                // The Domain component is looked up once, never each fixed tick.
                if (domainLooked)
                    return;
                domainLooked = true;
                domain = GetComponent<DomainFieldController>();
                if (!domain)
                    return;
            }
            bool standing = domain.DomainStanding;
            float seconds = domain.DomainStoodSeconds;
            // A cast is recognised either when standing begins or when the stood clock runs
            // backwards, which means a recast while the Domain was already standing.
            if (standing && (!domainWasStanding || seconds < domainLastStood)
                && Pulse(DomainScanRadius) && !domainScanLogged)
            {
                domainScanLogged = true;
                Plugin.Log.LogInfo($"Six Eyes read the void: {body.GetDisplayName()} {DomainScanRadius:0} m for {RevealSeconds:0} s");
            }
            // These are remembered every tick, so a cast is recognised only on its first tick.
            domainWasStanding = standing;
            domainLastStood = seconds;
        }

        // True exactly once per stage for each body, keyed by its master
        // where it has one.
        bool FirstReadOnStage()
        {
            Stage loaded = Stage.instance;
            if (loaded != scannedStage)
            {
                scannedStage = loaded;
                scannedOnStage.Clear();
            }
            // Keying by master means a body respawned on the same stage under the same master does
            // not read the stage again.
            UnityEngine.Object key = body.master ? (UnityEngine.Object)body.master : body;
            return scannedOnStage.Add(key);
        }

        bool Pulse(float radius)
        {
            ReadScanTemplate();
            if (!scanPulseEffect)
                return false;
            GameObject probe = new GameObject("SixEyesRead");
            // The probe is inactive and the revealer disabled, so only the explicit Pulse call
            // runs.
            probe.SetActive(false);
            probe.transform.position = body.corePosition;
            try
            {
                ChestRevealer revealer = probe.AddComponent<ChestRevealer>();
                revealer.enabled = false;
                revealer.radius = radius;
                revealer.revealDuration = RevealSeconds;
                revealer.pulseTravelSpeed = scanTravelSpeed;
                revealer.pulseEffectPrefab = scanPulseEffect;
                revealer.pulseEffectScale = scanEffectScale;
                revealer.Pulse();
            }
            finally
            {
                // The probe goes whether or not Pulse throws.
                UnityEngine.Object.Destroy(probe);
            }
            return true;
        }

        // The effect the chest scanner dresses its passes in, read once per
        // session. A failed read leaves the stage read off.
        static void ReadScanTemplate()
        {
            if (scanTemplateRead)
                return;
            // Set before loading, so a missing template is reported once and never loaded again.
            scanTemplateRead = true;
            GameObject scanner = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/ChestScanner");
            ChestRevealer template = scanner ? scanner.GetComponent<ChestRevealer>() : null;
            if (!template || !template.pulseEffectPrefab)
            {
                Plugin.Log.LogWarning("Six Eyes: the vanilla ChestScanner prefab or its pulse ring is missing; the stage read stays off");
                return;
            }
            scanPulseEffect = template.pulseEffectPrefab;
            // A template speed of zero or below keeps the fallback speed.
            scanTravelSpeed = template.pulseTravelSpeed > 0f ? template.pulseTravelSpeed : scanTravelSpeed;
            scanEffectScale = template.pulseEffectScale;
        }

        /// <summary>
        /// This component runs late in execution order, so its LateUpdate comes after default-order
        /// scripts that may turn the barrier visual back on.
        /// </summary>
        void LateUpdate()
        {
            if (!body)
                return;
            TemporaryVisualEffect barrier = body.barrierTempEffectInstance;
            // Children are gathered only when the barrier instance changes. They are still
            // disabled every frame because the effect can re-enable them.
            if (barrier != suppressedBarrierEffect)
            {
                // The renderer list belongs to this one instance.
                suppressedBarrierEffect = barrier;
                Transform visual = barrier && barrier.visualTransform
                    ? barrier.visualTransform
                    : ((barrier ? barrier.transform : null));
                barrierRenderers = visual ? visual.GetComponentsInChildren<Renderer>(true) : null;
                barrierLights = visual ? visual.GetComponentsInChildren<Light>(true) : null;
            }
            DisableComponents(barrierRenderers);
            DisableComponents(barrierLights);
        }

        // The base game's temporary barrier visual stays hidden on this body:
        // only that instance's renderers and lights are disabled.
        static void DisableComponents(Renderer[] renderers)
        {
            if (renderers == null)
                return;
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i])
                    renderers[i].enabled = false;
        }

        static void DisableComponents(Light[] lights)
        {
            if (lights == null)
                return;
            for (int i = 0; i < lights.Length; i++)
                if (lights[i])
                    lights[i].enabled = false;
        }
    }
}
