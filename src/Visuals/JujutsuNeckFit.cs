using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Keeps the head seated on the neck for outfits whose necks sit higher than the
    // reference, by sliding the Head bone back along its own axis. No mesh vertex and no
    // other bone is moved.
    internal sealed class JujutsuNeckFit : MonoBehaviour
    {
        private const string HeadBone = "mixamorig:Head";
        // Excess below two millimetres is ignored.
        private const float Ignore = 0.002f;
        // Never shorten the bone by more than this fraction of its shipped length.
        private const float MostThatMayGo = 0.6f;

        private Transform head;
        private Vector3 shipped;
        private bool captured;
        /// <summary>
        /// Starts at -1 so the first apply always logs.
        /// </summary>
        private int lastApplied = -1;

        // Excess neck height above the reference per skin, metres in model space. Index 0 is
        // the default skin and stays zero; index n is alternate skin n. Filled once from the
        // measured outfit heights.
        private static float[] excessBySkin;

        private void Awake()
        {
            Capture();
        }

        private void Capture()
        {
            // Captured once only. Capturing again after a fit would record the shortened position
            // as the shipped one.
            if (captured)
            {
                return;
            }
            head = FindDeep(transform, HeadBone);
            if (!head)
            {
                Plugin.Log.LogWarning($"neck fit: bone missing bone={HeadBone} model={name} adjust=off");
                // Left uncaptured, so a later call searches again.
                return;
            }
            shipped = head.localPosition;
            captured = true;
        }

        // Takes a height per skin, where index 0 is alternate skin one. Values that could not
        // be measured are skipped rather than treated as zero, because zero would mean
        // "no adjustment needed" and quietly give that skin the long neck. The median of the
        // measured heights is the reference.
        internal static void NoteOutfitHeights(float[] tops)
        {
            if (tops == null || tops.Length == 0)
            {
                return;
            }
            var measured = new List<float>();
            foreach (var h in tops)
            {
                // float.MinValue marks a height that could not be measured. NaN also fails this
                // test and is left out of the reference.
                if (h > float.MinValue)
                {
                    measured.Add(h);
                }
            }
            if (measured.Count == 0)
            {
                return;
            }
            measured.Sort();
            // The median is taken by index Count/2, which is the upper middle for an even count.
            // Heights 1.50, 1.52, 1.55 and 1.60 give 1.55, so only the 1.60 skin gets an excess,
            // of 0.05.
            var reference = measured[measured.Count / 2];
            // One longer than tops, so index 0 (the default skin) stays zero, as do skins that
            // were not measured.
            excessBySkin = new float[tops.Length + 1];
            var report = new System.Text.StringBuilder();
            for (var i = 0; i < tops.Length; i++)
            {
                if (tops[i] <= float.MinValue)
                {
                    continue;
                }
                var delta = tops[i] - reference;
                // Skins at or below the reference, or less than 2 mm over it, get no fit.
                excessBySkin[i + 1] = delta > Ignore ? delta : 0f;
                report.Append($" skin{i + 1}={tops[i]:0.000}");
                if (excessBySkin[i + 1] > 0f)
                {
                    report.Append($"(-{delta:0.000})");
                }
            }
            Plugin.Log.LogInfo($"neck fit: heights{report} ref={reference:0.000} rig=unscaled");
        }

        internal void ApplyForSkin(int skinIndex)
        {
            // Awake does not run on an inactive object, so capture is tried here as well.
            Capture();
            if (!captured || !head)
            {
                return;
            }
            var excess = Excess(skinIndex);
            var shortened = 0f;
            if (excess > 0f)
            {
                // Reset first, because BoneLengthFor measures the live bone and would otherwise
                // measure a neck that is already shortened, so the fit would compound.
                head.localPosition = shipped;
                shortened = Mathf.Min(BoneLengthFor(excess), shipped.magnitude * MostThatMayGo);
                head.localPosition = shipped.normalized * (shipped.magnitude - shortened);
            }
            else
            {
                head.localPosition = shipped;
            }
            if (skinIndex != lastApplied)
            {
                lastApplied = skinIndex;
                Plugin.Log.LogInfo(
                    $"neck fit: skin={skinIndex} model={name} " +
                    $"len={head.localPosition.magnitude:0.####} shipped={shipped.magnitude:0.####} " +
                    $"excess={(excess > 0f ? $"{excess:0.000}m" : "none")} frame={Time.frameCount}");
            }
        }

        private static float Excess(int skinIndex)
        {
            // Out-of-range indexes, and any call before NoteOutfitHeights, give zero. The
            // configured strength scales the rest: 0.05 m at strength 0.5 becomes 0.025 m.
            return (excessBySkin != null && skinIndex >= 0 && skinIndex < excessBySkin.Length
                ? excessBySkin[skinIndex]
                : 0f) * Strength();
        }

        private static float Strength()
        {
            // Without a config entry the fit runs at full strength. The setting is held to 0 to 2.
            if (GojoSatoruMod.Content.JujutsuConfig.YujiNeckCorrection == null)
            {
                return 1f;
            }
            return Mathf.Clamp(GojoSatoruMod.Content.JujutsuConfig.YujiNeckCorrection.Value, 0f, 2f);
        }

        // Turns a height in model space into a length along the Head bone's local axis,
        // allowing for the rig's scale and for how upright the neck runs.
        private float BoneLengthFor(float heightInModel)
        {
            var parent = head.parent;
            if (!parent || shipped.magnitude < 0.0001f)
            {
                return 0f;
            }
            // Both points are taken in this object's space, so the rig's own scale is part of the
            // measure.
            var between = transform.InverseTransformPoint(head.position)
                        - transform.InverseTransformPoint(parent.position);
            var bone = between.magnitude;
            if (bone < 0.0001f)
            {
                return 0f;
            }
            // Model-space length per local unit. A bone 10 long locally that measures 0.1 in model
            // space gives 0.01, so 0.02 m on an upright neck (vertical 1) becomes 2 local units.
            var boneScale = bone / shipped.magnitude;
            // Only the vertical share of the neck lifts the head. It is floored at one half
            // so a neck running mostly sideways is not shortened without bound.
            var vertical = Mathf.Max(between.y / bone, 0.5f);
            return heightInModel / (boneScale * vertical);
        }

        private static Transform FindDeep(Transform parent, string name)
        {
            // Depth-first with the root included. The first match in child order wins.
            if (parent.name == name)
            {
                return parent;
            }
            for (var i = 0; i < parent.childCount; i++)
            {
                var found = FindDeep(parent.GetChild(i), name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }

        // Applies the fit for a skin through the first neck fit found under root.
        internal static void NotifySkinApplied(GameObject root, int skinIndex)
        {
            if (!root)
            {
                return;
            }
            // Passing true includes inactive children.
            var fit = root.GetComponentInChildren<JujutsuNeckFit>(true);
            if (fit)
            {
                fit.ApplyForSkin(skinIndex);
            }
        }
    }
}
