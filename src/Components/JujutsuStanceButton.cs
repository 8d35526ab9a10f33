/*
 * Adds a stance button to each HUD by hooking HUD.Awake, parents it under the anchor that
 * JujutsuHudAnchor.Find returns, and keeps it in a static map keyed by the HUD's instance id. Each
 * LateUpdate looks up the JujutsuStance on the HUD's target body. With none, or one whose engaged
 * label is empty, the button is hidden with alpha 0. Otherwise the button is moved to its
 * configured spot and repainted from the stance's state, icon, label and accent, with a brief
 * flash timed from ChangedAt. Several static flags make diagnostic log lines appear only once per
 * process.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// The stance button on a window: the key, the icon, and the state's
    /// name. It draws off the body's JujutsuStance, so it knows nothing about
    /// any one character.
    /// </summary>
    internal sealed class JujutsuStanceButton : MonoBehaviour
    {
        /// <summary>
        /// The frame colour while the stance is off, in place of the stance's accent.
        /// </summary>
        private static readonly Color Resting = new Color( 0.44f, 0.46f, 0.53f, 0.85f );
        private static readonly Color RestingInk = new Color( 0.70f, 0.72f, 0.78f, 1.00f );
        private static readonly Color Backing = new Color( 0.02f, 0.015f, 0.03f, 0.93f );
        /// <summary>
        /// Keyed by the HUD's instance id. An entry can outlive its button, so For and Remember
        /// both drop dead entries.
        /// </summary>
        private static readonly Dictionary<int, JujutsuStanceButton> byHud = new Dictionary<int, JujutsuStanceButton>();
        /// <summary>
        /// A reused scratch list, because entries cannot be removed from the dictionary while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<int> deadHuds = new List<int>();

        private static bool hooked;
        /// <summary>
        /// Each of these flags lets a log line appear once per process, across all buttons.
        /// </summary>
        private static bool reportedAnchor;
        private static bool reported;
        private static bool reportedNoIcon;

        private const float Plate = 62.0f;
        /// <summary>
        /// Half the diagonal of the plate once it is turned 45°: 62 × 0.5 × 1.4142 ≈ 43.84, the
        /// distance from the centre to a tip.
        /// </summary>
        private const float Reach = Plate * 0.5f * 1.4142f;
        private const float Clearance = 14.0f;

        // Off the anchor's bottom right corner. Settings override these.
        internal const float DefaultAcross = -317.8402f;
        internal const float DefaultUp = 179.0f;
        /// <summary>
        /// At an age of 0.17 seconds the flash is halfway through, with t = 0.5.
        /// </summary>
        private const float BurstSeconds = 0.34f;

        private HUD hud;
        private RectTransform root;
        private RectTransform plate;
        private RectTransform burst;
        private Image burstImage;
        private Image glow;
        private Image frame;
        private Image icon;
        private TextMeshProUGUI bind;
        private TextMeshProUGUI label;
        private CanvasGroup group;

        /// <summary>The button on one window, or nothing.</summary>
        internal static JujutsuStanceButton For(HUD hud)
        {
            if ( !hud )
            {
                return null;
            }

            int key = hud.GetInstanceID();

            if ( byHud.TryGetValue( key, out JujutsuStanceButton button ) )
            {
                // Unity's overloaded comparison makes a destroyed button test false here.
                if ( button )
                {
                    return button;
                }

                // A destroyed button's entry goes the same turn it is seen.
                byHud.Remove( key );
            }

            return null;
        }

        private static void Remember(HUD hud, JujutsuStanceButton button)
        {
            // Entries whose button has been destroyed are pruned before the new one is added, so
            // the map does not grow with each HUD.
            deadHuds.Clear();

            foreach ( KeyValuePair<int, JujutsuStanceButton> entry in byHud )
            {
                if ( !entry.Value )
                {
                    deadHuds.Add( entry.Key );
                }
            }

            for ( int i = 0; i < deadHuds.Count; i++ )
            {
                byHud.Remove( deadHuds[ i ] );
            }

            // Replaces any earlier button stored under the same HUD id.
            byHud[ hud.GetInstanceID() ] = button;
        }

        internal RectTransform Root => root;
        internal RectTransform PlateRect => plate;
        internal RectTransform BindRect => bind ? bind.rectTransform : null;
        internal RectTransform LabelRect => label ? label.rectTransform : null;
        /// <summary>
        /// True only while LateUpdate has found a stance with labels on the HUD's target body.
        /// </summary>
        internal bool Drawn => group && group.alpha > 0.0f;

        internal static void Initialize()
        {
            if ( hooked )
            {
                return;
            }

            hooked = true;
            On.RoR2.UI.HUD.Awake += Attach;
        }

        private static void Attach(On.RoR2.UI.HUD.orig_Awake original, HUD self)
        {
            // The original Awake runs first, so the HUD is set up before the anchor is looked for.
            original( self );

            if ( !self )
            {
                return;
            }

            // A failed build is logged and swallowed, so HUD Awake still finishes and that HUD
            // simply has no button.
            try
            {
                Build( self );
            }
            catch ( Exception e )
            {
                Plugin.Log.LogError( $"stance button: build failed ex={e}" );
            }
        }

        private static void Build(HUD hud)
        {
            Transform anchor = JujutsuHudAnchor.Find( hud, ref reportedAnchor );

            // Without an anchor, nothing is built or remembered, so For returns null for this HUD.
            if ( !anchor )
            {
                return;
            }

            var go = new GameObject( "JujutsuStanceButton", typeof( RectTransform ), typeof( CanvasGroup ) );
            var rect = (RectTransform) go.transform;
            rect.SetParent( anchor, false );
            // With both anchors at (1, 0), anchoredPosition is measured from the parent's bottom
            // right corner, which is what DefaultAcross and DefaultUp offset from.
            rect.anchorMin = new Vector2( 1.0f, 0.0f );
            rect.anchorMax = new Vector2( 1.0f, 0.0f );
            rect.pivot = new Vector2( 0.5f, 0.5f );
            // A square of 2 × Reach, about 87.7, holds the turned plate tip to tip.
            rect.sizeDelta = new Vector2( Reach * 2.0f, Reach * 2.0f );

            var button = go.AddComponent<JujutsuStanceButton>();
            button.hud = hud;
            button.root = rect;
            button.group = go.GetComponent<CanvasGroup>();
            // The button never takes clicks or focus.
            button.group.blocksRaycasts = false;
            button.group.interactable = false;
            button.BuildParts();
            button.Place();
            // Starts hidden, and LateUpdate reveals it once a stance with labels is found.
            button.group.alpha = 0.0f;

            Remember( hud, button );
        }

        private void BuildParts()
        {
            // The burst is first so the plate sits over it: it shows only
            // around the plate, never over the key or the state.
            var burstObject = new GameObject( "Burst", typeof( RectTransform ) );
            burst = (RectTransform) burstObject.transform;
            burst.SetParent( root, false );
            burst.sizeDelta = new Vector2( Plate, Plate );
            // A 45° turn draws the square as a diamond.
            burst.localRotation = Quaternion.Euler( 0.0f, 0.0f, 45.0f );
            burstImage = burstObject.AddComponent<Image>();
            burstImage.raycastTarget = false;

            var plateObject = new GameObject( "Plate", typeof( RectTransform ) );
            plate = (RectTransform) plateObject.transform;
            plate.SetParent( root, false );
            plate.sizeDelta = new Vector2( Plate, Plate );
            plate.localRotation = Quaternion.Euler( 0.0f, 0.0f, 45.0f );

            // Later siblings draw over earlier ones, so glow, frame, backing and icon stack in
            // that order with the icon on top.
            glow = JujutsuHudAnchor.Fill( plate, "Glow", Color.white, 9.0f );
            frame = JujutsuHudAnchor.Fill( plate, "Frame", Color.white, 3.0f );
            JujutsuHudAnchor.Fill( plate, "Backing", Backing, 0.0f );

            icon = JujutsuHudAnchor.Fill( plate, "Icon", Color.white, 0.0f );
            icon.preserveAspect = true;

            // The key, at the plate's lower tip; the state, below it.
            GameObject bindBox = JujutsuHudAnchor.Box( root, "BindBox", new Color( 0.0f, 0.0f, 0.0f, 0.9f ),
                new Vector2( 0.5f, 0.5f ), new Vector2( 34.0f, 20.0f ), new Vector2( 0.0f, -Reach + 2.0f ) );
            // The key's text sits in a 34 × 20 box centred about 41.8 below the middle, 2 above
            // the lower tip.
            bind = JujutsuHudAnchor.Text( (RectTransform) bindBox.transform, "Bind", 14.0f, Color.white );
            bind.alignment = TextAlignmentOptions.Center;

            label = JujutsuHudAnchor.Text( root, "Label", 13.0f, Color.white );
            label.alignment = TextAlignmentOptions.Center;

            // A long name shrinks to fit rather than spill past the button.
            label.enableAutoSizing = true;
            label.fontSizeMin = 8.0f;
            label.fontSizeMax = 13.0f;

            var labelRect = label.rectTransform;
            labelRect.anchorMin = new Vector2( 0.5f, 0.5f );
            labelRect.anchorMax = new Vector2( 0.5f, 0.5f );
            labelRect.pivot = new Vector2( 0.5f, 1.0f );
            // 2.2 × Reach gives a box about 96.4 wide. With the pivot at the top, the label's top
            // edge sits at -Reach - 13, about 56.8 below the centre.
            labelRect.sizeDelta = new Vector2( Reach * 2.2f, 16.0f );
            labelRect.anchoredPosition = new Vector2( 0.0f, -Reach - 13.0f );
        }

        private JujutsuStance Current()
        {
            GameObject body = hud ? hud.targetBodyObject : null;
            JujutsuStance stance = body ? body.GetComponent<JujutsuStance>() : null;

            // A stance with an empty engaged label counts as none, so the button hides for that
            // body.
            return stance && stance.HasLabels ? stance : null;
        }

        private void LateUpdate()
        {
            JujutsuStance stance = Current();
            group.alpha = stance ? 1.0f : 0.0f;

            if ( !stance )
            {
                return;
            }

            // Placing the button every frame lets changed settings take effect while it is shown.
            Place();
            Report();
            Paint( stance );
        }

        private void Place()
        {
            // Entries that are still null fall back to the defaults.
            root.anchoredPosition = new Vector2(
                JujutsuConfig.StanceButtonAcross != null ? JujutsuConfig.StanceButtonAcross.Value : DefaultAcross,
                JujutsuConfig.StanceButtonUp != null ? JujutsuConfig.StanceButtonUp.Value : DefaultUp );
        }

        private void Report()
        {
            if ( reported )
            {
                return;
            }

            // Logs once, on the first drawn frame. Corner 0 is bottom left, 1 is top left and 2 is
            // top right.
            reported = true;
            var corners = new Vector3[ 4 ];
            root.GetWorldCorners( corners );

            Plugin.Log.LogInfo(
                $"stance button: drawn x={corners[ 0 ].x:0}-{corners[ 2 ].x:0} " +
                $"y={corners[ 0 ].y:0}-{corners[ 1 ].y:0} " +
                $"screen={Screen.width}x{Screen.height}" );
        }

        private void Paint(JujutsuStance stance)
        {
            bool held = stance.Engaged;
            Color accent = held ? stance.EngagedAccent : Resting;

            frame.color = new Color( accent.r, accent.g, accent.b, 0.95f );

            // While engaged, the glow's alpha swings between 0.06 and 0.20 at 3.4 radians per
            // second. While resting it is 0, and the glow is switched off.
            float pulse = held ? 0.13f + 0.07f * Mathf.Sin( Time.time * 3.4f ) : 0.0f;
            glow.color = new Color( accent.r, accent.g, accent.b, pulse );
            glow.enabled = pulse > 0.0f;

            Sprite current = stance.CurrentIcon;

            // A missing sprite is warned about once. The icon image is then disabled, leaving the
            // empty plate.
            if ( !current && !reportedNoIcon )
            {
                reportedNoIcon = true;
                Plugin.Log.LogWarning(
                    $"stance button: icon missing mode='{stance.CurrentLabel}' obj={name} " +
                    "draws=emptyDiamond expected=assets/runtime/ui/icons/<character>-stance-<mode>.png" );
            }

            icon.sprite = current;
            icon.enabled = current;
            icon.color = held ? Color.white : new Color( 0.78f, 0.79f, 0.83f, 1.0f );

            bind.text = JujutsuInput.Describe( JujutsuConfig.StanceKey );
            label.text = stance.CurrentLabel ?? string.Empty;
            // While engaged, the accent is moved 45% toward white: a channel of 0.2 becomes 0.2 +
            // 0.8 × 0.45 = 0.56.
            label.color = held ? new Color( Mathf.Lerp( accent.r, 1.0f, 0.45f ), Mathf.Lerp( accent.g, 1.0f, 0.45f ), Mathf.Lerp( accent.b, 1.0f, 0.45f ), 1.0f ) : RestingInk;

            // A fading pulse of the current colour around the plate, so the
            // flip is seen as it happens.
            float age = Time.time - stance.ChangedAt;
            // t runs from 0 at the change to 1 at BurstSeconds. A negative age gives no burst.
            float t = Mathf.Clamp01( age / BurstSeconds );
            bool bursting = age >= 0.0f && t < 1.0f;

            // enabled is written only when it actually changes.
            if ( burstImage.enabled != bursting )
            {
                burstImage.enabled = bursting;
            }

            if ( bursting )
            {
                // The burst grows from scale 1 to 1.85 while its alpha falls from 0.55 to 0. At t
                // = 0.5, the scale is 1.425 and the alpha is 0.275.
                burst.localScale = Vector3.one * ( 1.0f + 0.85f * t );
                burstImage.color = new Color( accent.r, accent.g, accent.b, 0.55f * ( 1.0f - t ) );
            }

            // The plate pops to 1.22 at the change and eases back quadratically: at t = 0.5 the
            // scale is 1 + 0.22 × 0.25 = 1.055.
            float shove = bursting ? 1.0f + 0.22f * ( 1.0f - t ) * ( 1.0f - t ) : 1.0f;
            plate.localScale = Vector3.one * shove;
        }
    }
}
