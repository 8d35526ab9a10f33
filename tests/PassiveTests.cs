using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Projectile;
using StandIn;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    /// <summary>Reads the mod's own components off a body (they are internal to the mod).</summary>
    internal static class Mod
    {
        /// <summary>
        /// Static members are included so a Type can be passed to Read in place of an instance.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static Component Part(GameObject owner, string typeName) =>
            owner.GetComponents<Component>().FirstOrDefault(c => c && c.GetType().Name == typeName);

        public static T Read<T>(object target, string member)
        {
            // Given a Type, the member is read as a static with no instance.
            Type type = target as Type ?? target.GetType();
            object self = target is Type ? null : target;
            PropertyInfo p = type.GetProperty(member, Any);
            // A property of that name wins over a field. The value is converted, so a numeric
            // field can be read as float.
            object value = p != null ? p.GetValue(self) : type.GetField(member, Any).GetValue(self);
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Searched across the assemblies this test assembly references. First throws if no type
        /// has the name.
        /// </summary>
        public static Type Type(string name) => typeof(Mod).Assembly.GetReferencedAssemblies()
            .Select(Assembly.Load).SelectMany(a => a.GetTypes()).First(t => t.Name == name);

        /// <summary>The number the cursed energy bar on the HUD shows.</summary>
        public static int BarValue() => int.Parse(Regex.Match(Game.Screen(), "Caption \"CURSED ENERGY\"[\\s\\S]*?Value \"(\\d+)\"").Groups[1].Value);

        /// <summary>Every line printed, diagnostic detail included (the mod folds repeats otherwise).</summary>
        public static void Verbose(bool on) => StandIn.Host.Plugin.Config.Bind("13 - Diagnostics", "Diagnostic logging", false, "").Value = on;
    }

    public sealed class PassiveTests : GameTest
    {
        public PassiveTests(GameFixture fixture) : base(fixture) { }

        // Infinity: enemies inside the 16 m shell move slower the closer they stand; a Blind Pest's spit is stopped at 4.5 m and then destroyed.
        [Fact]
        public void InfinitySlowsNearEnemiesAndStopsTheirShots()
        {
            CharacterBody gojo = NewRun();
            CharacterBody near = Spawn("BeetleBody", 5f, 0f, 0f);
            CharacterBody far = Spawn("BeetleBody", -40f, 0f, 0f);
            Play("wait 0.3");
            // The far beetle is 40 m off, outside the 16 m shell, so it keeps its full 6 speed.
            Assert.Equal(6f, far.moveSpeed, 2);
            float distance = Vector3.Distance(near.corePosition, gojo.corePosition);
            Assert.InRange(distance, 1f, 15f);
            // Expected speed is 6 / (1 + 1.5 × (1 − d/16)), e.g. 6 / 1.75 ≈ 3.43 at 8 m, within
            // 0.3.
            Assert.InRange(near.moveSpeed, 6f / (1f + 1.5f * (1f - distance / 16f)) - 0.3f, 6f / (1f + 1.5f * (1f - distance / 16f)) + 0.3f);

            // Both beetles die here, so only the spit could lower Gojo's health from now on.
            Hit(near, gojo, 10000f);
            Hit(far, gojo, 10000f);
            float health = gojo.healthComponent.health;
            Play("console jjk_flier pest");
            // Polls for up to 100 × 0.05 s = 5 s until the spit is reported stopped.
            for (int i = 0; i < 100 && !Printed.Contains("infinity: stopped name=VerminSpitProjectile(Clone)"); i++) Play("wait 0.05");
            ProjectileController shot = InstanceTracker.GetInstancesList<ProjectileController>().First(p => p && Mod.Part(p.gameObject, "InfinityHeldProjectile"));
            Play("wait 0.8");
            Assert.True(shot, "the held spit lives on for a while");
            // Held near 4.5 m, with room for how far it drifted before stopping.
            Assert.InRange(Vector3.Distance(shot.transform.position, gojo.corePosition), 3f, 5.4f);
            Play("wait 1");
            // The destroyed projectile reads as false. 0.8 s + 1 s here is past the 1.6 s hold.
            Assert.False(shot, "the held spit is destroyed after 1.6 s");
            Assert.True(gojo.healthComponent.health >= health, "the spit never reached Gojo");
        }

        // Six Eyes: the Six Eyes mend 3 % of full health a second, missing health first and the rest as barrier, and read the stage
        // (chests within 80 m revealed) three seconds in.
        [Fact]
        public void SixEyesMendThenShieldAndRevealChests()
        {
            // The event is static, so the handler comes off in finally and does not outlive this
            // test.
            var revealed = new System.Collections.Generic.List<GameObject>();
            Action<GameObject, float> seen = (found, seconds) => revealed.Add(found);
            ChestRevealer.onRevealed += seen;
            try
            {
                CharacterBody gojo = NewRun();
                var chest = new GameObject("TestChestNear");
                // 30 m is inside the 80 m reveal radius. The far chest at 150 m is outside it.
                chest.transform.position = new Vector3(30f, 0f, 0f);
                chest.AddComponent<PurchaseInteraction>();
                var farChest = new GameObject("TestChestFar");
                farChest.transform.position = new Vector3(150f, 0f, 0f);
                farChest.AddComponent<PurchaseInteraction>();
                HealthComponent health = gojo.healthComponent;
                // One second of mending, e.g. 3.3 for 110 full combined health.
                float tick = 0.03f * health.fullCombinedHealth;

                Hit(gojo, null, 60f);
                Assert.Equal(0f, health.barrier);
                float hurt = health.health;
                Play("wait 1");
                // A 60 point wound is bigger than one tick, so all of the tick goes to health and
                // no barrier yet.
                Assert.Equal(hurt + tick + gojo.regen, health.health, 2);

                // A wound smaller than one tick: the tick closes it and the rest becomes barrier.
                Play("wait 20");
                // Scaled by (1 + armor/100) so that after armor it strips the barrier and about 2
                // more from health.
                Hit(gojo, null, (health.barrier + 2f) * (1f + gojo.armor / 100f));
                float missing = health.fullHealth - health.health;
                Assert.InRange(missing, 0.5f, tick - 0.5f);
                // At most 1.2 s of steps, enough for one tick to land.
                for (int i = 0; i < 60 && health.health < health.fullHealth; i++) Engine.Step(0.02f);
                Assert.Equal(health.fullHealth, health.health);
                // The tick's remainder, tick − missing, becomes barrier, less up to 0.2 of decay.
                Assert.InRange(health.barrier, tick - missing - 0.2f, tick);

                // The reveal at three seconds is long past by now.
                Assert.Contains(chest, revealed);
                Assert.DoesNotContain(farChest, revealed);
                UnityEngine.Object.Destroy(chest);
                UnityEngine.Object.Destroy(farChest);
            }
            finally { ChestRevealer.onRevealed -= seen; }
        }

        // Flight: a jump pressed in the air starts flight (gravity off, altitude held, energy drained); two quick presses end it.
        [Fact]
        public void JumpInTheAirFliesOnEnergyAndDoubleTapDrops()
        {
            CharacterBody gojo = NewRun();
            Component flight = Mod.Part(gojo.gameObject, "GojoFlightController");
            // A jump from the ground only jumps. Flight needs a press while already airborne.
            Play("key Space down", "wait 0.06", "key Space up", "wait 0.2");
            Assert.False(gojo.characterMotor.isGrounded);
            Assert.False(Mod.Read<bool>(flight, "IsFlightActive"));

            Play("key Space down", "wait 0.06", "key Space up", "wait 0.1");
            Assert.True(Mod.Read<bool>(flight, "IsFlightActive"));
            Assert.False(gojo.characterMotor.useGravity);
            float height = gojo.transform.position.y, energy = Energy(gojo);
            Play("wait 2");
            Assert.Equal(height, gojo.transform.position.y, 1);
            // 4 a second drained against 2.25 a second of regeneration.
            Assert.InRange(energy - Energy(gojo), 2.5f, 5f);

            // Two presses about 0.16 s apart count as a double tap.
            Play("key Space down", "wait 0.06", "key Space up", "wait 0.1", "key Space down", "wait 0.06", "key Space up", "wait 0.05");
            Assert.False(Mod.Read<bool>(flight, "IsFlightActive"));
            Assert.True(gojo.characterMotor.useGravity);
            Play("wait 2");
            Assert.True(gojo.characterMotor.isGrounded);
        }

        private static string StanceLabel() => Regex.Match(Game.Screen(), "JujutsuStanceButton[\\s\\S]*?Label \"(\\w+)\"").Groups[1].Value;

        // Stance: B flips the stance, the HUD button shows it, and the next body starts in the stance last chosen.
        [Fact]
        public void StanceKeyTogglesAndIsRemembered()
        {
            CharacterBody gojo = NewRun();
            // A fresh body starts outward by default.
            Assert.False(Mod.Read<bool>(Mod.Part(gojo.gameObject, "JujutsuStance"), "Engaged"));
            Assert.Equal("OUTWARD", StanceLabel());
            try
            {
                Play("key B down", "wait 0.05", "key B up", "wait 0.05");
                Assert.True(Mod.Read<bool>(Mod.Part(gojo.gameObject, "JujutsuStance"), "Engaged"));
                Assert.Equal("INWARD", StanceLabel());
                Assert.Contains("sprite=texGojoStanceInward", Regex.Match(Game.Screen(), "JujutsuStanceButton[\\s\\S]*?Label").Value);

                // The new body keeps the inward stance chosen on the last one.
                gojo = NewRun();
                Assert.True(Mod.Read<bool>(Mod.Part(gojo.gameObject, "JujutsuStance"), "Engaged"));
                Assert.Equal("INWARD", StanceLabel());
            }
            finally
            {
                // Flips back to outward, because the choice outlives the body and would leak into
                // other tests.
                Play("key B down", "wait 0.05", "key B up", "wait 0.05");
            }
            Assert.False(Mod.Read<bool>(Mod.Part(Game.PlayerBody.gameObject, "JujutsuStance"), "Engaged"));
        }

        private static string ChantLine() => Regex.Match(Game.Screen(), "GojoChantCaption[\\s\\S]*?Line \"([^\"]*)\"").Groups[1].Value;

        private static object WeaponState(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state;

        // Chant: Red held speaks its three lines as captions, each paid from the bar, and a sealed chant carries its full tier
        // (the bonus) into the throw; let go after the vow binds but before it seals, the vow breaks and the chant is locked.
        [Fact]
        public void HeldRedChantsForABonusAndABrokenVowLocksTheChant()
        {
            CharacterBody gojo = NewRun();
            // Verbose logging keeps repeated lines so the chant log lines can be matched.
            Mod.Verbose(true);
            try
            {
                Play("aim 1 0 0", "key Z down", "wait 1");
                Assert.Equal("Phase", ChantLine());
                float afterOne = Energy(gojo);
                Play("wait 0.5");
                Assert.Equal("Paramita", ChantLine());
                Play("wait 0.5");
                Assert.Equal("Pillar of light", ChantLine());
                // Two lines at 9.72 each, less one second of 2.25 regeneration, e.g. 19.44 − 2.25
                // = 17.19, with slack.
                Assert.InRange(afterOne - Energy(gojo), 2f * 9.72f - 2.25f - 0.3f, 2f * 9.72f + 0.1f);
                Play("wait 1.1");
                object thrown = WeaponState(gojo);
                Assert.Equal("ReversalRedFlightState", thrown.GetType().Name);
                // A sealed chant passes its full tier of 1 into the throw.
                Assert.Equal(1f, Mod.Read<float>(thrown, "ChantTier"));
                Play("key Z up", "wait 1");
                Assert.DoesNotContain("chant broken", Printed);

                gojo = NewRun();
                Mark();
                // Released at 2.2 s, after the vow binds but before the chant seals, which breaks
                // the vow and sets a lock of 10.
                Play("key Z down", "wait 2.2", "key Z up", "wait 0.5");
                Assert.Contains("Reversal Red: chant broken lock=10", Printed);
                // The first press sets off the Red in flight, the next one winds up a new Red.
                Play("key Z down", "wait 0.1", "key Z up", "wait 0.3", "key Z down", "wait 0.2");
                Assert.Matches("Reversal Red: no chant reason=vow_lock locked=[0-9.]+", Printed);
                Play("wait 1");
                // While locked, the chant caption stays hidden.
                Assert.Matches("GojoChantCaption\\n\\s*Background \\[Image #\\w+ shown=0.00\\]", Game.Screen());
                Play("key Z up", "wait 0.5");
                thrown = WeaponState(gojo);
                Assert.Equal("ReversalRedFlightState", thrown.GetType().Name);
                // A locked chant gives a throw with no bonus tier.
                Assert.Equal(0f, Mod.Read<float>(thrown, "ChantTier"));
            }
            finally { Mod.Verbose(false); Play("key Z up"); }
        }
    }
}
