using System;
using System.Collections.Generic;
using UnityEngine;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Visuals
{
    // The Unlimited Void domain: a dome of shells seals in, the void rim rises, falls slide down in
    // columns and star specks resolve. Falls and stars are LineRenderers. On release the domain opens
    // outward and throws dust and embers.
    internal sealed class RuntimeDomainVisual : MonoBehaviour
    {
        /// <summary>
        /// Shell i has a nominal scale of radius*(1.98 - 0.22*i). That gives 1.98, 1.76 and 1.54
        /// times the radius, so the shells nest from the outermost down.
        /// </summary>
        const int Shells = 3;
        // Counts and strength scale with rank in Initialize (fallCount = 26 + FallsPerRank*rank,
        // starCount = 64 + StarsPerRank*rank, shellAlpha = 0.07 + 0.01*rank, light = 2.4 + 0.35*rank).
        // shellBlack pushes the shells toward black (0.07*rank).
        const int BaseFalls = 26, RimSegments = 96;
        const int FallsPerRank = 6, StarsPerRank = 20;
        const float ShellAlphaPerRank = 0.01f, ShellBlackPerRank = 0.07f, LightPerRank = 0.35f;
        const int BaseStars = 64;
        float shellBlack;                                             // black mixed into the shells
        const float FallSeconds = 1.9f, FallLength = 0.14f;
        const float SealSeconds = 0.7f;
        const float OpenSeconds = 1.6f;
        const float VignetteStrength = 0.42f;                         // edge dims, centre stays lit
        // The screen veil is held for a bounded time and refreshed every few seconds while the domain is active.
        const float VignetteHoldSeconds = 12f, VignetteRefreshSeconds = 6f;

        Transform[] shells;
        GojoEffectVisual.Skin[] shellSkins;
        LineRenderer[] falls;
        Vector3[] fallAxes;            // fixed local column each fall slides down
        float[] fallOffsets, fallSpeeds;
        GojoEffectVisual.Skin[] fallSkins;
        LineRenderer[] stars;
        GojoEffectVisual.Skin starSkin;
        GameObject rim;
        Mesh rimMesh;
        GojoEffectVisual.Skin rimSkin;
        JujutsuGroundField ground;
        Func<float, float> rimLift;    // ground-follow lift around the rim
        ParticleSystem drift;

        int fallCount = BaseFalls, starCount = BaseStars;
        float shellAlpha = 0.07f, lightIntensity = 2.4f;
        Light domainLight;
        readonly List<Material> materials = new List<Material>();
        float drawAlpha = 1f;
        Color colour, shellColour;
        float radius, rimRadius, duration, age;
        bool opening;
        // Veil hold: taken on Seal (inside the radius), released on Dismiss or destroy. 0 = not held.
        int             vignetteTicket;
        // Next time the held veil is refreshed.
        float           vignetteHeldAt;

        internal void Initialize(float domainRadius, float lifetime, Color? tint = null, Color? shellTint = null, int rank = 0)
        {
            // Radius is floored at 4 and lifetime at 0.5s, so the seal and open timings always
            // have room to run.
            radius = Mathf.Max(4f, domainRadius);
            duration = Mathf.Max(0.5f, lifetime);
            // At the top rank of 10 this gives 86 falls, 264 stars, shell alpha 0.17, shell black
            // 0.7 and light 5.9.
            rank = Mathf.Clamp(rank, 0, 10);
            fallCount = BaseFalls + FallsPerRank * rank;
            starCount = BaseStars + StarsPerRank * rank;
            shellAlpha = 0.07f + ShellAlphaPerRank * rank;
            shellBlack = ShellBlackPerRank * rank;
            lightIntensity = 2.4f + LightPerRank * rank;
            colour = tint ?? GojoAssets.DomainGlow;
            shellColour = shellTint ?? colour;        // shells fall back to the domain tint
            // A tint with alpha at or below 0 is treated as 1. Any other alpha scales every
            // layer's strength.
            drawAlpha = Mathf.Clamp01(colour.a <= 0f ? 1f : colour.a); // alpha 0 means full strength
            rimRadius = radius;
            // Sample the ground under the domain so the rim can follow slopes.
            ground = JujutsuGroundField.Sample(transform.position, radius, 24, 3);
            // The delegate is stored once, so UpdateRim passes the same instance every frame
            // instead of converting the method group again.
            rimLift = RimLiftAt;
            BuildShells();
            BuildRim();
            BuildFalls();
            BuildStars();
            BuildDrift();
            domainLight = JujutsuFxLights.TryAdd(gameObject, Color.Lerp(colour, Color.black, 0.3f), lightIntensity, radius * 1.05f, true);
            // Runs last because Seal reads shellColour, duration and drawAlpha, which are set
            // above.
            Seal();
        }

        void BuildShells()
        {
            shells = new Transform[Shells];
            shellSkins = new GojoEffectVisual.Skin[Shells];
            for (int i = 0; i < Shells; i++)
            {
                GameObject shell = JujutsuPrimitives.Sphere("DomainShell_" + i, Vector3.zero, false);
                shell.transform.SetParent(transform, false);
                shell.transform.localScale = Vector3.one * (radius * (1.98f - i * 0.22f));
                shells[i] = shell.transform;
                Renderer renderer = shell.GetComponent<Renderer>();
                if (renderer != null)
                {
                    JujutsuFxMaterials.PrepareRenderer(renderer);
                    // Deeper shells darken by 0.18 per index plus the rank black, clamped to 1. At
                    // rank 10 shell 2 gets 0.36 + 0.7, so it is fully black.
                    Color c = Color.Lerp(shellColour, Color.black, Mathf.Clamp01(i * 0.18f + shellBlack));
                    c.a = shellAlpha * drawAlpha;
                    shellSkins[i] = Track(GojoEffectVisual.BuildSkin("matDomainShell" + i, c,
                        i == 0 ? JujutsuFxLayer.Haze : JujutsuFxLayer.Body, JujutsuFxTextures.Grain));
                    renderer.sharedMaterial = shellSkins[i].Material;
                }
            }
        }

        void BuildRim()
        {
            Color bright = colour; bright.a = 0.85f * drawAlpha;
            rimSkin = Track(GojoEffectVisual.BuildSkin("matDomainRim", bright, JujutsuFxLayer.Body, null));
            MeshRenderer rimRenderer;
            rim = JujutsuFxMesh.Object("DomainRim", out rimMesh, out rimRenderer);
            rimRenderer.sharedMaterial = rimSkin.Material;
            rim.transform.SetParent(transform, false);
            rim.transform.localPosition = Vector3.zero;
            JujutsuFxBudget.Register(rim, JujutsuFxBudget.Kind.Mesh);
        }

        void BuildFalls()
        {
            fallSkins = new GojoEffectVisual.Skin[3];
            for (int i = 0; i < fallSkins.Length; i++)
            {
                Color c = Color.Lerp(colour, Color.white, 0.35f);
                c.a = 0.9f * drawAlpha;
                fallSkins[i] = Track(GojoEffectVisual.BuildSkin("matDomainFall" + i, c,
                    i == 0 ? JujutsuFxLayer.Core : (i == 1 ? JujutsuFxLayer.Haze : JujutsuFxLayer.Body),
                    JujutsuFxTextures.Streak, GojoEffectVisual.LookFor(colour)));
            }
            falls = new LineRenderer[fallCount];
            fallAxes = new Vector3[fallCount];
            fallOffsets = new float[fallCount];
            fallSpeeds = new float[fallCount];
            for (int i = 0; i < fallCount; i++)
            {
                // Columns stay within 92% of the radius so falls never sit on the dome edge.
                Vector2 disc = UnityEngine.Random.insideUnitCircle * (radius * 0.92f);
                fallAxes[i] = new Vector3(disc.x, 0f, disc.y);
                fallOffsets[i] = UnityEngine.Random.value;
                fallSpeeds[i] = UnityEngine.Random.Range(0.7f, 1.5f);
                // The three fall skins are shared round-robin across all columns.
                falls[i] = MakeLine("DomainFall_" + i, fallSkins[i % fallSkins.Length].Material, 2);
                falls[i].widthMultiplier = radius * 0.012f;
            }
        }

        void BuildStars()
        {
            Color c = Color.Lerp(colour, Color.white, 0.8f); c.a = 0.9f;
            starSkin = Track(GojoEffectVisual.BuildSkin("matDomainStars", c, JujutsuFxLayer.Core, JujutsuFxTextures.Spark, GojoEffectVisual.LookFor(colour)));
            stars = new LineRenderer[starCount];
            for (int i = 0; i < starCount; i++)
            {
                LineRenderer line = MakeLine("DomainStar_" + i, starSkin.Material, 2);
                // Upper hemisphere just inside the dome.
                Vector3 spot = UnityEngine.Random.onUnitSphere * (radius * 0.94f);
                // Folding y to its absolute value keeps every star in the upper hemisphere. The
                // 0.9 factor flattens the dome slightly.
                spot.y = Mathf.Abs(spot.y) * 0.9f;
                Vector3 half = UnityEngine.Random.onUnitSphere * (radius * 0.012f);
                line.SetPosition(0, spot - half);
                line.SetPosition(1, spot + half);
                // Raising to the power 2.2 biases stars toward dim. Brightness spans 0.22 to 1,
                // and brighter stars are also drawn wider.
                float bright = Mathf.Lerp(0.22f, 1f, Mathf.Pow(UnityEngine.Random.value, 2.2f));
                Color star = new Color(bright, bright, bright, 1f);
                line.startColor = star; line.endColor = star;
                line.widthMultiplier = radius * Mathf.Lerp(0.004f, 0.011f, bright);
                stars[i] = line;
            }
        }

        void BuildDrift() =>
            drift = JujutsuMotes.Attach(transform, Color.Lerp(colour, Color.white, 0.3f), radius * 0.25f, JujutsuMoteKind.Ember);

        // Flash and veil for a local camera inside the domain.
        void Seal()
        {
            Vector3 at = transform.position;
            Camera local = Camera.main;
            // 1.44 is 1.2 squared, so a camera within 1.2 times the radius counts as inside. A
            // camera farther out gets no flash or veil.
            if (local == null || (local.transform.position - at).sqrMagnitude >= radius * radius * 1.44f) return;
            Color bright = Color.Lerp(colour, Color.white, 0.5f); bright.a = 0.4f * drawAlpha;
            JujutsuFxScreen.Flash(bright, 0.28f);
            vignetteTicket = JujutsuFxScreen.Vignette(Color.Lerp(shellColour, Color.black, 0.45f),
                Mathf.Min(duration, VignetteHoldSeconds), VignetteStrength);
            // Veil timing uses unscaled time, so refreshes still happen while the game's time
            // scale is changed. Age uses scaled time.
            vignetteHeldAt = Time.unscaledTime + VignetteRefreshSeconds;
        }

        // A new domain takes the veil over from an old one, so the held overlay carries across a regrow.
        internal void TakeVignetteFrom(RuntimeDomainVisual old)
        {
            if (old == null || old.vignetteTicket == 0) return;
            // This domain already holds a veil: release the old one instead.
            if (vignetteTicket != 0) { JujutsuFxScreen.ReleaseVignette(old.vignetteTicket); old.vignetteTicket = 0; return; }
            vignetteTicket = old.vignetteTicket;
            vignetteHeldAt = old.vignetteHeldAt;
            old.vignetteTicket = 0;   // the old domain must never release or refresh the veil it gave away
        }

        // Keeps a long-held veil alive while the domain is still active.
        void HoldVignette()
        {
            // Refreshing stops once the release starts. The veil is then released by Dismiss or
            // OnDestroy.
            if (vignetteTicket == 0 || opening || Time.unscaledTime < vignetteHeldAt) return;
            vignetteHeldAt = Time.unscaledTime + VignetteRefreshSeconds;
            JujutsuFxScreen.RefreshVignette(vignetteTicket, VignetteHoldSeconds);
        }

        // Shortens the lifetime to the open phase and releases the veil.
        internal void Dismiss()
        {
            // Repeated calls during the open phase change nothing.
            if (opening) return;
            // Pulls the open window's start to now when more than 1.6s remain. Example: age 3 on a
            // 10s domain sets duration 4.6.
            duration = Mathf.Min(duration, age + OpenSeconds);
            JujutsuFxScreen.ReleaseVignette(vignetteTicket);
            vignetteTicket = 0;   // must not be released again later
        }

        LineRenderer MakeLine(string lineName, Material material, int points)
        {
            GameObject go = new GameObject(lineName);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            JujutsuFxMaterials.PrepareRenderer(line);
            line.useWorldSpace = false;
            line.positionCount = points;
            line.numCapVertices = 2;   // round ends
            line.textureMode = LineTextureMode.Stretch;
            line.material = material;
            return line;
        }

        GojoEffectVisual.Skin Track(GojoEffectVisual.Skin skin)
        {
            if (skin != null && skin.Material != null) materials.Add(skin.Material);
            return skin;
        }

        // Sloped ground lifts the void rim rather than leaving it a flat ring; no floor returns zero.
        float RimLiftAt(float angle)
        {
            if (ground == null || !ground.HasFloor) return 0f;
            return ground.PointAt(angle, rimRadius, 0.07f).y - transform.position.y;
        }

        void Update()
        {
            age += Time.deltaTime;
            // sealIn rises 0 to 1 over the first 0.7s. open rises 0 to 1 over the last 1.6s.
            // Example: on a 10s domain the release starts at 8.4s.
            float sealIn = JujutsuEase.OutExpo(JujutsuEase.Window(age, 0f, SealSeconds));
            float open = JujutsuEase.Window(age, duration - OpenSeconds, duration);
            float close = JujutsuEase.InCubic(open);
            float alpha = sealIn * (1f - close);
            // The flag guarantees Open fires only once per domain.
            if (!opening && open > 0f) { opening = true; Open(); }
            HoldVignette();
            UpdateShells(alpha, sealIn, close);
            UpdateRim(alpha, sealIn, close);
            UpdateFalls(alpha, close);
            for (int i = 0; i < fallSkins.Length; i++) fallSkins[i].Envelope(alpha);
            starSkin.Envelope(alpha * JujutsuEase.FlickerScaled(age, 0.7f, 2.4f));
            if (domainLight != null) domainLight.intensity = (lightIntensity + JujutsuEase.Flicker(age, 6f) * 0.9f) * alpha;
            // The object is destroyed only after the open phase ends. OnDestroy then frees the
            // veil, materials and mesh.
            if (age >= duration) Destroy(gameObject);
        }

        // Release: stop the drift, then throw dust from the floor and embers from the centre.
        void Open()
        {
            if (drift != null) { JujutsuMotes.Stop(drift); drift = null; }
            Vector3 at = transform.position;
            // Dust starts on the sampled floor. Without a floor it uses the domain origin.
            Vector3 floor = ground != null && ground.HasFloor ? ground.GroundUnder(at, 0f) : at;   // feet, not chest height
            Color tint = colour;
            float span = radius;
            JujutsuFxSequence.Run(OpenSeconds)
                .AtSeconds(0.05f, () => JujutsuMotes.Burst(floor, Vector3.up, tint, span * 0.4f, JujutsuMoteKind.Dust, 0))
                .AtSeconds(0.4f,  () => JujutsuMotes.Burst(at, Vector3.up, tint, span * 0.3f, JujutsuMoteKind.Ember, 0));
        }

        /// <summary>
        /// The second argument receives the seal-in ease and the third the release ease, despite
        /// the parameter names.
        /// </summary>
        void UpdateShells(float alpha, float closing, float open)
        {
            for (int i = 0; i < shells.Length; i++)
            {
                if (shells[i] == null) continue;
                shells[i].Rotate((3f + i * 2f) * Time.deltaTime,
                    (7f - i * 3f) * Time.deltaTime, 0f, Space.Self);
                float depth = 1f + i * 0.35f;
                // Each shell starts at (2.4 + 0.5i) times its size and collapses to nominal.
                // Deeper shells arrive first: shell 2 (depth 1.7) lands at seal-in 0.59.
                float seal = Mathf.LerpUnclamped(2.4f + i * 0.5f, 1f, Mathf.Clamp01(closing * depth));
                // At full release shell 0 grows 2.6x and shell 2 grows 3.4x.
                float opening = 1f + open * (1.6f + i * 0.4f);
                float nominal = radius * (1.98f - i * 0.22f);
                // The 0.1 floor keeps the scale from reaching zero or going negative.
                shells[i].localScale = Vector3.one * Mathf.Max(0.1f, nominal * seal * opening);
                shellSkins[i].Envelope(alpha);
            }
        }

        void UpdateRim(float alpha, float closing, float open)
        {
            if (rim == null || rimMesh == null) return;
            // The rim starts at 2.1 times the radius and settles on it. It then swells to 2.5
            // times during release. It must be set before Ring runs, because rimLift samples the
            // ground at rimRadius.
            rimRadius = radius * Mathf.LerpUnclamped(2.1f, 1f, closing) * (1f + open * 1.5f);
            // Band half-width narrows from 0.09r to 0.015r as the seal completes. It widens
            // fivefold at full release.
            float ripple = radius * Mathf.Lerp(0.09f, 0.015f, closing) * (1f + open * 4f);
            // Pure white vertex colours, never the domain tint; the edges idle at 0.04 alpha.
            // The band rides the same angular lift as the ground.
            JujutsuFxMesh.Ring(rimMesh,
                Mathf.Max(0.05f, rimRadius - ripple), Mathf.Max(0.1f, rimRadius + ripple),
                new Color(1f, 1f, 1f, 0.04f), new Color(1f, 1f, 1f, 1f),
                new Color(1f, 1f, 1f, 0.04f), RimSegments, 0.26f, GetInstanceID(), rimLift);
            rimSkin.Envelope(alpha * JujutsuEase.FlickerScaled(age, 0.72f, 1.7f));
        }

        void UpdateFalls(float alpha, float open)
        {
            float from = radius * 0.95f, to = -radius * 0.05f;
            for (int i = 0; i < falls.Length; i++)
            {
                LineRenderer fall = falls[i];
                if (fall == null) continue;
                // life cycles through [0,1) per column. One pass lasts 1.9s divided by the speed,
                // so between about 1.27s and 2.71s.
                float life = Mathf.Repeat(fallOffsets[i] + age * fallSpeeds[i] / FallSeconds, 1f);
                // Heads fall from 0.95r to -0.05r. InQuad makes them accelerate.
                float head = Mathf.Lerp(from, to, JujutsuEase.InQuad(life));
                // The tail trails above the head, growing from 0.07r to 0.224r over the pass.
                float tail = head + radius * FallLength * Mathf.Lerp(0.5f, 1.6f, life);
                Vector3 axis = fallAxes[i];
                fall.SetPosition(0, new Vector3(axis.x, tail, axis.z));
                fall.SetPosition(1, new Vector3(axis.x, head, axis.z));
                // Falls fade in over the first 12% of a pass and out over the last 12%. In between
                // they are fully visible.
                float visible = Mathf.Clamp01(Mathf.Min(new[] { life / 0.12f, (1f - life) / 0.12f, 1f }));
                fall.startColor = new Color(1f, 1f, 1f, visible * 0.1f);
                fall.endColor = new Color(1f, 1f, 1f, visible);
                // Width also follows the domain alpha and thins to 30% at full release.
                fall.widthMultiplier = radius * 0.012f * alpha * visible * (1f - open * 0.7f);
            }
        }

        void OnDestroy()
        {
            // Once Dismiss or a handover has run, the ticket here is 0.
            JujutsuFxScreen.ReleaseVignette(vignetteTicket);
            if (drift != null) { JujutsuMotes.Stop(drift); drift = null; }
            // Only materials passed through Track are destroyed here. They were built for this
            // domain alone.
            for (int i = 0; i < materials.Count; i++) if (materials[i] != null) Destroy(materials[i]);
            materials.Clear();
            if (rimMesh != null) Destroy(rimMesh);
        }
    }
}
