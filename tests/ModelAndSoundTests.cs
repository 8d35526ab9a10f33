using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    // Imported models and outfits, and sound, through the mod's own loaders reading the blank placeholders
    // shipped in the plugin's assets/ folder beside GojoSatoruMod.dll.
    public sealed class ModelAndSoundTests : GameTest
    {
        public ModelAndSoundTests(GameFixture fixture) : base(fixture) { }

        private static Transform Child(Component root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        [Fact]
        public void ImportedRigIsSkinnedDressedAndPosedByItsClips()
        {
            // Gojo's bone count of 22 matches the mixamorig bones counted on his mesh below, and
            // Mahoraga has 23.
            Assert.Contains("apply: rig applied model=Gojo prefab=GojoSatoruBody bones=22 renderers=1", Everything);
            Assert.Contains("apply: rig applied model=Mahoraga prefab=MahoragaBody bones=23 renderers=1", Everything);
            CharacterBody gojo = NewRun();
            Play("wait 0.5");
            CharacterModel model = gojo.modelLocator.modelTransform.GetComponent<CharacterModel>();

            // The .model's skeleton and its skinned mesh replace the game's renderers.
            Assert.NotNull(Child(model, "GojoImportedModel"));
            Transform uniform = Child(model, "GojoOutfitUNIFORM"), suit = Child(model, "GojoOutfitSUIT");
            // Single requires exactly one skinned mesh in the suit other than the game's own.
            SkinnedMeshRenderer mesh = suit.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name != "CommandoMesh");
            Assert.Equal(22, mesh.bones.Count(b => b.name.StartsWith("mixamorig:")));
            Assert.Equal(66, mesh.sharedMesh.vertexCount);
            Assert.Contains(model.baseRendererInfos, info => info.renderer == mesh);
            // The game's mesh may stay in the hierarchy but must never be enabled.
            Assert.DoesNotContain(model.GetComponentsInChildren<Renderer>(true), r => r.name == "CommandoMesh" && r.enabled);

            // Each model's material names a texture: the blank PNG shipped in its texture folder is loaded at its size.
            Assert.Equal(4, mesh.sharedMaterial.GetTexture("_MainTex").width);
            foreach (string texture in new[] { "Gojo_gojo-formal", "Mahoraga_mahoraga", "GojoSkin_gojo-uniform", "GojoSkin_gojo-hidden",
                                               "GojoSkin_shinjuku", "GojoSkin_gojo-casual", "GojoSkin_gojo-shirt" })
                Assert.Contains("texture: compressed name=tex" + texture + " size=4x4 format=RGB24->DXT1", Everything);
            Assert.DoesNotContain("MISSING drawn=white", Everything);
            Assert.DoesNotContain("texture: missing model=", Everything);

            // The animation driver links the rig to the .anim's bones and poses it from the clips it asks for.
            Assert.Contains("driver ready: body=GojoImportedModel file=gojo.anim links=22 clips=17 mode=native rig", Printed);
            Assert.Contains("pose: pose=Idle/0 clip=Idle t=", Printed);

            // Every outfit is a skin; each of the five outfit models is built onto the rig, and worn when chosen.
            ModelSkinController skins = model.GetComponent<ModelSkinController>();
            // The list order is the skin index: 0 is SUIT, which is worn at first, and
            // ApplySkin(1) below is UNIFORM.
            Assert.Equal(new[] { "SUIT", "UNIFORM", "HIDDEN", "SHINJUKU", "SHINJUKUBARE", "DAYOFF", "SHIRTSLEEVES" },
                skins.skins.Select(s => s.name.Substring("skinGojo".Length)));
            // The counts follow the names in order; SHINJUKUBARE carries no skinned mesh of its
            // own.
            Assert.Equal(new[] { 1, 1, 1, 0, 1, 1 }, new[] { "UNIFORM", "HIDDEN", "SHINJUKU", "SHINJUKUBARE", "DAYOFF", "SHIRTSLEEVES" }
                .Select(name => Child(model, "GojoOutfit" + name).GetComponentsInChildren<SkinnedMeshRenderer>(true).Length));
            Assert.Equal(0, skins.currentSkinIndex);
            Assert.True(suit.gameObject.activeSelf && !uniform.gameObject.activeSelf);
            skins.ApplySkin(1);
            Play("wait 0.2");
            Assert.True(uniform.gameObject.activeSelf && !suit.gameObject.activeSelf);
        }

        // The lobby's Skin row offers Gojo's seven skins; `skin 3` dresses the next run's Gojo in the Shinjuku outfit, whose haori
        // strips swing as he walks and stops. A skin past the row, kept by the profile, reaches the mod's guard.
        [Fact]
        public void SkinPickedInTheLobbyIsWornAndTheHaoriSwings()
        {
            Play("select Gojo");
            string screen = Game.Screen();
            Assert.Contains("SlotLabel \"Skin\"", screen);
            Assert.Equal(7, Regex.Matches(screen, "sprite=texGojoSkin\\w+\\] \\[Button\\]\\s+Name \"").Count);
            try
            {
                // Index 3 in the skin order is SHINJUKU.
                Play("skin 3");
                Transform model = NewRun().modelLocator.modelTransform;
                // Two seconds of walking and then 2.5 s of standing; the peak swing is taken over
                // both.
                Play("key W down", "wait 2", "key W up", "wait 2.5");
                Assert.Equal(new[] { "SHINJUKU" }, new[] { "SUIT", "UNIFORM", "HIDDEN", "SHINJUKU", "SHINJUKUBARE", "DAYOFF", "SHIRTSLEEVES" }
                    .Where(outfit => model.Find("GojoOutfit" + outfit).gameObject.activeSelf));
                Assert.Contains("cloth: attached label=Gojo/shinjuku.model joints=6 rows=2", Printed);
                float swing = float.Parse(Regex.Match(Printed, "label=Gojo/shinjuku.model joints=6 peakSwingDeg=([0-9.]+)").Groups[1].Value);
                Assert.True(swing > 2f, "peak swing " + swing);   // standing still, the hung strips settle within half a degree

                Play("skin 12", "run Gojo", "wait 0.1");
                // 12 is past the seven skins, so the last index, 6, is worn.
                Assert.Contains("skin: clamped requested=12 model=mdlCommando available=7 used=6", Printed);
            }
            finally { Play("skin 0"); }
        }

        [Fact]
        public void SoundsAreDecodedAndHandedToTheSoundDevice()
        {
            // MP3 through NLayer, WAV through the mod's own reader, at the plugin's start.
            Assert.Contains("sound: decoded owner=Gojo file=red.mp3 dur=0.05s ch=1 rate=48000Hz samples=2304 gain=20 %", Everything);
            // A single sample at 8000 Hz is 0.000125 s, which is printed as 0.00.
            Assert.Contains("sound: decoded owner=Gojo file=red-chant1.wav dur=0.00s ch=1 rate=8000Hz samples=1 gain=55 %", Everything);

            // Gojo's spawn line (an MP3 voice line) is spoken once he stands in the stage.
            SoundDevice.Tally start = SoundDevice.Now;
            NewRun();
            Play("wait 1");
            SoundDevice.Tally spawned = SoundDevice.Now;
            Assert.Equal(start.Written + 1, spawned.Written);
            // One write of 2304 frames, the same as the decoded MP3 above.
            Assert.Equal(2304, spawned.Frames - start.Frames);
            Assert.Equal(48000, spawned.Rate);

            // Domain Expansion: its cast sound, then the game's music pauses and the theme goes to the device whole.
            int posted = AkSoundEngine.postedEvents.Count;
            Play("wait 7", "key T tap", "wait 4");
            Assert.Contains("theme: start name=sndGojo_gojo-domain-theme from=0.0s decoded=0.0s", Printed);
            SoundDevice.Tally domain = SoundDevice.Now;
            // Two writes, the cast sound and the theme, at 2304 frames each.
            Assert.Equal(spawned.Written + 2, domain.Written);
            Assert.Equal(2 * 2304, domain.Frames - spawned.Frames);
            // Only events posted since the cast are searched.
            Assert.Contains("Pause_Music", AkSoundEngine.postedEvents.Skip(posted));

            // Holding T closes the domain and the game's music comes back.
            Play("key T down", "wait 1", "key T up", "wait 0.5");
            Assert.Contains("domain: closed early", Printed);
            Assert.Contains("Unpause_Music", AkSoundEngine.postedEvents.Skip(posted));

            // Red held past a tap chants: two lines said before it is let go, then the throw's whoosh (all WAV, one frame each).
            Play("key Z down", "wait 1.3", "key Z up", "wait 1");
            SoundDevice.Tally chant = SoundDevice.Now;
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(Printed, "chant: line price=[0-9.]+ bar=[0-9]+ share=[0-9]+ % result=paid").Count);
            // Three writes: the two chant lines and the whoosh, each one frame long.
            Assert.Equal(domain.Written + 3, chant.Written);
            Assert.Equal(3, chant.Frames - domain.Frames);
            // The rate is that of the last write, an 8000 Hz WAV.
            Assert.Equal(8000, chant.Rate);
        }
    }
}
