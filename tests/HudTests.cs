using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JujutsuKaisenCore.Tests
{
    public sealed class HudTests : GameTest
    {
        public HudTests(GameFixture fixture) : base(fixture) { }

        /// <summary>
        /// This captures the text between "SlotN" and the next slot or the stance button, and the
        /// lazy match stops at the nearest one. With no match it returns an empty string, so the
        /// Contains checks fail instead of throwing.
        /// </summary>
        private static string Slot(string screen, int index) =>
            Regex.Match(screen, "JujutsuSkillStrip\\n[\\s\\S]*?Slot" + index + "\\n([\\s\\S]*?)(?=\\n\\s*Slot\\d|\\n\\s*JujutsuStanceButton)").Groups[1].Value;

        // Skill strip: the HUD strip shows RED / BLUE / DOMAIN with their keys; spent Red stocks show the count and the cooldown,
        // and a standing domain shows its clock.
        [Fact]
        public void SkillStripShowsBindsStocksCooldownsAndTheDomainClock()
        {
            NewRun();
            string screen = Game.Screen();
            Assert.Contains("Bind \"Z\"", Slot(screen, 0));
            Assert.Contains("Name \"RED\"", Slot(screen, 0));
            Assert.Contains("Bind \"X\"", Slot(screen, 1));
            Assert.Contains("Name \"BLUE\"", Slot(screen, 1));
            Assert.Contains("Bind \"T\"", Slot(screen, 2));
            Assert.Contains("Name \"DOMAIN\"", Slot(screen, 2));
            // Both Red stocks are ready before any cast.
            Assert.Contains("Stock \"2/2\"", Slot(screen, 0));

            Play("key T down", "wait 0.1", "key T up", "wait 4");
            string clock = Slot(Game.Screen(), 2);
            Assert.Matches("DomainClock \\[Image #", clock);
            // About four seconds after the cast, the clock must read somewhere between 10 and 13.
            Assert.Matches("DomainClockText \"1[0-3]\"", clock);

            NewRun();
            // Launch, detonate (a second press), launch again.
            Play("aim 1 0 0", "key Z down", "wait 0.3", "key Z up", "wait 0.5", "key Z down", "wait 0.1", "key Z up", "wait 0.3",
                "key Z down", "wait 0.3", "key Z up", "wait 0.3");
            string red = Slot(Game.Screen(), 0);
            Assert.Contains("Stock \"0/2\"", red);
            // With no stock left, the overlay shows the remaining cooldown as a number.
            Assert.Matches("Overlay \"[0-9.]+\"", red);
        }

        // Gamepad: the mod's pad binds are read beside its keys and the strip names them while the pad is in use. A diagonal press
        // (D-Pad Up with Left) is refused until let go; D-Pad Up alone casts the domain; a key press brings the keys back; a bind on
        // the left stick press (the game's sprint) shows as -- and leaves the stance as it was.
        [Fact]
        public void PadBindsCastShowOnTheStripAndAButtonTheGameUsesIsUnbound()
        {
            NewRun();
            // The diagonal is held and then let go without a cast. The strip switches to pad names
            // (DpL), Red keeps 2/2 and no domain is announced.
            Play("pad DPadUp down", "pad DPadLeft down", "wait 0.3", "pad DPadUp up", "pad DPadLeft up", "wait 0.1");
            string screen = Game.Screen();
            Assert.Contains("Bind \"DpL\"", Slot(screen, 0));
            Assert.Contains("Stock \"2/2\"", Slot(screen, 0));
            Assert.DoesNotContain("domain panel: announce", Printed);
            Play("pad DPadUp tap", "wait 0.5");
            Assert.Contains("domain panel: announce caster=GojoSatoruBody(Clone)", Printed);
            // Any key press brings the keyboard names back to the strip.
            Play("key W tap");
            Assert.Contains("Bind \"T\"", Slot(Game.Screen(), 2));

            // The key tap in finally puts the strip back on keyboard names for the tests that
            // follow.
            try
            {
                WithConfigLine("Stance pad v2 = B", "Stance pad v2 = LeftStickPress", () =>
                {
                    // On the game's sprint press the bind shows as "--", and the stance stays
                    // OUTWARD.
                    Play("pad LeftStickPress tap", "wait 0.2");
                    string stance = Regex.Match(Game.Screen(), "JujutsuStanceButton[\\s\\S]*?Label \"\\w+\"").Value;
                    Assert.Contains("Bind \"--\"", stance);
                    Assert.Contains("Label \"OUTWARD\"", stance);
                });
            }
            finally { Play("key W tap"); }
        }

        // Skill strip: character select lists Gojo's nine skills in a scrolling skills tab; the loadout rows shrink their buttons to fit a
        // narrow panel and give the sizes back when it widens.
        [Fact]
        public void CharacterSelectScrollsTheSkillsAndLoadoutRowsFit()
        {
            Play("select Gojo");
            GameObject root = GameObject.Find("CharacterSelectUI");
            // The select UI is destroyed in finally so that later tests cannot find it.
            try
            {
                string screen = Game.Screen();
                string tab = Regex.Match(screen, "JujutsuStripViewport[\\s\\S]*?JujutsuStripScrollbar").Value;
                // Nine skill strips have to sit inside the scrolling viewport.
                Assert.Equal(9, Regex.Matches(tab, "SkillStrip\\n").Count);
                foreach (string name in new[] { "Cursed Technique Reversal: Red", "Cursed Technique Lapse: Blue", "Domain Expansion: Unlimited Void" })
                    Assert.Contains("SkillName \"" + name + "\"", tab);
                Assert.Contains("mode=scrolling", Printed);

                var panel = (RectTransform)root.GetComponentInChildren<LoadoutPanelController>().transform;
                LayoutElement button = panel.GetComponentsInChildren<LayoutElement>().First(e => e.GetComponent<HGButton>());
                Assert.Equal(64f, button.preferredWidth);
                // A row container grown as wide as its buttons doesn't widen the room.
                ((RectTransform)button.transform.parent).sizeDelta = new Vector2(300f, 64f);
                panel.sizeDelta = new Vector2(40f, panel.sizeDelta.y);
                Play("wait 0.1");
                // A 40-wide panel shrinks the button to a 40 by 40 square.
                Assert.Equal(40f, button.preferredWidth);
                Assert.Equal(40f, button.preferredHeight);
                Assert.Contains("shrunk=yes", Printed);
                panel.sizeDelta = new Vector2(10f, panel.sizeDelta.y);
                Play("wait 0.1");
                // At a width of 10 the button stops at 24 and shrinks no further.
                Assert.Equal(24f, button.preferredWidth);
                panel.sizeDelta = new Vector2(600f, panel.sizeDelta.y);
                Play("wait 0.1");
                // Widening to 600 gives back the full 64, and never more.
                Assert.Equal(64f, button.preferredWidth);
            }
            finally { UnityEngine.Object.DestroyImmediate(root); }
        }
    }
}
