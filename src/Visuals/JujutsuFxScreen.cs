namespace GojoSatoruMod.Visuals
{
    using GojoSatoruMod.Content;
    using RoR2;
    using RoR2.UI;
    using UnityEngine;
    using UnityEngine.UI;

    // Whole-screen effects: a flash across the frame and a darkening around
    // its edges, drawn on an overlay canvas inside the HUD's main container.
    internal static class JujutsuFxScreen
    {
        // How long the flash holds before it starts to fade, and what a flash
        // is allowed to last.
        private const float HoldSeconds = 0.05f;
        private const float MaximumFlashDuration = 2f;
        // Ceiling on a flash's alpha, so the game stays visible through it.
        private const float MaximumFlashPeak = 0.6f;
        private const float MaximumVignetteDuration = 30f;

        // Rise and fall of the vignette's edges.
        private const float VignetteRiseSeconds = 0.45f;
        private const float VignetteFallSeconds = 0.9f;

        // Sorting order of the overlay canvas, and how far it reaches past
        // the container on each side.
        private const int SortingOrder = 100;
        private const float Overhang = 32f;

        private static bool hooked;
        private static bool reportedBuild;
        private static bool reportedNoContainer;
        private static bool failureLogged;

        /// <summary>
        /// -999 puts the first check far outside any window, so nothing starts out active.
        /// </summary>
        private static float flashStartedAt = -999f;

        // Back-to-back hits must not strobe: a chain of flashes never outlasts
        // this many seconds from its first flash.
        private const float MaximumChainedFlash = 0.75f;
        private static float flashChainedFrom = -999f;
        private static Color flashColour;
        private static float flashDuration;
        private static float flashPeak;

        private static float vignetteStartedAt = -999f;
        private static Color vignetteColour;
        private static float vignetteDuration;
        private static float vignetteStrength;

        // Each Vignette call is its own occupancy. The canvas keeps one clock,
        // so a later call replaces the visible colour and strength and takes
        // over the ticket.
        private static int vignetteTicket;

        private static Overlay current;
        private static Sprite vignetteSprite;

        // Scale applied to every vignette's strength.
        private const float VignetteGain = 0.35f;

        // Flashes the whole screen. A flash no brighter than the one showing is
        // ignored; a brighter one may take over its colour and window, but the
        // whole chain stays within MaximumChainedFlash and MaximumFlashPeak.
        internal static void Flash(Color colour, float duration)
        {
            if (failureLogged)
            {
                return;
            }

            try
            {
                // Peak alpha is capped at 0.6. NaN or infinite input is dropped as 0.
                var peak = Sane(colour.a, MaximumFlashPeak);
                duration = Sane(duration, MaximumFlashDuration);
                if (peak <= 0.002f || duration <= 0f)
                {
                    return;
                }

                Ensure();

                // Unscaled time keeps flashes running while the time scale is changed or zero.
                var now = Time.unscaledTime;
                var active = now < flashStartedAt + flashDuration;
                // Only a strictly brighter flash takes over one that is still showing.
                if (active && peak <= flashPeak)
                {
                    return;
                }
                // Once the chain is older than 0.75 s, nothing takes over until the current flash
                // ends.
                if (active && now - flashChainedFrom > MaximumChainedFlash)
                {
                    return;
                }
                if (!active)
                {
                    // A new chain starts only from a dark screen.
                    flashChainedFrom = now;
                }

                var remaining = Mathf.Max(0f, (flashStartedAt + flashDuration) - now);
                flashColour = new Color(colour.r, colour.g, colour.b, peak);
                flashPeak = peak;
                // Even a first flash is bounded by this budget to 0.75 s, below
                // MaximumFlashDuration.
                var budget = Mathf.Max(0f, (flashChainedFrom + MaximumChainedFlash) - now);
                // Example: a 0.3 s flash at t=0, then a brighter 0.1 s one at t=0.2. Remaining is
                // 0.1 and budget 0.55, so the new window is 0.1 s. The 0.02 floor still shows a
                // takeover made at the chain's edge.
                flashDuration = Mathf.Min(Mathf.Min(Mathf.Max(duration, remaining), MaximumFlashDuration),
                    Mathf.Max(budget, 0.02f));
                flashStartedAt = now;

                Push(now);
            }
            catch (System.Exception exception)
            {
                Fail("A screen flash", exception);
            }
        }

        // 1 with the camera at the point, falling off to 0 by `reach`.
        internal static float Nearness(Vector3 at, float reach)
        {
            var camera = Camera.main;
            if (!camera || !camera.transform)
            {
                return 0f;
            }

            var distance = Vector3.Distance(camera.transform.position, at);
            // Reach is floored at 1. Example: reach 20 with the camera 5 away gives 0.75.
            return 1f - Mathf.Clamp01(distance / Mathf.Max(1f, reach));
        }

        // Darkens the frame at the edges for `duration`, scaled by `strength`,
        // and returns a ticket that can release or extend it; 0 if nothing
        // was started.
        internal static int Vignette(Color colour, float duration, float strength)
        {
            if (failureLogged)
            {
                return 0;
            }

            try
            {
                // Both factors clamp to 0..1, so the product does too.
                var amount = Sane(strength, 1f) * Sane(colour.a, 1f);
                duration = Sane(duration, MaximumVignetteDuration);
                if (amount <= 0.002f || duration <= 0f)
                {
                    return 0;
                }

                Ensure();

                var now = Time.unscaledTime;
                // A weaker or equal call during a live vignette changes nothing and gets no
                // ticket.
                if (now < vignetteStartedAt + vignetteDuration && amount <= vignetteStrength)
                {
                    return 0;
                }

                // A caller asking for a shorter window must not cut a longer
                // vignette short - the same rule the flash uses.
                var remaining = Mathf.Max(0f, (vignetteStartedAt + vignetteDuration) - now);
                vignetteColour = colour;
                vignetteStrength = amount;
                vignetteDuration = Mathf.Min(Mathf.Max(duration, remaining), MaximumVignetteDuration);
                vignetteStartedAt = now;
                // Skips 0 on wraparound, since 0 means no vignette.
                vignetteTicket++;
                if (vignetteTicket == 0)
                {
                    vignetteTicket = 1;
                }

                Push(now);
                return vignetteTicket;
            }
            catch (System.Exception exception)
            {
                Fail("A screen vignette", exception);
                return 0;
            }
        }

        internal static void ReleaseVignette(int ticket)
        {
            // A stale ticket, one replaced by a later call or by Clear, is ignored.
            if (failureLogged || ticket == 0 || ticket != vignetteTicket || vignetteDuration <= 0f)
            {
                return;
            }

            try
            {
                // Only the current ticket may turn the hold into its
                // fixed-length fade.
                var elapsed = Mathf.Max(0f, Time.unscaledTime - vignetteStartedAt);
                // Example: a 30 s vignette released 5 s in now ends at 5.9 s. One already ending
                // sooner keeps its end.
                vignetteDuration = Mathf.Min(vignetteDuration, elapsed + VignetteFallSeconds);
            }
            catch (System.Exception exception)
            {
                Fail("Releasing a screen vignette", exception);
            }
        }

        // Extends the current ticket's window to at least `seconds` from now.
        internal static void RefreshVignette(int ticket, float seconds)
        {
            if (failureLogged || ticket == 0 || ticket != vignetteTicket || vignetteDuration <= 0f)
            {
                return;
            }

            try
            {
                var now = Time.unscaledTime;
                var elapsed = Mathf.Max(0f, now - vignetteStartedAt);
                // An expired vignette cannot be revived by its ticket.
                if (elapsed >= vignetteDuration)
                {
                    return;
                }

                // This only lengthens the window. A shorter request leaves the end where it is.
                vignetteDuration = Mathf.Max(vignetteDuration,
                    elapsed + Sane(seconds, MaximumVignetteDuration));
            }
            catch (System.Exception exception)
            {
                Fail("Holding a screen vignette", exception);
            }
        }

        internal static string Report()
        {
            var now = Time.unscaledTime;
            var flash = FlashAlpha(now);
            var vignette = VignetteAlpha(now);
            if (current == null)
            {
                return "overlay=unbuilt";
            }
            return "overlay=built sheetAlpha=" + flash.ToString("0.###")
                + " vignetteAlpha=" + vignette.ToString("0.###")
                + (flash > 0.002f || vignette > 0.002f ? " drawing=TRUE" : " drawing=false");
        }

        // Drops every running flash and vignette and hides the overlay.
        internal static void Clear()
        {
            flashDuration = 0f;
            flashStartedAt = -999f;
            flashPeak = 0f;
            flashChainedFrom = -999f;
            vignetteDuration = 0f;
            vignetteStartedAt = -999f;
            vignetteStrength = 0f;
            // Resetting to 0 makes every ticket held by callers stale.
            vignetteTicket = 0;

            // Go dark immediately, not at the next LateUpdate.
            try
            {
                // current is tested with Unity's null check, so a destroyed overlay is skipped.
                if (current)
                {
                    current.Hide();
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogWarning($"overlay: clear threw state=cleared sheets=fade ex={exception}");
            }
        }

        // 0 for anything unreadable: a corrupted call site must not turn into a
        // screen-filling colour.
        private static float Sane(float value, float ceiling)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0f;
            }
            return Mathf.Clamp(value, 0f, ceiling);
        }

        // Held at full strength, then one ease to nothing over what remains of
        // the window.
        private static float FlashAlpha(float now)
        {
            if (flashDuration <= 0f)
            {
                return 0f;
            }
            var elapsed = (now - flashStartedAt) / flashDuration;
            if (elapsed < 0f || elapsed >= 1f)
            {
                return 0f;
            }

            // Example: a 0.3 s flash holds for its first 17%. A 2 s flash is floored at 6% and a
            // 0.05 s flash capped at 50%.
            var hold = Mathf.Clamp(HoldSeconds / flashDuration, 0.06f, 0.5f);
            return flashColour.a * JujutsuEase.Snap(elapsed, hold);
        }

        // Eases in over the rise, holds, and eases out over the fall at the
        // end of the window.
        private static float VignetteAlpha(float now)
        {
            if (vignetteDuration <= 0f)
            {
                return 0f;
            }
            var elapsed = (now - vignetteStartedAt) / vignetteDuration;
            if (elapsed < 0f || elapsed >= 1f)
            {
                return 0f;
            }

            // Example: a 2 s vignette rises over 0.225 of its window and falls over 0.4. At 30 s
            // the shares are 0.015 and 0.03, which are the full 0.45 s and 0.9 s.
            var rise = Mathf.Min(0.25f, VignetteRiseSeconds / vignetteDuration);
            var fall = Mathf.Min(0.4f, VignetteFallSeconds / vignetteDuration);
            var uphill = JujutsuEase.OutCubic(JujutsuEase.Window(elapsed, 0f, rise));
            var downhill = 1f - JujutsuEase.InQuad(JujutsuEase.Window(elapsed, 1f - fall, 1f));
            // With the 0.35 gain, a full-strength vignette peaks at alpha 0.35.
            return vignetteStrength * uphill * downhill * VignetteGain;
        }

        // Recompose now rather than waiting for the next LateUpdate.
        private static void Push(float now)
        {
            if (current)
            {
                current.Draw(now);
            }
        }

        // Any failure switches screen effects off for the rest of the run.
        private static void Fail(string what, System.Exception exception)
        {
            failureLogged = true;
            // Clear also hides the overlay, so nothing stays lit after the switch-off.
            Clear();
            Plugin.Log?.LogWarning($"screen fx: failed what={what} fx=off gameplay=ok ex={exception}");
        }

        private static void Ensure()
        {
            if (hooked)
            {
                return;
            }
            // Set before subscribing, so a throw from the lookup below cannot lead to a second
            // subscription.
            hooked = true;

            On.RoR2.UI.HUD.Awake += Attach;

            // A HUD that already exists will not fire Awake again.
            var hud = Object.FindObjectOfType<HUD>();
            if (hud)
            {
                Build(hud);
            }
        }

        private static void Attach(On.RoR2.UI.HUD.orig_Awake original, HUD self)
        {
            // The game's Awake runs first. A failed build is logged here rather than thrown out of
            // the HUD's Awake.
            original.Invoke(self);
            if (!self)
            {
                return;
            }
            try
            {
                Build(self);
            }
            catch (System.Exception exception)
            {
                Plugin.Log?.LogError($"overlay: build failed ex={exception}");
            }
        }

        private static void Build(HUD hud)
        {
            // Only one overlay exists at a time. Its OnDestroy nulls current, so the next HUD's
            // Awake builds a fresh one.
            if (current)
            {
                return;
            }

            // The overlay goes into the HUD's main container, never the HUD root.
            var parent = hud.mainContainer ? hud.mainContainer.transform : null;
            if (!parent || parent == hud.transform)
            {
                if (!reportedNoContainer)
                {
                    reportedNoContainer = true;
                    Plugin.Log?.LogError("overlay: not built mainContainer=" +
                        (hud.mainContainer ? "hud-root" : "missing") + " hudRoot=forbidden");
                }
                return;
            }

            var host = new GameObject("JujutsuScreenOverlay",
                typeof(RectTransform), typeof(CanvasGroup));
            var rect = (RectTransform)host.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Stretches 32 units past each edge of the container.
            rect.offsetMin = new Vector2(-Overhang, -Overhang);
            rect.offsetMax = new Vector2(Overhang, Overhang);
            // As the last sibling it draws above the container's other children.
            rect.SetAsLastSibling();

            // ignoreParentGroups keeps a HUD fade-out from hiding the flash
            // along with the rest; the overlay never takes input.
            var group = host.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            group.alpha = 1f;
            group.ignoreParentGroups = true;

            var canvas = host.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // Uses its own sorting order of 100 rather than the container's.
            canvas.sortingOrder = SortingOrder;

            var overlay = host.AddComponent<Overlay>();
            overlay.Rim = Components.JujutsuHudAnchor.Fill(rect, "Vignette", Color.clear, 0f);
            overlay.Rim.sprite = VignetteMask();
            overlay.Rim.preserveAspect = false;
            // Turned off, not left painting nothing.
            overlay.Rim.enabled = false;
            overlay.Sheet = Components.JujutsuHudAnchor.Fill(rect, "Flash", Color.clear, 0f);
            overlay.Sheet.enabled = false;

            // Same layer as the container, so the camera drawing the HUD draws
            // the overlay too.
            var layer = hud.mainContainer.gameObject.layer;
            host.layer = layer;
            overlay.Rim.gameObject.layer = layer;
            overlay.Sheet.gameObject.layer = layer;

            current = overlay;
            if (!reportedBuild)
            {
                reportedBuild = true;
                Plugin.Log?.LogInfo($"overlay: built parent={parent.name} sortingOrder={SortingOrder} layer={host.layer}");
            }

            overlay.Draw(Time.unscaledTime);
        }

        private static Sprite VignetteMask()
        {
            if (vignetteSprite)
            {
                return vignetteSprite;
            }

            // The radial distance p is 1 at the middle of each edge and about 1.41 at the corners.
            // The alpha window runs from 0.55 to 1.3, so the centre stays clear and the corners
            // are darkest.
            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "texJujutsuFxVignette",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };

            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Distance from the centre, 1 at the middle of each edge.
                    var u = (x + 0.5f) / size - 0.5f;
                    var v = (y + 0.5f) / size - 0.5f;
                    var p = Mathf.Sqrt(u * u + v * v) * 2f;
                    // A slight angular warp so the boundary is not a perfect ring.
                    var warp = 0.05f * Mathf.Sin(Mathf.Atan2(v, u) * 3f + 0.6f);
                    var a = JujutsuEase.InQuad(JujutsuEase.Window(p + warp, 0.55f, 1.3f));
                    // White texels; the darkening is carried in the alpha.
                    var v8 = (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, v8);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);

            vignetteSprite = Sprite.Create(texture, new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            vignetteSprite.name = "spriteJujutsuFxVignette";
            // Cached for later calls. DontUnloadUnusedAsset keeps Unity from unloading it when no
            // scene refers to it.
            vignetteSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return vignetteSprite;
        }

        // Two graphics, not one, so neither repaints the other: the vignette
        // rim under the flash sheet, and each disabled when its alpha is gone.
        private sealed class Overlay : MonoBehaviour
        {
            internal Image Sheet;
            internal Image Rim;

            // A faulting overlay stays disabled rather than throwing on every
            // LateUpdate for the rest of the run.
            private bool broken;

            // A sheet lit for longer than any flash can last means the clock
            // stopped advancing. Logged once.
            private bool overstayLogged;
            /// <summary>
            /// Static, so the drawn-frame report happens once across every overlay built.
            /// </summary>
            private static bool seenReported;
            private int seenFrames;
            // When the sheet was first seen lit; -1 while it is dark.
            private float sheetSince = -1f;

            private void LateUpdate()
            {
                if (broken)
                {
                    return;
                }
                try
                {
                    Draw(Time.unscaledTime);
                }
                catch (System.Exception exception)
                {
                    // Set first so later LateUpdates skip Draw. Fail also switches every other
                    // screen call off.
                    broken = true;
                    Hide();
                    Fail("Drawing the screen overlay", exception);
                }
            }

            internal void Draw(float now)
            {
                // The rim switches on and off from its own alpha.
                var vignette = JujutsuFxScreen.VignetteAlpha(now);
                var drawRim = vignette > 0.002f;
                if (Rim != null)
                {
                    if (Rim.enabled != drawRim)
                    {
                        Rim.enabled = drawRim;
                        if (!drawRim)
                        {
                            Rim.color = Color.clear;
                        }
                    }
                    if (drawRim)
                    {
                        Rim.color = new Color(JujutsuFxScreen.vignetteColour.r,
                            JujutsuFxScreen.vignetteColour.g,
                            JujutsuFxScreen.vignetteColour.b, vignette);
                    }
                }

                var flash = JujutsuFxScreen.FlashAlpha(now);

                // Past `duration` the alpha is already 0 and this switch is
                // what keeps the sheet off.
                var draw = flash > 0.002f;

                // A sheet lit for longer than a flash can last is forced down
                // and the screen state cleared.
                if (draw)
                {
                    if (sheetSince < 0f)
                    {
                        sheetSince = now;
                    }
                    else if (now - sheetSince > 1.25f)
                    {
                        draw = false;
                        flash = 0f;

                        // Clear zeroes the flash state and also hides both images at once.
                        JujutsuFxScreen.Clear();
                        if (!overstayLogged)
                        {
                            overstayLogged = true;
                            Plugin.Log?.LogError("flash: overstay forced down cause=clock-bug report=line-above");
                        }
                    }
                }
                else
                {
                    sheetSince = -1f;
                }

                // Once per run, after a few drawn frames, log where the
                // overlay is drawn for diagnosis.
                if ((draw || drawRim) && !seenReported)
                {
                    // This is a post-increment, so the report fires on the fourth drawn frame.
                    if (seenFrames++ >= 3)
                    {
                        seenReported = true;

                        var drawn = draw ? Sheet : Rim;
                        var canvas = GetComponent<Canvas>();
                        var root = canvas ? canvas.rootCanvas : null;
                        var camera = root ? root.worldCamera : null;
                        Plugin.Log?.LogInfo("overlay: drawn what=" + (draw ? "flash" : "vignette") +
                            " layer=" + gameObject.layer +
                            " camera=" + (camera ? camera.name : "none") +
                            " mask=" + (camera ? camera.cullingMask : 0) +
                            " seen=" + (camera && (camera.cullingMask & (1 << gameObject.layer)) != 0 ? "yes" : "NO") +
                            " depth=" + (drawn ? drawn.canvasRenderer.absoluteDepth : -2) +
                            " override=" + (canvas && canvas.overrideSorting));
                    }
                }

                if (Sheet != null)
                {
                    // Enabled is touched only on a change. Switching off also clears the colour,
                    // so a later enable never shows the old one.
                    if (Sheet.enabled != draw)
                    {
                        Sheet.enabled = draw;
                        if (!draw)
                        {
                            Sheet.color = Color.clear;
                        }
                    }
                    if (draw)
                    {
                        Sheet.color = new Color(JujutsuFxScreen.flashColour.r,
                            JujutsuFxScreen.flashColour.g,
                            JujutsuFxScreen.flashColour.b, flash);
                    }
                }
            }

            internal void Hide()
            {
                if (Sheet != null)
                {
                    Sheet.color = Color.clear;
                    Sheet.enabled = false;
                }
                if (Rim != null)
                {
                    Rim.color = Color.clear;
                    Rim.enabled = false;
                }
            }

            private void OnDestroy()
            {
                // Only the current overlay clears the reference, so an older instance being
                // destroyed cannot drop a live one.
                if (JujutsuFxScreen.current == this)
                {
                    JujutsuFxScreen.current = null;
                }
            }
        }
    }
}
