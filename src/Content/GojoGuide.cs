/*
 * Builds the character's in-game guide book: pages of cards that explain each key, plus two
 * moments tied to the chant. Cards point at skill-name tokens, HUD targets and component types.
 * Some cards carry a completion check that takes a CharacterBody and reads its state machines or
 * components. Those checks share a static cache of one body's parts, which PartsOf fills, so
 * repeated checks on the same body reuse the earlier lookups. Chanted builds the chant timelines
 * from each technique's line times and vow window.
 */
using GojoSatoruMod.Components;
using GojoSatoruMod.Guide;
using GojoSatoruMod.States;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Content {
    internal static class GojoGuide {
        /// <summary>
        /// Token keys for skill names. Teaches links cards to them, and Skill wraps one into a
        /// {Skill:...} placeholder for text.
        /// </summary>
        private const string Jab = "CODEX_GOJO_JAB_NAME";
        private const string Kick = "CODEX_GOJO_KICK_NAME";
        private const string Dash = "CODEX_GOJO_DASH_NAME";
        private const string Purple = "CODEX_GOJO_PURPLE_NAME";
        private const string Red = "CODEX_GOJO_RED_NAME";
        private const string Blue = "CODEX_GOJO_BLUE_NAME";
        private const string Domain = "CODEX_GOJO_DOMAIN_NAME";
        private const string Stance = "CODEX_GOJO_STANCE_NAME";
        private const string Reversal = "CODEX_GOJO_REVERSAL_NAME";

        /// <summary>
        /// The body the cached parts below were found on. PartsOf refills them only when a body
        /// that is not the same reference arrives.
        /// </summary>
        private static CharacterBody partsBody;
        private static EntityStateMachine weapon;
        private static EntityStateMachine motion;
        private static BlueFieldController field;
        private static GojoFlightController flight;
        /// <summary>
        /// The last body seen with the stance not engaged. Inward completes only after this outward
        /// sighting, so a body that is already inward when checking starts does not count.
        /// </summary>
        private static CharacterBody seenOutward;

        internal static GuideBook Build() {
            // Lists how each key moves the energy bar: the two basic skills with fixed amounts, a
            // chant line as a range from the orb chant's line share to the purple chant's, and
            // flight per second.
            GuideEnergy bill = GuideEnergy.Of()
                .Pay(Skill(Jab), 9f)
                .Pay(Skill(Kick), 12f)
                .Spend("a chant line", Share(OrbLine) + " to " + Share(PurpleLine))
                .SpendPerSecond("flight", 4f);
            GuideDomain domain = GuideDomain.Of(13f);

            GuideBook book = new GuideBook();
            // Pages are added in reading order. The shared energy page is built from the bill
            // above and gets its own id through As.
            book.Add(GuideShared.Welcome()).Add(Keys()).Add(GuideShared.Energy(bill).As("energy@2")).Add(RedPage()).Add(BluePage()).Add(ChantPage()).Add(PurplePage()).Add(Moving()).Add(StancePage()).Add(VoidPage()).Add(GuideShared.Domain(domain)).Add(GuideShared.Rct(null));
            // A moment on the chant page that shows once ChantShowing reports the caption drawn.
            // The lock time in its text comes from GojoChant.VowLockDuration, so the text tracks
            // that constant.
            book.Add(GuideMoment.Of("gojo.chant.first", "gojo.chant", ChantShowing, GuideCard.Of("You are chanting").Say("Each line costs energy; each one finished makes the blow bigger. Let go in the last line and the chant locks " + GuideText.Seconds(GojoChant.VowLockDuration) + ".").At(GuideTarget.ChantCaption).Anchored(typeof(GojoChant), typeof(GojoChantCaption))));
            // Fires while VowLocked finds any technique still locked, and reuses the same lock
            // duration in its text.
            book.Add(GuideMoment.Of("gojo.chant.locked", "gojo.chant", VowLocked, GuideCard.Of("Chant locked").Say("A chant was cut in its last line: that technique won't chant for " + GuideText.Seconds(GojoChant.VowLockDuration) + ". It still casts, unchanted.").Anchored(typeof(GojoChantVow))));
            return book;
        }

        private static GuidePage Keys() {
            // Has no key caps. It points at the whole energy bar and teaches the Reversal token,
            // so it is tied to no slot of its own.
            GuideCard rate = GuideCard.Of("Free keys, paid keys").Say("No key is dead on you. {Primary} and {Secondary} are free and refill the bar when they land; techniques and flight spend it.").At(GuideTarget.Energy(GuideBarPart.Whole)).Anchored(typeof(CursedEnergyController), typeof(GojoSideSkillController)).Teaches(Reversal);
            GuideCard jab = GuideCard.Of("{Primary}: three swings").Keys(GuideCap.Hold(GuideKey.Primary), GuideCap.Words("pull, hit, throw").Then).Say("Hold {Primary}: swing one drags enemies in, two hits, three throws them off. In flight they follow your aim.").At(GuideTarget.Skill(SkillSlot.Primary)).Teaches(Jab);
            GuideCard kick = GuideCard.Of("{Secondary}: a spinning kick").Keys(GuideCap.Tap(GuideKey.Secondary), GuideCap.Words("spin").Then).Say("{Secondary} spins once, striking everything around you and launching it.").At(GuideTarget.Skill(SkillSlot.Secondary)).Teaches(Kick);
            return GuideShared.Page("gojo.keys", "Your keys", rate, jab, kick);
        }

        private static GuidePage RedPage() {
            GuideCard hold = GuideCard.Of("Hold {Side1}, then let go").Keys(GuideCap.Hold(GuideKey.Side1), GuideCap.Release(GuideKey.Side1).Then, GuideCap.Words("thrown").Then).Say("Hold {Side1}: a red sphere sits on your aim. Let go: it flies, steered by your aim, and bursts on an enemy or wall.").At(GuideTarget.Strip(GuideKey.Side1)).Do("Throw one", RedThrown).Teaches(Red);
            // Has no At target and teaches both Red and Blue, because the wheel acts while either
            // side key is held.
            GuideCard mid = GuideCard.Of("Wheel: out and back").Keys(GuideCap.Hold(GuideKey.Side1), GuideCap.Hold(GuideKey.Side2).Or, GuideCap.Tap(GuideKey.ScrollUp).Plus, GuideCap.Words("further").Then, GuideCap.Tap(GuideKey.ScrollDown).Or, GuideCap.Words("closer").Then).Say("While you hold {Side1} or {Side2}, wheel up walks the sphere out along your aim, wheel down brings it back.").Teaches(Red, Blue);
            GuideCard burst = GuideCard.Of("{Side1} again: burst it").Keys(GuideCap.Release(GuideKey.Side1), GuideCap.Again(GuideKey.Side1).Then, GuideCap.Words("bursts").Then).Say("After you let go, {Side1} again bursts it where it is. While it flies, that is all the key does.").At(GuideTarget.Strip(GuideKey.Side1)).Teaches(Red);
            return GuideShared.Page("gojo.red", "The red sphere", hold, mid, burst);
        }

        private static GuidePage BluePage() {
            GuideCard set = GuideCard.Of("Hold {Side2}, then let go").Keys(GuideCap.Hold(GuideKey.Side2), GuideCap.Release(GuideKey.Side2).Then, GuideCap.Words("field").Then).Say("Hold {Side2} to aim, let go: a field stands there, pulling enemies in and hurting them. It drains the bar as it stands.").At(GuideTarget.Strip(GuideKey.Side2)).Do("Set a field down", BlueStanding).Teaches(Blue);
            // The self-slam time is a literal here, not read from BlueFieldController, so this
            // text must be edited by hand if that time changes.
            GuideCard slam = GuideCard.Of("{Side2} again: slam it shut").Keys(GuideCap.Again(GuideKey.Side2), GuideCap.Words("collapse").Then).Say("Press {Side2} while it stands to slam it shut on everything inside. It slams by itself after " + GuideText.Seconds(8f) + ".").At(GuideTarget.Strip(GuideKey.Side2)).Teaches(Blue);
            // Only describes a combo. It sets no target and no completion check.
            GuideCard blast = GuideCard.Of("Red into the field: a blast").Keys(GuideCap.Release(GuideKey.Side2), GuideCap.Hold(GuideKey.Side1).Then, GuideCap.Release(GuideKey.Side1).Then, GuideCap.Words("blast").Then).Say("Steer a thrown red sphere inside a standing field's ring: both become one huge blast, far wider than the field.").Teaches(Red, Blue);
            return GuideShared.Page("gojo.blue", "The blue field", set, slam, blast);
        }

        private static GuidePage ChantPage() {
            // Passes a floor of 0, so the red timeline has no forced-wait zone and starts with the
            // safe-release zone.
            GuideCard start = GuideCard.Of("Hold on: you chant").Over(Chanted(GuideKey.Side1, GojoChant.RedLineTimes, GojoChant.RedVowStart, GojoChant.RedVowDuration, "thrown", 0f, "let go: thrown")).Say("Hold {Side1}, {Side2} or {Special} past a tap and you chant. Each line costs energy; each one finished makes the blow bigger.").At(GuideTarget.ChantCaption).Teaches(Red, Blue, Purple);
            GuideCard full = GuideCard.Of("Ride it to the end").Say("Hold through the last line and it goes by itself, every line counted: the biggest blow.").At(GuideTarget.ChantCaption).Anchored(typeof(GojoChant), typeof(GojoChantCaption));
            GuideCard vow = GuideCard.Of("Don't cut the last line").Say("Let go once the last line is under way and that technique won't chant for " + GuideText.Seconds(GojoChant.VowLockDuration) + ". It still casts, unchanted.").Anchored(typeof(GojoChantVow));
            return GuideShared.Page("gojo.chant", "Chants", start, full, vow);
        }

        private static GuidePage PurplePage() {
            GuideCard hold = GuideCard.Of("Hold {Special}, then let go").Keys(GuideCap.Hold(GuideKey.Special), GuideCap.Release(GuideKey.Special).Then, GuideCap.Words("sphere").Then).Say("Hold {Special}: a violet sphere gathers. Let go and it flies along your aim, piercing all in its path, then bursts.").At(GuideTarget.Skill(SkillSlot.Special)).Do("Throw one", PurpleFlying).Teaches(Purple);
            // The floor is HollowPurpleState.MinimumChargeDuration, so the purple timeline opens
            // with a zone before which letting go does not release the sphere.
            GuideCard chant = GuideCard.Of("When to let go").Over(Chanted(GuideKey.Special, GojoChant.PurpleLineTimes, GojoChant.PurpleVowStart, GojoChant.PurpleVowDuration, "flies", HollowPurpleState.MinimumChargeDuration, "let go: flies")).Say("It never leaves before " + GuideText.Seconds(HollowPurpleState.MinimumChargeDuration) + ". Let go before " + GuideText.Seconds(HollowPurpleState.MaximumChargeDuration) + ": smaller and faster, and part of the cooldown comes back.").At(GuideTarget.Skill(SkillSlot.Special)).Teaches(Purple);
            return GuideShared.Page("gojo.purple", "{Special}: the violet sphere", hold, chant);
        }

        private static GuidePage Moving() {
            GuideCard start = GuideCard.Of("Jump again to fly").Keys(GuideCap.Tap(GuideKey.Jump), GuideCap.Again(GuideKey.Jump).Then, GuideCap.Words("flight").Then).Say("Press {Jump} again in the air to fly. It costs energy each second; when the bar runs dry you drop.").Do("Take off", Flying).Anchored(typeof(GojoFlightController));
            GuideCard steer = GuideCard.Of("Steer with your aim").Keys(GuideCap.Hold(GuideKey.MoveForward), GuideCap.Tap(GuideKey.Aim).Plus, GuideCap.Words("dive or climb").Then, GuideCap.Twice(GuideKey.Jump).Or, GuideCap.Words("drop").Then).Say("{MoveForward} flies where you aim: down to dive, up to climb. Let go to hover; tap {Jump} twice to drop.").Anchored(typeof(GojoFlightController));
            GuideCard dash = GuideCard.Of("{Utility}: behind it").Keys(GuideCap.Tap(GuideKey.Utility), GuideCap.Words("behind it").Then).Say("At an enemy, {Utility} puts you behind it and blasts it away. At nothing, it dashes where your movement keys point.").At(GuideTarget.Skill(SkillSlot.Utility)).Do("Use it once", Dashed).Teaches(Dash);
            return GuideShared.Page("gojo.move", "Getting around", start, steer, dash);
        }

        private static GuidePage StancePage() {
            GuideCard turn = GuideCard.Of("{Stance}: inward, outward").Keys(GuideCap.Tap(GuideKey.Stance), GuideCap.Words("inward").Then, GuideCap.Again(GuideKey.Stance).Then, GuideCap.Words("outward").Then).Say("{Stance} turns your orbs inward; again turns them out. The diamond shows which.").At(GuideTarget.Stance).Do("Turn inward", Inward).Teaches(Stance);
            GuideCard hunt = GuideCard.Of("Inward: " + GuideText.Number(6f) + " seekers").Keys(GuideCap.Hold(GuideKey.Side1), GuideCap.Release(GuideKey.Side1).Then, GuideCap.Words("they hunt").Then).Say("Inward, {Side1} holds " + GuideText.Number(6f) + " spheres round you that hurt what comes near. Let go: they hunt the nearest enemies.").At(GuideTarget.Strip(GuideKey.Side1)).Teaches(Red, Stance);
            GuideCard circle = GuideCard.Of("Inward: a circling field").Say("Inward, the {Side2} field circles you instead of standing still; the wheel sets how far out.").At(GuideTarget.Strip(GuideKey.Side2)).Teaches(Blue, Stance);
            // The title is built inline as the same {Skill:...} placeholder that Skill produces.
            return GuideShared.Page("gojo.stance", "{Skill:" + Stance + "}", turn, hunt, circle);
        }

        private static GuidePage VoidPage() {
            GuideCard open = GuideCard.Of("{Domain}: the void").Keys(GuideCap.Tap(GuideKey.Domain), GuideCap.Words("void").Then).Say("{Domain} opens a void round where you stand. Enemies inside are hurt throughout, stunned again and again if they can be.").At(GuideTarget.Strip(GuideKey.Domain)).Teaches(Domain);
            // The open delay comes from DomainExpansionState.ActivateAt. The hold time is a
            // separate literal.
            GuideCard hold = GuideCard.Of("The cast holds you still").Say("It opens after " + GuideText.Seconds(DomainExpansionState.ActivateAt) + ". The cast holds you still " + GuideText.Seconds(3.4f) + ", even in mid-air.").Teaches(Domain);
            return GuideShared.Page("gojo.void", "{Domain}: the void", open, hold);
        }

        private static GuideTimeline Chanted(GuideKey key, float[] lines, float vowStart, float sealedAt, string done, float floor, string safe) {
            System.Collections.Generic.List<GuideMark> tells = new System.Collections.Generic.List<GuideMark>(6);
            // Takes at most five line marks, which, with the final mark, fits the capacity of 6.
            // Null lines leave only the final mark.
            for (int i = 0; lines != null && i < lines.Length && tells.Count < 5; i++) tells.Add(new GuideMark(lines[i], "line " + (i + 1)));
            tells.Add(new GuideMark(sealedAt, done));

            System.Collections.Generic.List<GuideZone> keeps = new System.Collections.Generic.List<GuideZone>(3);
            // The floor zone is added only for a positive floor, so a zero floor gives two zones
            // instead of three.
            if (floor > 0f) keeps.Add(new GuideZone(0f, floor, "goes at " + GuideText.Seconds(floor), false));
            // The safe zone runs from the floor, or from 0, up to vowStart. Letting go in this
            // window ends the chant without a lock.
            keeps.Add(new GuideZone(floor, vowStart, safe, false));
            keeps.Add(new GuideZone(vowStart, sealedAt, GuideText.Seconds(GojoChant.VowLockDuration) + " lock", true));
            return new GuideTimeline { Key = key, Length = sealedAt, Marks = tells.ToArray(), Zones = keeps.ToArray() };
        }

        private static string Skill(string token) { return "{Skill:" + token + "}"; }
        /// <summary>
        /// Converts a fraction of the bar into a whole-bar amount through GuideShared.Whole, then
        /// formats it as text.
        /// </summary>
        private static string Share(float fraction) { return GuideText.Share(GuideShared.Whole(fraction)); }
        /// <summary>
        /// Both line shares come from GojoChant.LineFraction, using a fixed base and that chant's
        /// line count. Changing either value changes the spend range shown on the energy page.
        /// </summary>
        private static float OrbLine { get { return GojoChant.LineFraction(0.625f, GojoChant.OrbLines); } }
        private static float PurpleLine { get { return GojoChant.LineFraction(0.8f, GojoChant.PurpleLines); } }

        /// <summary>
        /// Looks up the weapon and body state machines by their custom names, plus the field and
        /// flight components. Unity's bool test on body makes a missing or destroyed body clear
        /// every part to null.
        /// </summary>
        private static void PartsOf(CharacterBody body) {
            // A repeat call with the same body returns at once, keeping the earlier lookups.
            if (ReferenceEquals(body, partsBody)) return;
            partsBody = body;
            weapon = body ? EntityStateMachine.FindByCustomName(body.gameObject, "Weapon") : null;
            motion = body ? EntityStateMachine.FindByCustomName(body.gameObject, "Body") : null;
            field = body ? body.GetComponent<BlueFieldController>() : null;
            flight = body ? body.GetComponent<GojoFlightController>() : null;
        }

        /// <summary>
        /// Each check refreshes the cache first. Each relies on Unity's bool test, so a missing
        /// machine or component yields false instead of throwing.
        /// </summary>
        private static bool RedThrown(CharacterBody body) { PartsOf(body); return weapon && weapon.state is ReversalRedFlightState; }
        private static bool BlueStanding(CharacterBody body) { PartsOf(body); return field && field.Standing; }
        private static bool PurpleFlying(CharacterBody body) { PartsOf(body); return weapon && weapon.state is HollowPurpleProjectileState; }
        /// <summary>
        /// Reads the Body machine, not Weapon, because the dash state runs there.
        /// </summary>
        private static bool Dashed(CharacterBody body) { PartsOf(body); return motion && motion.state is GojoDashState; }
        private static bool Flying(CharacterBody body) { PartsOf(body); return flight && flight.IsFlightActive; }
        /// <summary>
        /// Tracks a change of stance rather than a state. An outward sighting records the body and
        /// returns false. An inward reading passes only if that same body was earlier seen outward.
        /// </summary>
        private static bool Inward(CharacterBody body) {
            if (!body) return false;
            if (!JujutsuStance.IsEngaged(body.gameObject)) { seenOutward = body; return false; }
            return ReferenceEquals(body, seenOutward);
        }
        /// <summary>
        /// A null context gives a null caption, and the bool test then returns false.
        /// </summary>
        private static bool ChantShowing(GuideContext context) {
            GojoChantCaption caption = context != null ? GojoChantCaption.For(context.Hud) : null;
            return caption && caption.Drawn;
        }
        /// <summary>
        /// True while any of Red, Blue or Purple has lock time left. A null context, body or vow
        /// component returns false.
        /// </summary>
        private static bool VowLocked(GuideContext context) {
            CharacterBody body = context != null ? context.Body : null;
            GojoChantVow vow = body ? body.GetComponent<GojoChantVow>() : null;
            return vow && (vow.LockedFor(GojoTechnique.Red) > 0f || vow.LockedFor(GojoTechnique.Blue) > 0f || vow.LockedFor(GojoTechnique.Purple) > 0f);
        }
    }
}
