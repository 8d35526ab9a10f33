/*
 * Helpers for building and updating HUD elements. Container supplies the HUD's main container,
 * refusing the HUD root itself, and the log text gives the reason: the root keeps only its last
 * child. Find and FindLeft look for the bottom-right and bottom-left clusters under two known
 * paths and fall back to the container. The builder methods create RectTransform children with
 * raycasting off. The setter methods write only when the value differs. A caller-owned reported
 * flag is shared by Container, Find and FindLeft, so one caller logs at most one anchor message.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Components
{
    internal static class JujutsuHudAnchor
    {
        private static TMP_FontAsset cachedFont;

        /// <summary>
        /// Returns null, logging an error at most once per flag, when the main container is missing
        /// or is the HUD root itself.
        /// </summary>
        internal static Transform Container(HUD hud, ref bool reported)
        {
            if (hud && hud.mainContainer && hud.mainContainer.transform != hud.transform)
            {
                return hud.mainContainer.transform;
            }

            if (!reported)
            {
                reported = true;
                Plugin.Log.LogError(
                    "hud anchor: mainContainer=" +
                    (hud && hud.mainContainer ? "hudRoot" : "missing") +
                    " panels=none reason=rootKeepsOnlyLastChild");
            }

            return null;
        }

        internal static Transform Find(HUD hud, ref bool reported)
        {
            Transform container = Container(hud, ref reported);
            if (!container)
            {
                return null;
            }

            // The path under MainUIArea is tried first.
            string[] paths =
            {
                "MainUIArea/SpringCanvas/BottomRightCluster",
                "SpringCanvas/BottomRightCluster"
            };

            for (int i = 0; i < paths.Length; i++)
            {
                Transform cluster = container.Find(paths[i]);
                if (cluster)
                {
                    // If Container or an earlier call already set the flag, this success is not
                    // logged.
                    if (!reported)
                    {
                        reported = true;
                        Plugin.Log.LogInfo("hud anchor: anchored path=" + paths[i]);
                    }

                    return cluster;
                }
            }

            if (!reported)
            {
                reported = true;
                Plugin.Log.LogWarning(
                    "hud anchor: cluster not found fallback=mainContainer tried=" +
                    string.Join(", ", paths));
            }

            // Falls back to the container so panels still have a valid parent.
            return container;
        }

        internal static Transform FindLeft(HUD hud, ref bool reported)
        {
            Transform container = Container(hud, ref reported);
            if (!container)
            {
                return null;
            }

            string[] paths =
            {
                "MainUIArea/SpringCanvas/BottomLeftCluster",
                "SpringCanvas/BottomLeftCluster"
            };

            for (int i = 0; i < paths.Length; i++)
            {
                Transform cluster = container.Find(paths[i]);
                if (cluster)
                {
                    if (!reported)
                    {
                        reported = true;
                        Plugin.Log.LogInfo("hud anchor: left anchored path=" + paths[i]);
                    }

                    return cluster;
                }
            }

            if (!reported)
            {
                reported = true;
                Plugin.Log.LogWarning(
                    "hud anchor: left cluster not found fallback=mainContainer tried=" +
                    string.Join(", ", paths));
            }

            return container;
        }

        /// <summary>
        /// Stretches to the parent, grown by inset on every side. For example, an inset of 2 makes
        /// it 4 larger in each dimension; a negative inset shrinks it.
        /// </summary>
        internal static Image Fill(RectTransform parent, string name, Color colour, float inset)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(-inset, -inset);
            rect.offsetMax = new Vector2(inset, inset);
            Image image = gameObject.AddComponent<Image>();
            image.color = colour;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// The pivot sits on the left edge at the anchor's height, so width changes through Width
        /// grow to the right. The bar is shifted left by inset. It starts white and is expected to
        /// be tinted later.
        /// </summary>
        internal static Image Bar(
            RectTransform parent,
            string name,
            Vector2 anchor,
            float width,
            float height,
            float inset = 0f)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0f, anchor.y);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(-inset, 0f);
            Image image = gameObject.AddComponent<Image>();
            image.color = Color.white;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// The pivot equals the anchor, so offset is measured from the same corner. With anchor
        /// (1,0), the box's bottom-right corner sits at the parent's bottom-right plus offset.
        /// </summary>
        internal static GameObject Box(
            RectTransform parent,
            string name,
            Color colour,
            Vector2 anchor,
            Vector2 size,
            Vector2 offset)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = anchor;
            rect.sizeDelta = size;
            rect.anchoredPosition = offset;
            Graphic graphic = gameObject.AddComponent<Image>();
            graphic.color = colour;
            graphic.raycastTarget = false;
            return gameObject;
        }

        /// <summary>
        /// Fills the parent with bold, non-wrapping text. The font is set only when Font finds one.
        /// </summary>
        internal static TextMeshProUGUI Text(
            RectTransform parent,
            string name,
            float size,
            Color colour)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            TextMeshProUGUI text = gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.color = colour;
            text.fontStyle = FontStyles.Bold;
            text.raycastTarget = false;
            text.enableWordWrapping = false;

            TMP_FontAsset font = Font();
            if (font)
            {
                text.font = font;
            }

            return text;
        }

        /// <summary>
        /// Caches the first loaded TMP font asset found. While none exists, each call scans again
        /// and logs the warning again.
        /// </summary>
        internal static TMP_FontAsset Font()
        {
            if (cachedFont)
            {
                return cachedFont;
            }

            TMP_FontAsset[] loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < loaded.Length; i++)
            {
                if (loaded[i])
                {
                    cachedFont = loaded[i];
                    break;
                }
            }

            if (!cachedFont)
            {
                Plugin.Log.LogWarning("hud anchor: tmpFont=none text=mayNotDraw");
            }

            return cachedFont;
        }

        /// <summary>
        /// Replaces the colour's alpha with the given one and writes only when the result differs.
        /// </summary>
        internal static void Tint(Image image, Color colour, float alpha)
        {
            Color target = new Color(colour.r, colour.g, colour.b, alpha);
            if (image.color != target)
            {
                image.color = target;
            }
        }

        /// <summary>
        /// Keeps the colour's own alpha.
        /// </summary>
        internal static void Tint(Image image, Color colour) => Tint(image, colour, colour.a);

        internal static void Tint(TextMeshProUGUI text, Color colour)
        {
            if (text.color != colour)
            {
                text.color = colour;
            }
        }

        /// <summary>
        /// An approximate comparison avoids rewriting sizeDelta over tiny float differences.
        /// </summary>
        internal static void Width(RectTransform rect, float width)
        {
            if (Mathf.Approximately(rect.sizeDelta.x, width))
            {
                return;
            }

            rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        }

        internal static void Across(RectTransform rect, float x)
        {
            if (Mathf.Approximately(rect.anchoredPosition.x, x))
            {
                return;
            }

            rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
        }

        internal static void Filled(Image image, float amount)
        {
            if (Mathf.Approximately(image.fillAmount, amount))
            {
                return;
            }

            image.fillAmount = amount;
        }

        /// <summary>
        /// Compares only the x scale, then sets a uniform x and y with z fixed at 1.
        /// </summary>
        internal static void Scaled(RectTransform rect, float scale)
        {
            if (Mathf.Approximately(rect.localScale.x, scale))
            {
                return;
            }

            rect.localScale = new Vector3(scale, scale, 1f);
        }

        internal static void Shown(Graphic graphic, bool shown)
        {
            if (graphic.enabled != shown)
            {
                graphic.enabled = shown;
            }
        }

        /// <summary>
        /// The caller owns cached. The text is assigned only when the string changes, and cached is
        /// updated first.
        /// </summary>
        internal static void Set(TextMeshProUGUI text, string value, ref string cached)
        {
            if (cached == value)
            {
                return;
            }

            cached = value;
            text.text = value;
        }
    }
}
