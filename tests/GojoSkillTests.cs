/*
 * Drives Gojo's skills through typed input commands on a fresh run and judges them by enemy
 * health, printed log lines, entity state names, cursed energy and skill cooldowns. Each test
 * calls Start for a run with a fixed random seed, spawns stationary beetle dummies with Dummy,
 * then plays presses and waits. Blows listens to the server damage event only inside its using
 * block, so single hit amounts can be compared in order. Meter and Drain reach the mod's energy
 * component by type name and reflection, so a test can lower energy first and measure a later rise
 * against a known value.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    // Gojo's skills played from the keyboard: Jab (M1), Kick (M2), Hollow Purple (R), Dash (Shift), Red (Z), Blue (X).
    public sealed class GojoSkillTests : GameTest
    {
        public GojoSkillTests(GameFixture fixture) : base(fixture) { }

        // A beetle that stands still (its AI switched off) with a deep health pool, so every blow shows.
        internal static CharacterBody Dummy(float x, float z, float health = 5000f)
        {
            // Spawn defaults to the Monster team, so each dummy counts as Gojo's enemy.
            CharacterBody body = Spawn("BeetleBody", x, 0f, z);
            // The AI sits on the master, not the body; switching it off keeps the dummy where it
            // spawned, which the distance checks in these tests rely on, and a body without master
            // or AI is left as is.
            BaseAI ai = body.master ? body.master.GetComponent<BaseAI>() : null;
            if (ai) ai.enabled = false;
            body.baseMaxHealth = health;
            // With level growth zeroed, the health pool follows the health argument instead of the
            // body's level.
            body.levelMaxHealth = 0f;
            body.RecalculateStats();
            // Health is set to the new maximum so that Lost starts from zero.
            body.healthComponent.health = body.maxHealth;
            return body;
        }

        /// <summary>
        /// Damage taken as maximum minus current health, e.g. 5000 max and 4700 left gives 300.
        /// </summary>
        internal static float Lost(CharacterBody body) => body.maxHealth - body.healthComponent.health;

        // The mod's cursed energy meter on a body.
        internal static Component Meter(CharacterBody body) =>
            body.GetComponents<Component>().First(c => c.GetType().Name == "CursedEnergyController");

        /// <summary>
        /// Invokes the component's non-public instance Drain with a float; a missing component
        /// makes First throw, and a missing method leaves GetMethod null so Invoke fails.
        /// </summary>
        internal static void Drain(CharacterBody body, float amount)
        {
            Component meter = Meter(body);
            meter.GetType().GetMethod("Drain", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(meter, new object[] { amount });
        }

        /// <summary>
        /// The seed is set after the run starts, so everything drawing on UnityEngine.Random from
        /// here on repeats between runs while the spawn itself is not covered; the short wait lets
        /// the new run settle before input.
        /// </summary>
        internal static CharacterBody Start()
        {
            CharacterBody gojo = NewRun();
            UnityEngine.Random.InitState(11);
            Play("wait 0.3");
            return gojo;
        }

        // The blows the game reports dealt while it is open, by victim.
        internal sealed class Blows : System.IDisposable
        {
            private readonly System.Collections.Generic.List<DamageReport> reports = new System.Collections.Generic.List<DamageReport>();
            /// <summary>
            /// Unsubscribing reports.Add in Dispose works because two delegates for the same method
            /// and target compare equal, though each use builds a new delegate.
            /// </summary>
            public Blows() => GlobalEventManager.onServerDamageDealt += reports.Add;
            /// <summary>
            /// Amounts come back in the order the game reported them, so indexes stand for combo
            /// steps.
            /// </summary>
            public float[] To(CharacterBody victim) => reports.Where(r => r.victimBody == victim).Select(r => r.damageDealt).ToArray();
            public void Dispose() => GlobalEventManager.onServerDamageDealt -= reports.Add;
        }

        /// <summary>
        /// Only the state's class name is returned; an unknown machine name leaves FindByCustomName
        /// null and the property access throws.
        /// </summary>
        internal static string State(CharacterBody body, string machine) =>
            EntityStateMachine.FindByCustomName(body.gameObject, machine).state.GetType().Name;

        [Fact]
        public void JabComboLandsThreeStepsAndRestoresEnergyOnHit()
        {
            CharacterBody gojo = Start();
            CharacterBody target = Dummy(7f, 0f);
            // Draining 60 first puts energy at a known lower point so the restoration on hit can
            // be measured.
            Drain(gojo, 60f);
            float before = Energy(gojo);
            float[] hits;
            using (Blows blows = new Blows())
            {
                // Holding M1 for 2.1 s is long enough for all three steps.
                Play("aim 1 0 0", "mouse 0 down", "wait 2.1", "mouse 0 up", "wait 0.3");
                hits = blows.To(target);
            }
            Assert.True(hits.Length == 3, string.Join(" ", hits));
            Assert.True(hits[2] > hits[0], "the finisher outweighs the pull: " + string.Join(" ", hits));
            Assert.True(Lost(target) > 0f);
            // Each of the three hits restores energy, at least 9 + 9 + 14 = 32 in total.
            Assert.True(Energy(gojo) - before >= 9f + 9f + 14f, "energy " + before + " -> " + Energy(gojo));
        }

        [Fact]
        public void JabComboStartsOverWithThePullAfterAPause()
        {
            Start();
            CharacterBody target = Dummy(7f, 0f);
            float[] hits;
            using (Blows blows = new Blows())
            {
                // Two steps (pull, middle), a pause longer than the combo window, then one more swing.
                Play("aim 1 0 0", "mouse 0 down", "wait 0.8", "mouse 0 up", "wait 3.5", "mouse 0 down", "wait 0.3", "mouse 0 up", "wait 0.5");
                hits = blows.To(target);
            }
            // The pause of 3.5 s outlasts the combo window, so the third swing is counted from the
            // first step again.
            Assert.True(hits.Length == 3, string.Join(" ", hits));
            Assert.True(hits[1] > hits[0], "the middle step outweighs the pull: " + string.Join(" ", hits));
            // With the seed fixed, two pulls deal the same damage, so 0.01 is room only for float
            // rounding.
            Assert.True(System.Math.Abs(hits[2] - hits[0]) < 0.01f, "after the pause the pull again: " + string.Join(" ", hits));
        }

        [Fact]
        public void KickBlastsEnemiesOnEverySideAndRestoresEnergy()
        {
            CharacterBody gojo = Start();
            // Both near dummies stand about 3.6 units away (3 and 2 on each axis), on opposite
            // sides of Gojo, while the far one is 15 units out and must stay untouched.
            CharacterBody ahead = Dummy(3f, 2f);
            CharacterBody behind = Dummy(-3f, -2f);
            CharacterBody far = Dummy(15f, 0f);
            Drain(gojo, 40f);
            float before = Energy(gojo);
            Play("aim 1 0 0", "mouse 1 down", "wait 0.1", "mouse 1 up", "wait 1");
            Assert.True(Lost(ahead) > 0f && Lost(behind) > 0f);
            Assert.Equal(0f, Lost(far));
            Assert.True(Energy(gojo) - before >= 12f, "energy " + before + " -> " + Energy(gojo));
            Assert.True(gojo.skillLocator.secondary.cooldownRemaining > 0f);
        }

        // A one-frame tap always reaches the body: twelve taps of M2, spaced past the cooldown, kick twelve times.
        [Fact]
        public void EveryTapOfTheKickKicks()
        {
            CharacterBody gojo = Start();
            int kicks = 0;
            for (int i = 0; i < 12; i++)
            {
                // The state is sampled 0.3 s after each tap; each loop spans 3.05 s in all, which
                // is meant to exceed the kick's cooldown.
                Play("mouse 1 tap", "wait 0.3");
                if (State(gojo, "Weapon") == "GojoKickState") kicks++;
                Play("wait 2.75");
            }
            Assert.Equal(12, kicks);
        }

        [Fact]
        public void HollowPurpleChargesFliesThroughEnemiesAndBurstsAtTheEnd()
        {
            CharacterBody gojo = Start();
            CharacterBody near = Dummy(20f, 0f);
            CharacterBody further = Dummy(60f, 2f);
            // This dummy sits 14 units off the line, just short of the cliff, so only the final
            // burst can reach it.
            CharacterBody aside = Dummy(98f, 14f);
            CharacterBody behind = Dummy(-20f, 0f);
            // A cliff across the shot's line ends its flight at a known place.
            GameObject cliff = new GameObject("Cliff") { layer = LayerIndex.world.intVal };
            // The box is 2 thick along the shot's path, 60 tall and 100 wide, centred at x = 100,
            // so the flight along +x ends near x = 99.
            cliff.AddComponent<BoxCollider>().size = new Vector3(2f, 60f, 100f);
            cliff.transform.position = new Vector3(100f, 0f, 0f);
            try
            {
                // After 1 s of holding the skill is still charging; the further 1.7 s brings the
                // hold to 2.7 s, enough for a full charge.
                Play("aim 1 0 0", "key R down", "wait 1");
                Assert.Equal("HollowPurpleState", State(gojo, "Weapon"));
                Play("wait 1.7", "key R up", "wait 0.5");
                Assert.Contains("purple: launched charge=1.00", Printed);
                Assert.True(Lost(near) > 0f, "the sphere hits what it passes");
                // Half a second after release the sphere has not yet ended its flight, so the
                // burst cannot have happened.
                Assert.Equal(0f, Lost(aside));
                Play("wait 1.5");
                Assert.True(Lost(further) > 0f, "the sphere hits what it passes");
                Assert.True(Lost(aside) > 0f, "the final burst reaches what the flight passed by");
                Assert.Equal(0f, Lost(behind));
                GenericSkill special = gojo.skillLocator.special;
                // About 4.7 s of waits have passed since R went down, so a cooldown counted from
                // the cast leaves more than the interval minus 5.
                Assert.True(special.cooldownRemaining > special.finalRechargeInterval - 5f, "a full charge owes the whole cooldown, counted from the cast: " + special.cooldownRemaining);
            }
            finally
            {
                Object.Destroy(cliff);
            }
        }

        [Fact]
        public void HollowPurpleLetGoEarlyLaunchesAtTheMinimumAndOwesAThirdOfTheCooldown()
        {
            CharacterBody gojo = Start();
            // The state still being HollowPurpleState a second after release shows the shot keeps
            // charging to its minimum before launching.
            Play("aim 1 0 0", "key R down", "wait 0.4", "key R up", "wait 1");
            Assert.Equal("HollowPurpleState", State(gojo, "Weapon"));
            Play("wait 0.4");
            Assert.Contains("purple: launched charge=0.6", Printed);
            GenericSkill special = gojo.skillLocator.special;
            // Owing between a quarter and 0.34 of the interval brackets a third, with about 1.8 s
            // already passed since the cast.
            Assert.True(special.cooldownRemaining < special.finalRechargeInterval * 0.34f, "owed " + special.cooldownRemaining + " of " + special.finalRechargeInterval);
            Assert.True(special.cooldownRemaining > special.finalRechargeInterval * 0.25f, "owed " + special.cooldownRemaining + " of " + special.finalRechargeInterval);
            // A jab once the throw is over cuts the flight short, and the orb bursts where it is.
            Play("wait 1");
            object flight = EntityStateMachine.FindByCustomName(gojo.gameObject, "Weapon").state;
            // Reads the private OrbPosition field from the live state object by reflection; a
            // renamed field makes GetField return null and the call throw.
            Vector3 orb = (Vector3)flight.GetType().GetField("OrbPosition", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(flight);
            // Dummy takes only x and z, so the orb's height is dropped; the dummy stands about 5.4
            // units from the orb's place (2 and 5 on each axis).
            CharacterBody beside = Dummy(orb.x + 2f, orb.z + 5f);
            Play("mouse 0 tap", "wait 0.2");
            Assert.Equal("GojoJabState", State(gojo, "Weapon"));
            Assert.True(Lost(beside) > 0f, "the burst reaches beside the orb's last place");
        }

        [Fact]
        public void DashCrossesBehindTheAimedEnemyAndItsBlastExecutesTheWeak()
        {
            CharacterBody gojo = Start();
            CharacterBody target = Dummy(15f, 0f);
            CharacterBody weak = Dummy(17f, 3f);
            // The short wait lets the spawned dummies settle before the weak one's health is cut
            // to a fifth.
            Play("wait 0.1");
            weak.healthComponent.health = weak.maxHealth * 0.2f;
            Play("aim 1 0 0", "key LeftShift down", "wait 0.1", "key LeftShift up", "wait 1");
            Assert.Contains("result=behind_target target=BeetleBody(Clone)", Printed);
            // The target stands at x = 15, so a position past 16 is on its far side.
            Assert.True(gojo.transform.position.x > 16f, "behind the target: " + gojo.transform.position);
            Assert.True(Lost(target) > 0f && target.healthComponent.alive);
            Assert.False(weak.healthComponent.alive, "a body at a fifth of its health is finished off: " + weak.healthComponent.health);
            Assert.True(gojo.skillLocator.utility.cooldownRemaining > 0f);
        }

        [Fact]
        public void DashWithNoEnemyInTheAimConeStepsFreelyAlongTheAim()
        {
            CharacterBody gojo = Start();
            // The dummy sits on the +x axis while the aim is +z, so it lies outside the aim cone
            // and the dash takes the free path.
            CharacterBody aside = Dummy(10f, 0f);
            Play("aim 0 0 1", "key LeftShift down", "wait 0.1", "key LeftShift up", "wait 0.6");
            Assert.Contains("dash: free finished", Printed);
            Assert.True(gojo.transform.position.z > 15f, "stepped along the aim: " + gojo.transform.position);
            Assert.Equal(0f, Lost(aside));
        }

        [Fact]
        public void RedHeldOrbBurnsWhatIsNearThenTheThrowBurstsOnTheEnemyInTheWay()
        {
            CharacterBody gojo = Start();
            // This dummy stands about 4.3 units from Gojo (2 and 3.8 on each axis), near the held
            // orb and off the aim line, which the dummy at 12 is on.
            CharacterBody nearOrb = Dummy(2f, 3.8f);
            CharacterBody inTheWay = Dummy(12f, 0f);
            Play("aim 1 0 0", "key Z down", "wait 1");
            Assert.Equal("ReversalRedState", State(gojo, "Weapon"));
            Assert.True(Lost(nearOrb) > 0f, "the held orb burns what is near it");
            Assert.Equal(0f, Lost(inTheWay));
            Play("key Z up", "wait 1");
            Assert.True(Lost(inTheWay) > 0f, "the thrown orb bursts on the enemy in the way");
            Assert.Contains("orb: resolving skill=Reversal Red", Printed);
        }

        [Fact]
        public void RedWithTheStanceEngagedLoosesSeekingSpheresAllAround()
        {
            Start();
            // All three dummies stand behind or beside Gojo, about 11.7 to 12 units out, where a
            // straight throw along +x cannot reach.
            CharacterBody[] around = { Dummy(-10f, 6f), Dummy(-10f, -6f), Dummy(0f, -12f) };
            try
            {
                Play("aim 1 0 0", "key B down", "wait 0.1", "key B up", "wait 0.1", "key Z down", "wait 0.5", "key Z up", "wait 3");
                Assert.All(around, dummy => Assert.True(Lost(dummy) > 0f, "a sphere sought " + dummy.transform.position));
            }
            finally
            {
                // B toggles the stance, so a second press puts it back for the tests that follow
                // on the same game.
                Play("key B down", "wait 0.1", "key B up", "wait 0.1");
            }
        }

        [Fact]
        public void BlueOrbPullsEnemiesInThenItsFieldCollapsesOnAPress()
        {
            CharacterBody gojo = Start();
            CharacterBody pulled = Dummy(7f, 4f);
            Vector3 orb = new Vector3(2f, 0.91f, 0f);
            // The pull is judged against this fixed point, and the dummy must end at least one
            // unit nearer than it began.
            float start = Vector3.Distance(pulled.transform.position, orb);
            Play("aim 1 0 0", "key X down", "wait 0.6", "key X up", "wait 1.5");
            Assert.True(Lost(pulled) > 0f);
            Assert.True(Vector3.Distance(pulled.transform.position, orb) < start - 1f, "pulled toward the orb: " + pulled.transform.position);
            float energy = Energy(gojo);
            Play("wait 0.5");
            Assert.True(Energy(gojo) < energy, "the standing field drains energy");
            using (Blows blows = new Blows())
            {
                Play("key X down", "wait 0.1", "key X up", "wait 0.3");
                // The collapse must land a hit of at least 20 times Gojo's damage stat, with 0.99
                // leaving a one-percent margin for rounding.
                Assert.Contains(blows.To(pulled), hit => hit >= 20f * gojo.damage * 0.99f);
            }
        }

        [Fact]
        public void RedThrownIntoTheBlueFieldBecomesHollowPurple()
        {
            CharacterBody gojo = Start();
            CharacterBody far = Dummy(22f, 6f);
            // Red is thrown 0.3 s after Blue's release and held 0.5 s, while the field is still
            // standing.
            Play("aim 1 0 0", "key X down", "wait 0.6", "key X up", "wait 0.3", "key Z down", "wait 0.5", "key Z up", "wait 0.5");
            Assert.Contains("hollow purple: from blue field", Printed);
            // The dummy stands about 22.8 units out, and the check uses the same 20-times-damage
            // floor as the collapse test.
            Assert.True(Lost(far) >= 20f * gojo.damage * 0.99f, "the purple burst reaches four times the field: " + Lost(far));
        }
    }
}
