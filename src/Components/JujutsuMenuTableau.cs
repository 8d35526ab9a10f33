/*
 * Stages the main-menu group of characters from a fixed table of Marks giving each known character
 * a lateral slot, depth, turn, size, gaze target and held pose. LayOut keeps the table entries
 * whose keys are in the roster, in table order, closes oversized gaps, recentres the group on the
 * full table's centre, and sends keys with no entry to JujutsuMenuSeating. Gaze, attached to a
 * figure, turns its chest and head toward a target within a yaw limit each frame before rendering.
 */
using System;
using System.Collections.Generic;
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
namespace GojoSatoruMod.Components {
    internal static class JujutsuMenuTableau {
        /// <summary>
        /// One character's staging entry. Tucked entries are still placed by LayOut but are left
        /// out of WidestGapInTable and out of both of LayOut's centre averages.
        /// </summary>
        internal sealed class Mark {
            internal string Key;
            internal float Across;
            internal float Deeper;
            internal float Yaw;
            internal bool FacesLens;
            internal float Size = 1f;
            internal string Looks;
            internal const string Lens = "the lens";
            internal float GazeLimit = 24f;
            internal string Clip;
            internal float At;
            internal float Sway;
            internal float SwayRate = 0.35f;
            internal string Face;
            internal string Heart;
            internal bool Tucked;
        }
        /// <summary>
        /// LayOut's result for one roster key; Seated and Note are set only for characters placed
        /// through JujutsuMenuSeating.
        /// </summary>
        internal sealed class Placement {
            internal Mark Mark;
            internal float Across;
            internal bool Seated;
            internal string Note;
        }
        /// <summary>
        /// Turns a figure about world up toward Target, clamped to plus or minus Limit degrees and
        /// split between the chest and head bones.
        /// </summary>
        internal sealed class Gaze : MonoBehaviour {
            internal Transform Target;
            internal float Limit = 24f;
            private const float ChestShare = 0.45f;
            private Transform head;
            private Transform chest;
            private bool searched;
            private bool reported;
            private bool measured;
            private bool faceFound;
            private Vector3 faceLocal = Vector3.forward;
            private const int SettledFrames = 30;
            private int framesSeen;
            /// <summary>
            /// Look runs just before rendering, after the frame's updates; unsubscribing in
            /// OnDisable stops calls on a disabled or destroyed component.
            /// </summary>
            private void OnEnable() { Application.onBeforeRender += Look; }
            private void OnDisable() { Application.onBeforeRender -= Look; }
            private void Look() {
                if (!Target) { return; }
                // Bones are searched once: if no head is found then, the search is never retried
                // and every later call returns at the head check; the log line is written once
                // too.
                if (!searched) {
                    searched = true;
                    head = Find("mixamorig:Head", "head.x", "Bip001 Head");
                    chest = Find("mixamorig:Spine2", "mixamorig:Spine1", "chest.x", "Bip001 Spine2");
                    if (!reported) {
                        reported = true;
                        Plugin.Log.LogInfo("menu gaze: name=" + name + " head='" + (head ? head.name : "none") + "' chest='" + (chest ? chest.name : "none") + "'" + (head ? " basis=" + (head.localToWorldMatrix.determinant < 0f ? "reflected" : "true") + " turn=as-written" : " turn=none"));
                    }
                }
                if (!head) { return; }
                Vector3 to = Target.position - head.position;
                to.y = 0f;
                if (to.sqrMagnitude < 0.0001f) { return; }
                Vector3 body = transform.forward;
                body.y = 0f;
                if (body.sqrMagnitude < 0.0001f) { return; }
                // Both directions are flattened above so only yaw counts. E.g. wanted 60 with
                // Limit 24 gives asked 24, while wanted -10 passes through unchanged.
                float wanted = Vector3.SignedAngle(body.normalized, to.normalized, Vector3.up);
                float asked = Mathf.Clamp(wanted, -Limit, Limit);
                if (!faceFound) {
                    faceFound = true;
                    faceLocal = FaceAxis(body.normalized);
                }
                Vector3 rightWas = Flatten(head.TransformPoint(Vector3.right) - head.position);
                Vector3 faceWas = Flatten(head.TransformPoint(faceLocal) - head.position);
                // Premultiplied about world up onto the bones' current rotations: asked 24 gives
                // the chest 10.8 degrees and the head 13.2, which add to 24 if the head hangs
                // below the chest.
                if (chest) { chest.rotation = Quaternion.AngleAxis(asked * ChestShare, Vector3.up) * chest.rotation; }
                head.rotation = Quaternion.AngleAxis(asked * (1f - ChestShare), Vector3.up) * head.rotation;
                framesSeen++;
                // Once, after SettledFrames turning frames: ears is how far the head's right axis
                // swung this frame, and offBefore/offAfter are the face axis's angles to the
                // target before and after the turn, using the samples taken before the bones
                // moved.
                if (!measured && framesSeen >= SettledFrames) {
                    measured = true;
                    Vector3 rightNow = Flatten(head.TransformPoint(Vector3.right) - head.position);
                    Vector3 faceNow = Flatten(head.TransformPoint(faceLocal) - head.position);
                    Vector3 want = to.normalized;
                    float ears = Vector3.SignedAngle(rightWas, rightNow, Vector3.up);
                    float before = Vector3.SignedAngle(faceWas, want, Vector3.up);
                    float after = Vector3.SignedAngle(faceNow, want, Vector3.up);
                    Plugin.Log.LogInfo(string.Format("menu gaze: settled name={0} wanted={1:0.#}° ", name, wanted) + string.Format("asked={0:0.#}° earsOnScreen={1:0.#}° ", asked, ears) + string.Format("faceHeadLocal={0} offBefore={1:0.#}° ", faceLocal, before) + string.Format("offAfter={0:0.#}° toward=offAfter<offBefore", after));
                }
            }
            /// <summary>
            /// Picks the head's local axis whose ground-plane world direction best matches the
            /// body's facing; ties keep the earlier axis, and forward is kept if every axis is near
            /// vertical.
            /// </summary>
            private Vector3 FaceAxis(Vector3 facing) {
                Vector3[] local = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                Vector3 face = Vector3.forward;
                float bestScore = float.NegativeInfinity;
                for (int a = 0; a < local.Length; a++) {
                    Vector3 aimed = head.TransformPoint(local[a]) - head.position;
                    aimed.y = 0f;
                    if (aimed.sqrMagnitude < 0.000001f) { continue; }
                    float score = Vector3.Dot(aimed.normalized, facing);
                    if (score > bestScore) { bestScore = score; face = local[a]; }
                }
                return face;
            }
            private static Vector3 Flatten(Vector3 direction) {
                direction.y = 0f;
                return direction.sqrMagnitude > 0.000001f ? direction.normalized : Vector3.forward;
            }
            /// <summary>
            /// Searches this object and all descendants, inactive ones included, by exact
            /// case-sensitive name; earlier names in the list win, and null means none matched.
            /// </summary>
            private Transform Find(params string[] names) {
                Transform[] bones = GetComponentsInChildren<Transform>(true);
                for (int a = 0; a < names.Length; a++) {
                    for (int b = 0; b < bones.Length; b++) {
                        if (bones[b] && string.Equals(bones[b].name, names[a], StringComparison.Ordinal)) { return bones[b]; }
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Table order is LayOut's ranking order; the untucked Across values rise from left to
        /// right.
        /// </summary>
        private static readonly Mark[] Marks = {
            new Mark { Key = "Gojo", Across = -0.97f, Deeper = 2f, Yaw = -52f, Size = 0.98f, Looks = "Sukuna", GazeLimit = 40f, Clip = "MenuSign", At = 2.35f, Sway = 0.35f, SwayRate = 0.22f },
            new Mark { Key = "Dagon", Across = -0.52f, Deeper = 6.5f, Yaw = -15f, Size = 1f, Looks = "Gojo", GazeLimit = 30f, Clip = "Idle", At = 1.2f, Sway = 0.20f, SwayRate = 0.17f },
            new Mark { Key = "Sukuna", Across = -0.41f, Deeper = 2f, Yaw = 78f, Size = 0.95f, Looks = "Gojo", Clip = "Domain", At = 1.23f, Sway = 0f, SwayRate = 0.19f },
            new Mark { Key = "Naoya", Across = 0.08f, Deeper = 4.5f, Yaw = -10f, Size = 0.9f, Clip = "MenuHip", At = 1f, Sway = 0.9f, SwayRate = 0.31f },
            new Mark { Key = "Yuji", Across = 0.58f, Deeper = 0f, Yaw = -44f, Size = 1f, Looks = "Todo", Clip = "IdleVariant", At = 1f, Sway = 0.15f, SwayRate = 0.24f },
            new Mark { Key = "Todo", Across = 1.12f, Deeper = 1f, Yaw = 44f, Size = 1.02f, Looks = "Yuji", Clip = "IdleVariant", At = 2.4f, Sway = 0.25f, SwayRate = 0.28f },
            new Mark { Key = "Yuki", Across = 1.45f, Deeper = 5f, Yaw = 14f, Size = 0.86f, Clip = "MenuHeart", At = 1f, Sway = 0.9f, SwayRate = 0.21f, Face = "yuki-menu-face.morph", Heart = "mixamorig:RightHandMiddle1", Tucked = true },
            new Mark { Key = "Hakari", Across = 1.78f, Deeper = 1.5f, Yaw = 0f, Size = 0.98f, Looks = "Yuji", GazeLimit = 24f, Clip = "FistFight", At = 0.16f, Sway = 0.15f, SwayRate = 0.26f }
        };

        /// <summary>
        /// Static fields initialize in textual order, so this must stay below Marks or the helper
        /// would read a null array. As written the widest untucked step is 1.78 - 1.12 = 0.66, and
        /// the 10% margin gives 0.726.
        /// </summary>
        private static readonly float WidestGap = WidestGapInTable();
        private static float WidestGapInTable() {
            float widest = 0f;
            Mark prev = null;
            for (int a = 0; a < Marks.Length; a++) {
                if (Marks[a].Tucked) { continue; }
                if (prev != null) { widest = Mathf.Max(widest, Marks[a].Across - prev.Across); }
                prev = Marks[a];
            }
            return widest * 1.1f;
        }

        /// <summary>
        /// Ordinal lookup; null, empty and unknown keys return null.
        /// </summary>
        internal static Mark For(string key) {
            if (string.IsNullOrEmpty(key)) { return null; }
            for (int a = 0; a < Marks.Length; a++) {
                if (string.Equals(Marks[a].Key, key, StringComparison.Ordinal)) { return Marks[a]; }
            }
            return null;
        }

        /// <summary>
        /// Returns placements by key, empty for a null or empty roster. Table characters are packed
        /// and recentred; other roster keys are seated by JujutsuMenuSeating.Seat using spread.
        /// </summary>
        internal static Dictionary<string, Placement> LayOut(List<JujutsuCharacter> roster, float spread) {
            Dictionary<string, Placement> placed = new Dictionary<string, Placement>(StringComparer.Ordinal);
            if (roster == null || roster.Count == 0) { return placed; }
            // Ranked follows table order, not roster order, and holds each table entry at most
            // once.
            List<Mark> ranked = new List<Mark>(Marks.Length);
            for (int a = 0; a < Marks.Length; a++) {
                for (int b = 0; b < roster.Count; b++) {
                    if (string.Equals(roster[b].Key, Marks[a].Key, StringComparison.Ordinal)) { ranked.Add(Marks[a]); break; }
                }
            }
            if (ranked.Count == 0) { return placed; }
            // Each later entry steps by its table gap capped at WidestGap: with only Gojo and
            // Hakari present, the 2.75 gap becomes 0.726, so Hakari sits at -0.244 before
            // recentring.
            float[] packed = new float[ranked.Count];
            packed[0] = ranked[0].Across;
            for (int a = 1; a < ranked.Count; a++) {
                float gap = ranked[a].Across - ranked[a - 1].Across;
                packed[a] = packed[a - 1] + Mathf.Min(gap, WidestGap);
            }
            // Mean of every untucked table entry; as written 1.65 / 7 ≈ 0.236.
            float markedAt = 0f;
            int markedCount = 0;
            for (int a = 0; a < Marks.Length; a++) {
                if (Marks[a].Tucked) { continue; }
                markedAt += Marks[a].Across;
                markedCount++;
            }
            // Mean of the packed untucked entries present; shifting by the difference of the two
            // means lines the group's centre up with the full table's.
            float placedAt = 0f;
            int placedCount = 0;
            for (int a = 0; a < packed.Length; a++) {
                if (ranked[a].Tucked) { continue; }
                placedAt += packed[a];
                placedCount++;
            }
            // With no untucked entry present, e.g. a roster holding only Yuki, the group is
            // centred on zero using every packed position instead.
            if (markedCount == 0 || placedCount == 0) {
                markedAt = 0f;
                markedCount = 1;
                placedAt = 0f;
                placedCount = packed.Length;
                for (int a = 0; a < packed.Length; a++) { placedAt += packed[a]; }
            }
            markedAt /= markedCount;
            placedAt /= placedCount;
            List<JujutsuMenuSeating.Occupant> stood = new List<JujutsuMenuSeating.Occupant>(roster.Count);
            for (int a = 0; a < ranked.Count; a++) {
                // In the Gojo and Hakari example the packed mean -0.607 shifts by about 0.843, to
                // roughly -0.127 and 0.599.
                float line = packed[a] + (markedAt - placedAt);
                placed[ranked[a].Key] = new Placement { Mark = ranked[a], Across = line, Seated = false, Note = null };
                stood.Add(new JujutsuMenuSeating.Occupant { Key = ranked[a].Key, Across = line, Deeper = ranked[a].Deeper, Size = ranked[a].Size, Row = JujutsuMenuSeating.RowOf(ranked[a].Deeper), Seated = false });
            }
            List<string> unknown = new List<string>();
            for (int a = 0; a < roster.Count; a++) {
                if (!placed.ContainsKey(roster[a].Key)) { unknown.Add(roster[a].Key); }
            }
            // Each seat gets a fresh ExtraPose mark carrying the seat's position, depth and size,
            // keeping Mark defaults for everything else.
            List<JujutsuMenuSeating.Occupant> seats = JujutsuMenuSeating.Seat(stood, unknown, spread);
            for (int a = 0; a < seats.Count; a++) {
                Mark pose = ExtraPose(seats[a].Key);
                pose.Across = seats[a].Across;
                pose.Deeper = seats[a].Deeper;
                pose.Size = seats[a].Size;
                placed[seats[a].Key] = new Placement { Mark = pose, Across = seats[a].Across, Seated = true, Note = seats[a].Note };
            }
            return placed;
        }

        /// <summary>
        /// Only Yuta and Toji get a held clip and time; any other key gets none, which Describe
        /// prints as an ordinary stance.
        /// </summary>
        internal static Mark ExtraPose(string key) {
            Mark pose = new Mark { Key = key };
            if (key == "Yuta") { pose.Clip = "MenuRing"; pose.At = 1f; }
            else if (key == "Toji") { pose.Clip = "SwordSheathe"; pose.At = 1.3f; }
            return pose;
        }

        /// <summary>
        /// Evenly spaced two thirds of a unit apart and centred on zero: count 3 gives -0.667, 0
        /// and 0.667; count 4 starts at -1.0.
        /// </summary>
        internal static float LineAcross(int index, int count) {
            return (index - ((count - 1) * 0.5f)) * 0.6666667f;
        }

        private static string N(float value, string format) { return JujutsuMainMenuDisplay.Number(value, format); }
        /// <summary>
        /// One-line summary of every field, or "no mark" for null.
        /// </summary>
        internal static string Describe(Mark mark) {
            if (mark == null) { return "no mark"; }
            return mark.Key + ": across " + N(mark.Across, "0.00") +
                ", " + N(mark.Deeper, "0.0") + "m deeper" +
                ", turned " + N(mark.Yaw, "0.#") + "°" + (mark.FacesLens ? " from square to the lens" : "") +
                ", size " + N(mark.Size, "0.00") +
                ", looks at " + (string.IsNullOrEmpty(mark.Looks) ? "nobody" : mark.Looks == Mark.Lens ? "the lens" : mark.Looks) +
                " (up to " + N(mark.GazeLimit, "0.#") + "°)" +
                ", " + (string.IsNullOrEmpty(mark.Clip) ? "ordinary stance" : "holds '" + mark.Clip + "' at " + N(mark.At, "0.00") + "s (sway " + N(mark.Sway, "0.00") + "s at " + N(mark.SwayRate, "0.00") + "Hz)") +
                (string.IsNullOrEmpty(mark.Face) ? "" : ", wears the face in '" + mark.Face + "'") +
                (string.IsNullOrEmpty(mark.Heart) ? "" : ", a heart over '" + mark.Heart + "'");
        }
    }
}
