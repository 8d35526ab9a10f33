using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    // Imported models and outfits, and sound, through the mod's own loaders. The real files are not in the
    // repository, so before the game boots (it boots once per test process) small generated files in the same formats are
    // written into the plugin's assets/ folder beside GojoSatoruMod.dll; the mod reads them at Awake as it would the real ones.
    public sealed class ModelAndSoundTests : GameTest
    {
        public ModelAndSoundTests(GameFixture fixture) : base(fixture) { }

        [ModuleInitializer]
        internal static void WriteAssets() => GeneratedAssets.WriteAll(Path.Combine(AppContext.BaseDirectory, "assets"));

        private static Transform Child(Component root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        [Fact]
        public void ImportedRigIsSkinnedDressedAndPosedByItsClips()
        {
            Assert.Contains("apply: rig applied model=Gojo prefab=GojoSatoruBody bones=22 renderers=1", Everything);
            CharacterBody gojo = NewRun();
            Play("wait 0.5");
            CharacterModel model = gojo.modelLocator.modelTransform.GetComponent<CharacterModel>();

            // The .model's skeleton and its skinned mesh replace the game's renderers; its texture is absent: no art drawn.
            Assert.NotNull(Child(model, "GojoImportedModel"));
            Transform uniform = Child(model, "GojoOutfitUNIFORM"), suit = Child(model, "GojoOutfitSUIT");
            SkinnedMeshRenderer mesh = suit.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name != "CommandoMesh");
            Assert.Equal(GeneratedAssets.Bones.Select(b => b.Name), mesh.bones.Select(b => b.name));
            Assert.Equal(66, mesh.sharedMesh.vertexCount);
            Assert.Contains(model.baseRendererInfos, info => info.renderer == mesh);
            Assert.DoesNotContain(model.GetComponentsInChildren<Renderer>(true), r => r.name == "CommandoMesh" && r.enabled);
            Assert.Null(mesh.sharedMaterial.GetTexture("_MainTex"));

            // The animation driver poses the rig from the .anim's Idle clip: the head nods as time goes by.
            Assert.Contains("driver ready: body=GojoImportedModel file=gojo.anim links=22 clips=5 mode=native rig", Printed);
            Assert.Contains("pose: pose=Idle/0 clip=Idle", Printed);
            Transform head = mesh.bones.First(b => b.name == "mixamorig:Head");
            Quaternion before = head.localRotation;
            Play("wait 0.7");
            Assert.True(Quaternion.Angle(before, head.localRotation) > 2f, "the head did not move with the clip");

            // Every outfit is a skin; the one outfit model shipped (the uniform) is built onto the rig and worn when chosen.
            ModelSkinController skins = model.GetComponent<ModelSkinController>();
            Assert.Equal(new[] { "SUIT", "UNIFORM", "HIDDEN", "SHINJUKU", "SHINJUKUBARE", "DAYOFF", "SHIRTSLEEVES" },
                skins.skins.Select(s => s.name.Substring("skinGojo".Length)));
            Assert.Single(uniform.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            Assert.Equal(0, skins.currentSkinIndex);
            Assert.True(suit.gameObject.activeSelf && !uniform.gameObject.activeSelf);
            skins.ApplySkin(1);
            Play("wait 0.2");
            Assert.True(uniform.gameObject.activeSelf && !suit.gameObject.activeSelf);
            Assert.Empty(Child(model, "GojoOutfitHIDDEN").GetComponentsInChildren<Renderer>(true));
        }

        [Fact]
        public void SoundsAreDecodedAndHandedToTheSoundDevice()
        {
            // MP3 through NLayer, WAV through the mod's own reader, at the plugin's start.
            Assert.Contains("sound: decoded owner=Gojo file=red.mp3 dur=0.50s ch=1 rate=32000Hz samples=16128 gain=20 % srcPeak=0.193", Everything);
            Assert.Contains("sound: decoded owner=Gojo file=gojo-domain-theme.mp3 dur=30.02s ch=1 rate=32000Hz", Everything);
            Assert.Contains("sound: decoded owner=Gojo file=red-chant1.wav dur=0.40s ch=1 rate=16000Hz samples=6400 gain=55 % srcPeak=0.366", Everything);

            // Gojo's spawn line (an MP3 voice line at 32 kHz) is spoken once he stands in the stage.
            SoundDevice.Tally start = SoundDevice.Now;
            NewRun();
            Play("wait 1");
            SoundDevice.Tally spawned = SoundDevice.Now;
            Assert.Equal(start.Written + 1, spawned.Written);
            Assert.Equal(16128, spawned.Frames - start.Frames);
            Assert.Equal(32000, spawned.Rate);
            Assert.True(spawned.LastPeak > 1000, spawned.ToString());

            // Domain Expansion: its cast sound, then the game's music pauses and the theme goes to the device whole (30 s).
            int posted = AkSoundEngine.postedEvents.Count;
            Play("wait 7", "key T tap", "wait 4");
            Assert.Contains("theme: start name=sndGojo_gojo-domain-theme from=0.0s decoded=30.0s", Printed);
            SoundDevice.Tally domain = SoundDevice.Now;
            Assert.Equal(spawned.Written + 2, domain.Written);
            Assert.Equal(16128 + 960768, domain.Frames - spawned.Frames);
            Assert.Contains("Pause_Music", AkSoundEngine.postedEvents.Skip(posted));

            // Holding T closes the domain: the theme is cut off at the device and the game's music comes back.
            Play("key T down", "wait 1", "key T up", "wait 0.5");
            Assert.Contains("domain: closed early", Printed);
            Assert.True(System.Threading.SpinWait.SpinUntil(() => SoundDevice.Now.Stopped > domain.Stopped, 3000), SoundDevice.Now.ToString());
            Assert.Contains("Unpause_Music", AkSoundEngine.postedEvents.Skip(posted));

            // Red held past a tap chants: two lines said (WAV, 16 kHz) before it is let go.
            Play("key Z down", "wait 1.3", "key Z up", "wait 1");
            SoundDevice.Tally chant = SoundDevice.Now;
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(Printed, "chant: line price=[0-9.]+ bar=[0-9]+ share=[0-9]+ % result=paid").Count);
            Assert.Equal(domain.Written + 2, chant.Written);
            Assert.Equal(2 * 6400, chant.Frames - domain.Frames);
            Assert.Equal(16000, chant.Rate);
            Assert.True(chant.LastPeak > 1000, chant.ToString());
        }
    }

    // Small files in the formats the mod's loaders read, written into the plugin's assets/ folder before the game boots
    // (the real art and audio are not in the repository): a Mixamo-named skeleton with one skinned mesh (.model),
    // an outfit model, a clip library (.anim), WAV chant lines and MPEG-1 Layer III (.mp3) sounds (no MP3 encoder is at hand here;
    // these frames are written directly: one spectral line per granule, Huffman table 1, which NLayer decodes to a tone).
    internal static class GeneratedAssets
    {
        // Mixamo names the mod's animation driver links (22 of them), each with its parent and its offset (Z-up, as exported).
        internal static readonly (string Name, int Parent, float X, float Y, float Z)[] Bones =
        {
            ("mixamorig:Hips", -1, 0f, 0f, 1.0f), ("mixamorig:Spine", 0, 0f, 0f, 0.1f), ("mixamorig:Spine1", 1, 0f, 0f, 0.12f),
            ("mixamorig:Spine2", 2, 0f, 0f, 0.12f), ("mixamorig:Neck", 3, 0f, 0f, 0.15f), ("mixamorig:Head", 4, 0f, 0f, 0.1f),
            ("mixamorig:LeftShoulder", 3, -0.08f, 0f, 0.12f), ("mixamorig:LeftArm", 6, -0.12f, 0f, 0f), ("mixamorig:LeftForeArm", 7, -0.26f, 0f, 0f),
            ("mixamorig:LeftHand", 8, -0.25f, 0f, 0f), ("mixamorig:RightShoulder", 3, 0.08f, 0f, 0.12f), ("mixamorig:RightArm", 10, 0.12f, 0f, 0f),
            ("mixamorig:RightForeArm", 11, 0.26f, 0f, 0f), ("mixamorig:RightHand", 12, 0.25f, 0f, 0f), ("mixamorig:LeftUpLeg", 0, -0.1f, 0f, -0.05f),
            ("mixamorig:LeftLeg", 14, 0f, 0f, -0.42f), ("mixamorig:LeftFoot", 15, 0f, 0f, -0.42f), ("mixamorig:LeftToeBase", 16, 0f, -0.12f, -0.08f),
            ("mixamorig:RightUpLeg", 0, 0.1f, 0f, -0.05f), ("mixamorig:RightLeg", 18, 0f, 0f, -0.42f), ("mixamorig:RightFoot", 19, 0f, 0f, -0.42f),
            ("mixamorig:RightToeBase", 20, 0f, -0.12f, -0.08f)
        };

        internal static void WriteAll(string assets)
        {
            Directory.CreateDirectory(assets);
            void Write(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(assets, name), bytes);

            Write("gojo-formal.model", Model("Body", "body.png"));
            Write("gojo-uniform.model", Model("Uniform", "uniform.png"));
            Write("gojo.anim", Animation());
            // Red's and Blue's chant lines; Purple's are left out, so Hollow Purple keeps the unchanted flight the skill tests measure.
            foreach (var (stem, lines) in new[] { ("red-chant", 3), ("blue-chant", 3) })
                for (int i = 1; i <= lines; i++)
                    Write(stem + i + ".wav", Wave(0.4f, 220f + 40f * i));
            foreach (string name in new[] { "red", "blue", "purple", "domain", "gojo-voice1", "gojo-voice2", "gojo-voice8", "gojo-voice9",
                                            "your-weak", "dont-worry", "gojo-laugh" })
                Write(name + ".mp3", Mp3(0.5f, 200));
            Write("gojo-domain-theme.mp3", Mp3(30f, 196));
        }

        // "SUKNMDL1" version 2: bones (name, parent, position, rotation, scale), then meshes (name, outfit, material, texture,
        // decal, vertices with normal, uv and four bone weights, then triangle indices). One small triangle held by each bone.
        internal static byte[] Model(string mesh, string texture)
        {
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream, Encoding.UTF8);
            w.Write(Encoding.ASCII.GetBytes("SUKNMDL1"));
            w.Write(2);
            w.Write(Bones.Length);
            foreach (var bone in Bones)
            {
                w.Write(bone.Name); w.Write(bone.Parent);
                w.Write(bone.X); w.Write(bone.Y); w.Write(bone.Z);
                w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f);
                w.Write(1f); w.Write(1f); w.Write(1f);
            }
            w.Write(1);
            w.Write(mesh); w.Write(0); w.Write(mesh); w.Write(texture); w.Write(false);
            var at = new (float X, float Y, float Z)[Bones.Length];
            w.Write(Bones.Length * 3);
            for (int b = 0; b < Bones.Length; b++)
            {
                var parent = Bones[b].Parent < 0 ? (0f, 0f, 0f) : at[Bones[b].Parent];
                at[b] = (parent.Item1 + Bones[b].X, parent.Item2 + Bones[b].Y, parent.Item3 + Bones[b].Z);
                for (int corner = 0; corner < 3; corner++)
                {
                    w.Write(at[b].X + (corner == 0 ? -0.03f : corner == 1 ? 0.03f : 0f)); w.Write(at[b].Y); w.Write(at[b].Z + (corner == 2 ? 0.05f : 0f));
                    w.Write(0f); w.Write(-1f); w.Write(0f);
                    w.Write(corner * 0.5f); w.Write(b / (float)Bones.Length);
                    w.Write(b); w.Write(0); w.Write(0); w.Write(0);
                    w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f);
                }
            }
            w.Write(Bones.Length * 3);
            for (int index = 0; index < Bones.Length * 3; index++) w.Write(index);
            return stream.ToArray();
        }

        // "SKANIM01" version 1: bones (name, bind position, bind rotation), then clips (name, loop, duration, samples; per sample
        // the hips position and every bone's rotation). Each clip nods the head and swings the arms, so a posed rig moves.
        internal static byte[] Animation()
        {
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream, Encoding.UTF8);
            w.Write(Encoding.ASCII.GetBytes("SKANIM01"));
            w.Write(1);
            w.Write(Bones.Length);
            foreach (var bone in Bones)
            {
                w.Write(bone.Name);
                w.Write(bone.X); w.Write(bone.Y); w.Write(bone.Z);
                w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f);
            }
            string[] clips = { "Idle", "LobbyIdle", "Walk", "Run", "MenuSign" };
            w.Write(clips.Length);
            foreach (string clip in clips)
            {
                const int samples = 11;
                w.Write(clip); w.Write(true); w.Write(3f); w.Write(samples);
                for (int s = 0; s < samples; s++)
                {
                    float swing = (float)Math.Sin(s / (samples - 1.0) * 2 * Math.PI) * 0.5f;
                    w.Write(0f); w.Write(0f); w.Write(1f);
                    for (int b = 0; b < Bones.Length; b++)
                    {
                        bool moves = Bones[b].Name.EndsWith("Head") || Bones[b].Name.EndsWith("Arm");
                        float half = moves ? swing * 0.5f : 0f;
                        w.Write((float)Math.Sin(half)); w.Write(0f); w.Write(0f); w.Write((float)Math.Cos(half));
                    }
                }
            }
            return stream.ToArray();
        }

        // A 16-bit mono RIFF/WAVE tone at 16 kHz.
        internal static byte[] Wave(float seconds, float hertz)
        {
            const int rate = 16000;
            int frames = (int)(seconds * rate);
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 2);
            for (int i = 0; i < frames; i++) w.Write((short)(Math.Sin(2 * Math.PI * hertz * i / rate) * 12000));
            return stream.ToArray();
        }

        // MPEG-1 Layer III, mono, 32 kHz, 32 kbit/s: 144-byte frames of 1152 samples. Each granule holds one spectral line (line 16,
        // Huffman table 1: eight (0,0) pairs "1" then the pair (1,0) "01" and its sign bit) at the given global gain; no scale factors.
        internal static byte[] Mp3(float seconds, int gain)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds * 32000 / 1152));
            var file = new List<byte>(frames * 144);
            for (int f = 0; f < frames; f++)
            {
                var bits = new Bits();
                bits.Put(0xFFFB, 16); bits.Put(0x18, 8); bits.Put(0xC0, 8);       // sync, MPEG-1, layer III, no CRC; 32 kbit/s, 32 kHz; mono
                bits.Put(0, 9); bits.Put(0, 5); bits.Put(0, 4);                      // main_data_begin, private bits, scfsi
                for (int g = 0; g < 2; g++)
                {
                    bits.Put(11, 12); bits.Put(9, 9); bits.Put(gain, 8); bits.Put(0, 4); bits.Put(0, 1);  // part2_3 bits, big_values, gain
                    bits.Put(1, 5); bits.Put(1, 5); bits.Put(1, 5); bits.Put(7, 4); bits.Put(0, 3);  // tables 1, regions 0 and 1 counts
                    bits.Put(0, 3);                                                  // preflag, scalefac_scale, count1 table
                }
                for (int g = 0; g < 2; g++)                                          // main data: the 11 Huffman bits of each granule
                {
                    for (int p = 0; p < 8; p++) bits.Put(1, 1);
                    bits.Put(1, 2); bits.Put(0, 1);
                }
                file.AddRange(bits.Frame(144));
            }
            return file.ToArray();
        }

        private sealed class Bits
        {
            private readonly List<byte> bytes = new List<byte>();
            private int used;

            internal void Put(int value, int count)
            {
                for (int i = count - 1; i >= 0; i--, used++)
                {
                    if (used % 8 == 0) bytes.Add(0);
                    if (((value >> i) & 1) != 0) bytes[used / 8] |= (byte)(0x80 >> (used % 8));
                }
            }

            internal byte[] Frame(int size)
            {
                var frame = new byte[size];
                bytes.CopyTo(0, frame, 0, Math.Min(size, bytes.Count));
                return frame;
            }
        }
    }
}
