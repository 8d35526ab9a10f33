/*
 * Draws a corner bracket around a target rect with eight thin images, two for each corner, inside
 * one fading group. Frame grows the target by Out × scale, lays out the arms, and switches between
 * two looks: solid yellow arms, or dashed arms drawn dimmer with a centred "appears here" caption.
 * Breathe then changes the alpha of a solid, framed bracket only, and Hide fades the bracket out
 * and clears Framed. Frame can be called on every update: it re-dresses the arms only when the
 * look changes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GojoSatoruMod.Guide {
    // One guide's yellow corner bracket: the target's frame redrawn
    // yellow, or a dashed ghost where the target is not on screen,
    // captioned "appears here".
    internal sealed class GuideBracketView {
        private const float Arm = 12f;
        private const float Thick = 2f;
        private const float Out = 4f;
        private const float GhostAlpha = 0.6f;
        private const float CaptionSize = 9f;

        private RectTransform root;
        private CanvasGroup group;
        /// <summary>
        /// Even indices are horizontal arms and odd ones are vertical. Indices 0–3 hold the top
        /// corners (left, then right) and 4–7 the bottom corners.
        /// </summary>
        private readonly Image[] arms = new Image[8];
        private TextMeshProUGUI caption;
        /// <summary>
        /// Stays false until the first Frame call, so the first call always sets sprites and image
        /// types.
        /// </summary>
        private bool dressed;

        internal bool Ghost;
        internal bool Framed;
        internal Rect Outer;

        internal static GuideBracketView Build(RectTransform layer, string name,
                List<TMP_Text> texts) {
            GuideBracketView view = new GuideBracketView();
            view.root = GuideUi.Node(layer, name, new Vector2(0.5f, 0.5f));
            view.group = GuideUi.Group(view.root);
            for (int i = 0; i < view.arms.Length; i++) {
                view.arms[i] = GuideUi.Picture(
                    GuideUi.Node(view.root, "Arm" + i, Vector2.zero), null,
                    GuideUi.Yellow, Image.Type.Simple);
            }
            view.caption = GuideUi.WordsOn(
                GuideUi.Node(view.root, "Caption", new Vector2(0.5f, 0.5f)),
                CaptionSize, false, GuideUi.Yellow,
                TextAlignmentOptions.Center, texts);
            view.caption.text = "appears here";
            view.caption.enabled = false;
            return view;
        }

        internal void Frame(Rect target, float scale, bool ghost) {
            float grow = Out * scale;
            float step = Thick * scale;
            Rect outer = new Rect(target.xMin - grow, target.yMin - grow,
                target.width + grow * 2f, target.height + grow * 2f);
            Outer = outer;
            // A dashed bracket gets arms of at least 35% of the shorter side, so the dashes show.
            // Example at scale 1: a 100×40 target grows to 108×48, giving a dashed arm of max(12,
            // 16.8) = 16.8 against a solid arm of 12.
            float arm = ghost
                ? Mathf.Max(Arm * scale, Mathf.Min(outer.width, outer.height) * 0.35f)
                : Arm * scale;
            // Arms are capped at half the shorter side, so opposite corners never cross, and are
            // kept at least one stroke thick. A 4×4 target grows to 12×12 and gets arms of 6.
            arm = Mathf.Max(step, Mathf.Min(arm, Mathf.Min(outer.width, outer.height) * 0.5f));
            // Sprites and image types are reassigned only on the first call or when switching
            // between solid and dashed.
            if (!dressed || ghost != Ghost) {
                dressed = true;
                for (int i = 0; i < arms.Length; i++) {
                    bool vertical = (i & 1) == 1;
                    // Odd indices are the vertical arms, so they take the vertical dash sprite.
                    arms[i].sprite = ghost ? GuideSprites.Dash(vertical) : null;
                    arms[i].type = ghost ? Image.Type.Tiled : Image.Type.Simple;
                }
            }
            Ghost = ghost;
            // Each call passes the arm's lower-left corner. Top arms sit one stroke below
            // outer.yMax, and right arms sit one arm or stroke left of outer.xMax.
            Put(0, outer.xMin, outer.yMax - step, arm, step);
            Put(1, outer.xMin, outer.yMax - arm, step, arm);
            Put(2, outer.xMax - arm, outer.yMax - step, arm, step);
            Put(3, outer.xMax - step, outer.yMax - arm, step, arm);
            Put(4, outer.xMin, outer.yMin, arm, step);
            Put(5, outer.xMin, outer.yMin, step, arm);
            Put(6, outer.xMax - arm, outer.yMin, arm, step);
            Put(7, outer.xMax - step, outer.yMin, step, arm);
            GuideUi.Shown(caption, ghost);
            if (ghost) {
                GuideUi.Sized(caption, CaptionSize * scale);
                GuideUi.At(caption.rectTransform, outer.center);
                // The caption box is at least 90 × scale wide, even when the target is narrow.
                GuideUi.Sized(caption.rectTransform, Mathf.Max(outer.width, 90f * scale), 14f * scale);
            }
            // A solid bracket that is already framed keeps its current alpha, so framing it again
            // does not reset what Breathe set.
            if (ghost || !Framed) {
                GuideUi.Alpha(group, ghost ? GhostAlpha : 1f);
            }
            Framed = true;
        }

        private void Put(int index, float x, float y, float width, float height) {
            RectTransform rect = arms[index].rectTransform;
            GuideUi.At(rect, x, y);
            GuideUi.Sized(rect, width, height);
        }

        internal void Breathe(float alpha) {
            // A dashed bracket keeps its fixed ghost alpha, and a hidden bracket stays hidden.
            if (Framed && !Ghost) {
                GuideUi.Alpha(group, alpha);
            }
        }

        internal void Hide() {
            GuideUi.Alpha(group, 0f);
            Framed = false;
        }
    }
}
