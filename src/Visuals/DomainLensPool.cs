using System;
using System.Collections.Generic;
using GojoSatoruMod.Components;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // One camera per filmed cast, rendering the caster's strip frame into a texture for its panel.
    // A lens is made the first time a panel wants it, follows the cast through DomainFraming, holds
    // its last picture once the cast is frozen, and is put away by the sweep once no panel has wanted
    // it for a moment. Its key and fill lights (DomainLens) are lit for its own camera only.
    internal static class DomainLensPool
    {
        // The capture is 0.6 as wide as it is tall, as the panels' uv windows expect.
        private const int Width = 384;
        /// <summary>
        /// With Width, this gives the 0.6 aspect that Make also sets on the camera.
        /// </summary>
        private const int Height = 640;
        /// <summary>
        /// Bits of depth buffer; TextureMiB counts it as Depth / 8 = 2 bytes per texel.
        /// </summary>
        private const int Depth = 16;

        // A lens no panel has wanted for this long is put away.
        private const float IdleSeconds = 0.5f;

        /// <summary>
        /// Per-cast state. SmoothedHead and Primed carry the framing's smoothing from one frame to
        /// the next.
        /// </summary>
        private sealed class Entry
        {
            internal IDomainFilmed Cast;
            internal Camera Camera;
            internal DomainLens Lens;
            internal RenderTexture Texture;
            internal Transform Head;
            internal Vector3 SmoothedHead;
            internal bool Primed;
            internal float WantedAt;
        }

        /// <summary>
        /// Keyed by the cast's Serial, so a cast has one lens however many panels ask for it.
        /// </summary>
        private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        private static readonly List<int> scratch = new List<int>();
        private static GameObject host;

        // Set once a lens could not be made; every panel shows the portrait from then on.
        internal static bool Refused { get; private set; }

        internal static int ActiveLenses
        {
            get { return entries.Count; }
        }

        internal static float TextureMiB
        {
            get
            {
                int made = 0;
                foreach (Entry entry in entries.Values)
                {
                    if (entry.Texture && entry.Texture.IsCreated())
                    {
                        made++;
                    }
                }
                // The sum counts four colour bytes plus Depth / 8 depth bytes per texel. That is
                // 384 × 640 × 6 = 1,474,560 bytes, about 1.41 MiB per texture. Released textures
                // are not counted.
                return made * Width * Height * (4f + Depth / 8f) / (1024f * 1024f);
            }
        }

        // The cast's picture, or null when it gets the portrait instead.
        internal static Texture Want(IDomainFilmed cast, CameraRigController rig)
        {
            if (Refused || cast == null || !cast.Body || cast.Row == null)
            {
                return null;
            }
            Entry entry;
            if (!entries.TryGetValue(cast.Serial, out entry))
            {
                // At the strip cap the new cast gets the portrait. entry is only assigned when
                // Make is reached, and a failed Make has already set Refused.
                if (entries.Count >= DomainCutIn.MaximumStrips || (entry = Make(cast)) == null)
                {
                    return null;
                }
            }
            // Stamped on every call; Sweep puts the lens away 0.5 s after the last one.
            entry.WantedAt = Time.time;
            // A frozen cast keeps the last picture taken.
            entry.Camera.enabled = !cast.Frozen || entry.Lens.Rendered == 0;
            // A cast frozen before its lens has drawn anything (Rendered still zero) keeps filming
            // until it has a picture. A stopped camera is not aimed, so its smoothing state waits
            // where it was.
            if (entry.Camera.enabled)
            {
                Aim(entry, rig);
            }
            return entry.Texture;
        }

        internal static bool HasRendered(IDomainFilmed cast)
        {
            Entry entry;
            return cast != null && entries.TryGetValue(cast.Serial, out entry) && entry.Lens && entry.Lens.Rendered > 0;
        }

        // The lens's exposure against the scene's measured ambient light: a dark stage is lifted,
        // a bright one held back.
        internal static float Exposure(IDomainFilmed cast)
        {
            // 0.45 is the ambient grey that gives exposure 1. Grey 0.2 gives 2.25, clamped to 1.6;
            // grey 0.9 gives 0.5, clamped to 0.85. The 0.05 floor keeps a black ambient from
            // dividing by zero.
            return Mathf.Clamp(0.45f / Mathf.Max(0.05f, RenderSettings.ambientLight.grayscale), 0.85f, 1.6f);
        }

        // The pool films the face only; the panel keeps drawing its own streaks and vignette.
        internal static bool Backdrop(IDomainFilmed cast, Rect uv, Texture streaks, Color streakColour,
            Texture vignette, Color ink)
        {
            return false;
        }

        // Once per frame from the sweeper: lenses of gone bodies and lenses nobody wants are put away.
        internal static void Sweep()
        {
            // Keys are gathered first because Dispose removes from entries, and a dictionary
            // cannot change while it is enumerated.
            scratch.Clear();
            foreach (KeyValuePair<int, Entry> pair in entries)
            {
                // Unity's bool test is false for destroyed objects, so a body or camera destroyed
                // elsewhere also qualifies.
                if (!pair.Value.Cast.Body || !pair.Value.Camera || Time.time - pair.Value.WantedAt > IdleSeconds)
                {
                    scratch.Add(pair.Key);
                }
            }
            for (int i = 0; i < scratch.Count; i++)
            {
                Dispose(scratch[i]);
            }
            scratch.Clear();
        }

        internal static void DisposeAll(string cause)
        {
            // Counted before disposal empties the pool, for the log.
            int count = entries.Count;
            scratch.Clear();
            // Keys are copied for the same reason as in Sweep.
            scratch.AddRange(entries.Keys);
            for (int i = 0; i < scratch.Count; i++)
            {
                Dispose(scratch[i]);
            }
            scratch.Clear();
            Plugin.Log.LogInfo("domain panel: lenses disposed count=" + count + " cause=" + cause);
        }

        // Frees the lenses' textures; a lens that films again makes its texture anew.
        internal static void ReleaseTextures(string cause)
        {
            int released = 0;
            foreach (Entry entry in entries.Values)
            {
                if (entry.Texture && entry.Texture.IsCreated())
                {
                    // Entries stay in the pool, so ActiveLenses is unchanged while TextureMiB
                    // drops to zero.
                    entry.Texture.Release();
                    released++;
                }
            }
            Plugin.Log.LogInfo("domain panel: lens textures released count=" + released + " cause=" + cause);
        }

        // The pool's host and its sweeper, made before the first cast needs them.
        internal static void Prewarm()
        {
            // A destroyed host tests false, so it is made again.
            if (host)
            {
                return;
            }
            host = new GameObject("DomainLensPool");
            // Lenses are parented here, so they outlive scene loads too; only Sweep and DisposeAll
            // remove them.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<DomainLensSweeper>();
        }

        private static Entry Make(IDomainFilmed cast)
        {
            try
            {
                Prewarm();
                GameObject lensObject = new GameObject("DomainLens" + cast.Serial);
                lensObject.transform.SetParent(host.transform, false);
                Entry entry = new Entry { Cast = cast };
                entry.Texture = new RenderTexture(Width, Height, Depth) { name = lensObject.name };
                entry.Camera = lensObject.AddComponent<Camera>();
                entry.Camera.targetTexture = entry.Texture;
                entry.Camera.aspect = (float)Width / Height;
                entry.Camera.nearClipPlane = 0.05f;
                entry.Lens = lensObject.AddComponent<DomainLens>();
                // These are local offsets. The key sits up and to one side at 1.2; the fill sits
                // lower on the other side at 0.5.
                entry.Lens.Key = Lamp(lensObject.transform, "Key", new Vector3(-0.6f, 0.5f, 0f), 1.2f);
                entry.Lens.Fill = Lamp(lensObject.transform, "Fill", new Vector3(0.6f, -0.2f, 0f), 0.5f);
                entry.Lens.Lit = true;
                string source;
                entry.Head = JujutsuHead.Find(cast.Body, out source);
                // Added only after every step above succeeded, so an exception leaves no entry
                // behind.
                entries[cast.Serial] = entry;
                Plugin.Log.LogInfo("domain panel: lens made caster=" + DomainCutIn.Name(cast.Body) +
                    " serial=" + cast.Serial + " head=" + source + " lenses=" + entries.Count);
                return entry;
            }
            catch (Exception exception)
            {
                // Refused is never cleared here, so from now on Want returns null for every cast.
                Refused = true;
                Plugin.Log.LogWarning("domain panel: lens refused panels=portrait ex=" + exception);
                return null;
            }
        }

        private static Light Lamp(Transform lens, string name, Vector3 offset, float intensity)
        {
            GameObject lightObject = new GameObject(name);
            lightObject.transform.SetParent(lens, false);
            lightObject.transform.localPosition = offset;
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 6f;
            light.intensity = intensity;
            // Lamps start off, so they light nothing in the scene until something switches them
            // on.
            light.enabled = false;
            return light;
        }

        private static void Aim(Entry entry, CameraRigController rig)
        {
            IDomainFilmed cast = entry.Cast;
            float multiple = DomainFraming.PushMultiple(cast.Age, cast.Row.PushEnd, cast.SealAt);
            Vector3 position;
            Quaternion rotation;
            float fieldOfView;
            Vector3 eye;
            DomainFraming.Solve(cast.Body, entry.Head, cast.Ahead, cast.Row.Strip, multiple, Time.deltaTime,
                ref entry.SmoothedHead, ref entry.Primed, out position, out rotation, out fieldOfView, out eye);
            entry.Camera.transform.SetPositionAndRotation(position, rotation);
            entry.Camera.fieldOfView = fieldOfView;
            // The viewer's own scene camera decides which layers are drawn.
            if (rig && rig.sceneCam)
            {
                // Without a rig the camera keeps its previous mask.
                entry.Camera.cullingMask = rig.sceneCam.cullingMask;
            }
        }

        private static void Dispose(int serial)
        {
            Entry entry;
            if (!entries.TryGetValue(serial, out entry))
            {
                return;
            }
            // Removed first, so a later Want for this serial makes a fresh lens.
            entries.Remove(serial);
            if (entry.Camera)
            {
                // Destroying the lens object also takes its DomainLens and both lamps.
                UnityEngine.Object.Destroy(entry.Camera.gameObject);
            }
            if (entry.Texture)
            {
                entry.Texture.Release();
                UnityEngine.Object.Destroy(entry.Texture);
            }
        }
    }
}
