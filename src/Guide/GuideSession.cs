using System.Collections.Generic;
using BepInEx.Configuration;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using GojoSatoruMod.States;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Guide
{
    // What one player's guide remembers while it stays open, and nothing else.
    //
    // There is no save file: the state lives in memory, one session per local
    // user, and a run starting or ending closes whatever was open.
    internal sealed class GuideSession
    {
        /// <summary>
        /// One session per local user id, created on first ask and never removed. Run changes are
        /// applied lazily through CatchUpWithRun rather than by clearing this map.
        /// </summary>
        private static readonly Dictionary<int, GuideSession> byUser = new Dictionary<int, GuideSession>();
        private static int runs = 0; // run epoch; bumped on every run start and end
        private static bool hooked = false;
        /// <summary>
        /// The run epoch this session last caught up with. When it differs from `runs`, the session
        /// still has a run change to apply.
        /// </summary>
        private int runsSeen = 0;
        internal GuideMode Mode = GuideMode.Closed;
        internal string SurvivorKey;
        internal string PageId;
        internal int Part;
        internal bool Touring;
        internal bool ClosingLine;
        internal float PageSeen;
        internal float MapSeen;
        internal float ClosedAt = float.NegativeInfinity; // when the panel last closed
        internal string ClosedPageId;                     // the page it showed when it closed
        internal bool ClosedTouring;
        internal readonly HashSet<string> Latched = new HashSet<string>(System.StringComparer.Ordinal);
        internal GuideMoment Moment;
        internal GameObject MomentBody;
        internal float LastMomentAt = float.NegativeInfinity;
        internal float ShownFor;
        internal int NudgeUnread;
        internal int GatedStage;
        internal int DecidedStage;
        internal int TourResets;
        internal int Version;          // bumps when anything visible changes

        internal static GuideSession For(int localUserId)
        {
            GuideSession session;
            if (!byUser.TryGetValue(localUserId, out session))
            {
                session = new GuideSession();
                // A new session starts at the current epoch, so run changes from before it existed
                // are not applied to it.
                session.runsSeen = runs;
                byUser[localUserId] = session;
            }
            return session;
        }

        internal static void Initialize()
        {
            // Subscribes once. Without this guard, each call would add another pair of handlers,
            // and every run event would flush the memory once per pair.
            if (hooked) return;
            hooked = true;
            Run.onRunStartGlobal += run => OnRunChanged(run);
            Run.onRunDestroyGlobal += run => OnRunChanged(run);
        }

        private static void OnRunChanged(Run run)
        {
            try
            {
                // The epoch is bumped before Flush, so a throwing Flush still leaves sessions to
                // catch up. The catch keeps the failure inside this handler, where it is reported.
                runs++;
                GuideMemory.Flush();
            }
            catch (System.Exception exception) { GuideBooks.Report("session part=Run", exception); }
        }

        /// <summary>
        /// Several run changes between two calls collapse into one catch-up. Returns true only when
        /// an open panel was closed. The stage counters reset even when the panel was already
        /// closed.
        /// </summary>
        internal bool CatchUpWithRun(float now)
        {
            if (runsSeen == runs) return false;
            runsSeen = runs;
            GatedStage = 0;
            DecidedStage = 0;
            if (Mode == GuideMode.Closed) return false;
            // Only Tour and Guide record the close. Any other open mode is closed without touching
            // ClosedAt, ClosedPageId or ClosedTouring.
            if (Mode == GuideMode.Tour || Mode == GuideMode.Guide)
            {
                // The run change closes the panel: remember it as a close.
                ClosedAt = now;
                ClosedPageId = PageId;
                ClosedTouring = Touring;
            }
            Mode = GuideMode.Closed;
            Touring = false;
            ClosingLine = false;
            Moment = null;
            ShownFor = 0f;
            Changed();
            return true;
        }

        /// <summary>
        /// Every visible change must pass through here; Version only counts up.
        /// </summary>
        internal void Changed()
        {
            Version++;
        }

        /// <summary>
        /// Resets the panel for a new survivor. Latched, LastMomentAt, NudgeUnread, MomentBody,
        /// GatedStage, DecidedStage and TourResets carry over.
        /// </summary>
        internal void Begin(string survivorKey)
        {
            SurvivorKey = survivorKey;
            Mode = GuideMode.Closed;
            PageId = null;
            Part = 0;
            Touring = false;
            ClosingLine = false;
            PageSeen = 0f;
            MapSeen = 0f;
            ClosedAt = float.NegativeInfinity;
            ClosedPageId = null;
            ClosedTouring = false;
            Moment = null;
            ShownFor = 0f;
            Changed();
        }

        /// <summary>
        /// Touring and the Closed* fields are left as they were. A null pageId also leaves
        /// ClosingLine as it was.
        /// </summary>
        internal void Show(GuideMode mode, string pageId)
        {
            Mode = mode;
            PageId = pageId;
            Part = 0;
            PageSeen = 0f;
            MapSeen = 0f;
            if (pageId != null) ClosingLine = false;
            Changed();
        }
    }

    // How a domain page is authored: the seconds it was paid for, its price
    // as a share of the bar's maximum, and whether it can be kept (rent),
    // closed early, and stands as walls.
    internal sealed class GuideDomain
    {
        internal float Seconds;
        /// <summary>
        /// An authored price of 0.9 of the bar's maximum shows as 90%. The near-full-bar filter in
        /// Collect keeps such prices out of the energy page's list.
        /// </summary>
        internal float Fraction = 0.9f;
        internal bool Rent = true;
        internal bool EarlyClose = true;
        internal bool Walls = true;

        /// <summary>
        /// Only the seconds are set here. Everything else starts at the defaults above: a 0.9
        /// share, rent, early close and walls.
        /// </summary>
        internal static GuideDomain Of(float paidSeconds)
        {
            return new GuideDomain { Seconds = paidSeconds };
        }

        internal GuideDomain Costs(float fraction)
        {
            Fraction = fraction;
            return this;
        }

        internal GuideDomain NoRent()
        {
            Rent = false;
            return this;
        }

        internal GuideDomain NoEarlyClose()
        {
            EarlyClose = false;
            return this;
        }

        internal GuideDomain NoWalls()
        {
            Walls = false;
            return this;
        }
    }

    // Pages and cards that more than one survivor's guide uses, and the
    // per-card text budget they are checked against.
    internal static class GuideShared
    {
        /// <summary>
        /// Checked by Estimate's rough count, and only warned about, never enforced. SpendText also
        /// uses it as the first width it tries to fit the live price list into.
        /// </summary>
        internal const int CardBudget = 120;      // the target length of a card's text
        internal const int CardHardBudget = 140;  // past this the warning says the hard limit is exceeded
        internal const int TitleBudget = 28;      // one line at the header's width

        // What the page-turning card says when its live text cannot be built.
        private const string PageKeysAlone = "Page Down: next page. Page Up: back.";

        /// <summary>
        /// The walled layout has one more card, so it is given its own page id.
        /// </summary>
        private const string WalledDomainPageId = "domain@2";

        const string PricesLead = "Prices: ";
        const string AlsoLead = "Also: ";
        const string PaidLead = "Paid: ";
        const string PricesLater = "Each technique takes its price when you press it.";

        /// <summary>
        /// One-entry cache for EnergyOf. The controller is looked up again only when a different
        /// body is asked about.
        /// </summary>
        private static CharacterBody energyBody;
        private static CursedEnergyController energyOwned;

        internal static GuidePage Welcome()
        {
            return Page("shared.welcome", "Your guide",
                GuideCard.Of("This is your guide").Keys(GuideCap.Tap(GuideKey.GuideOpen).Labelled("open, close"))
                    .Say("{GuideOpen} opens and closes it. A card's arrow, or the number it shares with a frame, shows what it explains.")
                    .At(GuideTarget.Corner).Anchored(typeof(GuideOverlay)),
                GuideCard.Of("Turning pages").Keys(GuideCap.Tap(GuideKey.GuideBack).Labelled("back"), GuideCap.Tap(GuideKey.GuideNext).Labelled("next"))
                    .Say("The game keeps running.")
                    .SayLive(Safe("shared.welcome card=2 part=Live", context => PageKeys(context), PageKeysAlone))
                    .Anchored(typeof(GuideOverlay)),
                GuideCard.Of("The extra keys").Say("Slots above your skills are extra keys. Rebind in Mod Options, Controls.")
                    .SayLive(Safe("shared.welcome card=3 part=Live", context => ThumbKeys(context)))
                    .At(GuideTarget.StripAll).Anchored(typeof(JujutsuSkillStrip)));
        }

        // The page keys as they work now: the wheel is named while it turns
        // pages, and a configured key is left out when it cannot be used.
        private static string PageKeys(GuideContext context)
        {
            HUD hud = context != null ? context.Hud : null;
            bool arrows = GuideText.ArrowKeysTaken(hud);
            bool wheel = GuideText.WheelTurnsPages(hud);
            // When both keys are left out and the wheel is not turning pages, this text is the
            // same as PageKeysAlone.
            return (wheel ? "Wheel down, " : string.Empty) + (Ignored(JujutsuConfig.GuideNextKey, arrows) ? "Page Down" : "{GuideNext} or Page Down") + ": next page. "
                + (wheel ? "Wheel up, " : string.Empty) + (Ignored(JujutsuConfig.GuideBackKey, arrows) ? "Page Up" : "{GuideBack} or Page Up") + ": back.";
        }

        // A missing entry is never named, and neither is a left or right arrow
        // while the arrows are taken.
        private static bool Ignored(ConfigEntry<KeyboardShortcut> entry, bool arrowsTaken) =>
            entry == null || arrowsTaken && (entry.Value.MainKey == KeyCode.LeftArrow || entry.Value.MainKey == KeyCode.RightArrow);

        // A note for extra keys bound to the mouse thumb buttons.
        private static string ThumbKeys(GuideContext context)
        {
            return OnThumb(JujutsuConfig.SideSkill1Key.Value.MainKey) || OnThumb(JujutsuConfig.SideSkill2Key.Value.MainKey)
                ? "Some sit on mouse thumb buttons." : null;
        }

        /// <summary>
        /// Unity's KeyCode values Mouse3 through Mouse6 are consecutive, so this range covers
        /// exactly those four buttons.
        /// </summary>
        private static bool OnThumb(KeyCode key) => key >= KeyCode.Mouse3 && key <= KeyCode.Mouse6;

        // The domain page: its price on the bar, the walls when it has them,
        // the keep/close route under its key, and the rent while keeping it
        // charges the bar. Null when no domain is authored.
        internal static GuidePage Domain(GuideDomain domain)
        {
            if (domain == null) return null;
            // The fraction is rounded to hundredths before it is shown; for example, 0.899 is
            // shown as the share for 0.9.
            string price = "{Domain} opens your room for " + GuideText.Share(Whole(domain.Fraction)) + " of the bar's maximum: fill it to the notch. Opened touching an ally's room, rooms grow.";
            Budget("domain", 1, price, 0);
            GuideCard priceCard = GuideCard.Of("Domain: the price").Keys(GuideCap.Tap(GuideKey.Domain))
                .Say(price).At(GuideTarget.Energy(GuideBarPart.DomainNotch))
                .Do("Open your domain", body => RoomOpen(body))
                .Anchored(typeof(DomainDisengage), typeof(DomainRegistry), typeof(DomainPooling));

            GuideCard walls = domain.Walls ? WallsCard() : null;
            // With walls, a kept domain's rent is told on the key card itself.
            bool fold = walls != null && domain.Rent;
            GuideCard keep = null;
            if (domain.Rent || domain.EarlyClose)
            {
                string keyText = fold ? FoldedKeyText(domain) : KeyText(domain);
                // The key card is card 3 when the walls card sits between it and the price card,
                // and card 2 otherwise. This keeps the budget keys matching the card's position.
                Budget("domain", walls != null ? 3 : 2, keyText, 0);
                keep = GuideCard.Of(domain.Rent && domain.EarlyClose ? "Tap to keep, hold to close"
                        : domain.Rent ? "Tap to keep it"
                        : "Hold to close early")
                    .Say(keyText).At(GuideTarget.Strip(GuideKey.Domain))
                    .Anchored(fold ? new[] { typeof(DomainDisengage), typeof(DomainKeyHold), typeof(DomainSustain) }
                        : new[] { typeof(DomainDisengage), typeof(DomainKeyHold) });
                // Early close gets the timeline. Otherwise this branch runs only with rent, so a
                // single tap labelled "keep" is enough.
                if (domain.EarlyClose) keep.Over(KeyTimeline(domain.Rent));
                else keep.Keys(GuideCap.Tap(GuideKey.Domain).Labelled("keep"));
                if (domain.Rent)
                    keep.Do("Ask your room to stay", body => RoomKept(body));
            }

            // Without walls, the rent gets a card of its own.
            GuideCard rent = null;
            if (domain.Rent && !fold)
                rent = GuideCard.Of("Rent")
                    .Say("Kept past its time, it bills the bar each second, more as it stands; a tap of {Domain} or an empty bar ends it.").At(GuideTarget.Strip(GuideKey.Domain))
                    .Anchored(typeof(DomainSustain));
            // Any of walls, keep and rent may be null here; Page drops them.
            return Page(walls != null ? WalledDomainPageId : "domain", "Domain Expansion", priceCard, walls, keep, rent);
        }

        // The walls: nothing crosses a standing domain.
        internal static GuideCard WallsCard()
        {
            Budget("domain.walls", 1, "Nothing crosses it while it stands: what is inside stays in, what is outside stays out, and no blow lands across it.", 0);
            return GuideCard.Of("A wall, not a line")
                .Say("Nothing crosses it while it stands: what is inside stays in, what is outside stays out, and no blow lands across it.")
                .Anchored(typeof(DomainBarrier), typeof(DomainRegistry));
        }

        // The reserve page: what fills it, holding the key to heal, and when
        // it refuses. `profile` is the survivor's, when the caller has one.
        internal static GuidePage Rct(JujutsuReverseProfile profile = null)
        {
            GuideCard fill = GuideCard.Of("Damage fills the reserve").Say("Only damage from enemies fills it; it fades soon after the hits stop. The number on its slot is what it holds.")
                .At(GuideTarget.Strip(GuideKey.Rct))
                .Do("Take a hit to fill it", body => ReserveFilled(body))
                .Anchored(typeof(JujutsuReverseCursed));
            GuideCard hold = GuideCard.Of("Hold {Rct} to heal").Keys(GuideCap.Hold(GuideKey.Rct))
                .Say("It heals out of the reserve, faster the longer you hold, for energy each second. Letting go keeps the rest.").At(GuideTarget.Health)
                .Do("Heal with it", body => Channelling(body))
                .Anchored(typeof(JujutsuReverseCursed), typeof(JujutsuReverseState));
            GuideCard refusal = GuideCard.Of("When {Rct} does nothing").Say(string.Empty)
                .SayLive(Safe("rct card=3 part=Live", context => RefusalText(ProfileOf(profile, context)), RefusalText(profile)))
                .At(GuideTarget.Health).Anchored(typeof(JujutsuReverseCursed), typeof(JujutsuReverseState));
            return Page("rct", "Reverse Cursed Technique", fill, hold, refusal);
        }

        // The domain key's timeline: a half-second hold closes early, and
        // with rent a shorter tap keeps the domain.
        private static GuideTimeline KeyTimeline(bool rent)
        {
            // The same half second is hard-coded in KeyText, so the timeline and the text agree
            // only while both say 0.5. The timeline is twice the hold: 1 second.
            const float hold = 0.5f;
            float length = hold * 2f;

            // With rent, the timeline runs 0 to 0.5 s as "let go: it stays" and 0.5 to 1 s as
            // closed early.
            if (rent)
                return new GuideTimeline
                {
                    Key = GuideKey.Domain, Length = length,
                    Marks = new[] { new GuideMark(0f, "tap: keep"), new GuideMark(hold, GuideText.Seconds(hold) + ": close") },
                    Zones = new[] { new GuideZone(0f, hold, "let go: it stays", false), new GuideZone(hold, length, "closed early", true) },
                };
            return new GuideTimeline
            {
                Key = GuideKey.Domain, Length = length,
                Marks = new[] { new GuideMark(hold, GuideText.Seconds(hold) + ": close") },
                Zones = new[] { new GuideZone(hold, length, "closed early", true) },
            };
        }

        private static string KeyText(GuideDomain domain)
        {
            string paid = GuideText.Seconds(domain.Seconds), hold = GuideText.Seconds(0.5f);
            if (domain.Rent && domain.EarlyClose)
                return "Inside its " + paid + ", tap {Domain} to keep it, tap again to undo. Hold it " + hold + " to close early, part of the price back.";
            return domain.Rent
                ? "Inside its " + paid + ", tap {Domain} to keep it while the bar pays; tap again to undo."
                : "Inside its " + paid + ", hold {Domain} " + hold + " to close it early, part of the price back.";
        }

        // The key text with the rent folded in: billed each second, more the
        // more of it stands, until a tap or an empty bar ends it.
        private static string FoldedKeyText(GuideDomain domain) =>
            "Tap {Domain} inside its " + GuideText.Seconds(domain.Seconds) + " to keep it, billed each second and more as it stands, till a tap or an empty bar ends it.";

        /// <summary>
        /// The 0.9 health threshold here is only text; it is not read from the profile.
        /// </summary>
        private static string RefusalText(JujutsuReverseProfile owned) =>
            "Refused on an empty reserve, too little energy, or above " + GuideText.Share(0.9f) + " health."
                + (owned != null && owned.Output ? " Aim at a hurt friend nearby to heal them instead." : string.Empty);

        // A page keeps only the cards that exist; a page with no cards is no
        // page at all.
        internal static GuidePage Page(string id, string title, params GuideCard[] cards)
        {
            List<GuideCard> kept = new List<GuideCard>(3);
            if (cards != null) for (int i = 0; i < cards.Length; i++) if (cards[i] != null) kept.Add(cards[i]);
            // Null cards are skipped. If every card is null, the page is null too, so callers can
            // pass optional cards without checking them first.
            return kept.Count != 0 ? GuidePage.Of(id, title, kept.ToArray()) : null;
        }

        internal static System.Func<GuideContext, string> Safe(string where, System.Func<GuideContext, string> live) =>
            Safe(where, live, null);

        // Live text that cannot bring a page down: the first time it throws
        // it is reported and retired, and the fallback is shown from then on.
        internal static System.Func<GuideContext, string> Safe(string where, System.Func<GuideContext, string> live, string fallback)
        {
            // Each call to Safe gets its own flag. Only the first throw is logged and reported;
            // after that, the fallback is returned without calling live. The fallback may be null.
            bool retired = false;
            return context =>
            {
                if (retired || live == null) return fallback;
                try { return live(context); }
                catch (System.Exception e)
                {
                    retired = true;
                    Plugin.Log.LogWarning("guide: retired " + where);
                    GuideBooks.Report(where, e);
                    return fallback;
                }
            };
        }

        // "a, b and c".
        internal static string Joined(IList<string> items)
        {
            // For example, ["a"] gives "a", ["a","b"] gives "a and b", and ["a","b","c"] gives "a,
            // b and c".
            if (items == null || items.Count == 0) return string.Empty;
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) builder.Append(i == items.Count - 1 ? " and " : ", ");
                builder.Append(items[i]);
            }
            return builder.ToString();
        }

        // Drawing length, roughly: a {Skill:token} counts as the skill's
        // name, any other tag as six characters.
        internal static int Estimate(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int drawn = 0, at = 0;
            while (at < text.Length)
            {
                // A '{' with no later '}' counts as a single character, and so does every
                // character outside a tag.
                int close = text[at] == '{' ? text.IndexOf('}', at + 1) : -1;
                if (close < 0) { drawn++; at++; continue; }
                string tag = text.Substring(at + 1, close - at - 1);
                if (tag.StartsWith("Skill:", System.StringComparison.Ordinal))
                {
                    // 6 is the length of "Skill:". An unresolved name falls back to the token's
                    // own length.
                    string token = tag.Substring(6);
                    string name = Language.GetString(token);
                    drawn += string.IsNullOrEmpty(name) ? token.Length : name.Length;
                }
                else drawn += 6; // a key label: short either way
                at = close + 1;
            }
            return drawn;
        }

        // The page/card keys already warned about.
        private static readonly HashSet<string> overBudget = new HashSet<string>();

        // One log line per over-budget text, not per open.
        internal static void Budget(string page, int card, string text, int reserved)
        {
            // `reserved` counts room that other text on the card takes up. Null text estimates as
            // 0, so on its own it never warns.
            int drawn = Estimate(text) + reserved;
            // The key is added only once the text is over budget, so the set holds only warned
            // keys. Each page/card warns once per process, however often the page opens.
            if (drawn <= CardBudget || !overBudget.Add(page + "/" + card)) return;
            Plugin.Log.LogWarning("guide: shared over budget page=" + page + " card=" + card + " chars=" + drawn + " limit=" + CardBudget
                + (drawn > CardHardBudget ? " hard=" + CardHardBudget + " exceeded" : string.Empty));
        }

        // The title has its own, smaller budget, warned about once per card.
        internal static void TitleCheck(string page, int card, string title)
        {
            int drawn = Estimate(title);
            // The "/title" suffix shares the same set as card keys without colliding with them.
            if (drawn <= TitleBudget || !overBudget.Add(page + "/" + card + "/title"))
                return;
            Plugin.Log.LogWarning("guide: shared over budget page=" + page + " card=" + card + " title=" + drawn + " limit=" + TitleBudget);
        }

        /// <summary>
        /// Rounds to hundredths: 0.333 becomes 0.33 and 0.899 becomes 0.9.
        /// </summary>
        internal static float Whole(float fraction) => Mathf.Round(fraction * 100f) / 100f;

        // The given profile, or else the one on the body being guided.
        private static JujutsuReverseProfile ProfileOf(JujutsuReverseProfile given, GuideContext context)
        {
            if (given != null) return given;
            JujutsuReverseCursed owned = ReverseOf(context != null ? context.Body : null);
            return owned ? owned.Profile : null;
        }

        internal static string SkillName(SkillDef skill)
        {
            string token = skill ? skill.skillNameToken : null;
            if (string.IsNullOrEmpty(token)) return null;
            string name = Language.GetString(token);
            // Null when the token is empty or resolves to itself, so callers never show a raw
            // token.
            return !string.IsNullOrEmpty(name) && name != token ? name : null;
        }

        /// <summary>
        /// One-entry caches, keyed by the last body asked about, for ReverseOf and RoomsOf.
        /// </summary>
        private static JujutsuReverseCursed reverse;
        private static CharacterBody reverseBody;
        private static CharacterBody roomsBody;
        private static IDomainClosable[] rooms;

        private static JujutsuReverseCursed ReverseOf(CharacterBody body)
        {
            if (body != reverseBody) { reverseBody = body; reverse = body ? body.GetComponent<JujutsuReverseCursed>() : null; }
            return reverse;
        }

        // Every close path on the body (IDomainClosable), looked up once per
        // body and cached.
        private static IDomainClosable[] RoomsOf(CharacterBody body)
        {
            // The components are read only when the body changes. A close path added later to the
            // same body is not seen until another body has been asked about in between.
            if (body != roomsBody) { roomsBody = body; rooms = body ? body.GetComponents<IDomainClosable>() : null; }
            return rooms;
        }

        private static bool RoomOpen(CharacterBody body)
        {
            if (!body) return false;
            // Null entries in the standing list are skipped.
            IReadOnlyList<DomainRegistry.Room> standing = DomainRegistry.Standing;
            for (int i = 0; i < standing.Count; i++)
                if (standing[i] != null && standing[i].Caster == body) return true;
            return false;
        }

        // Kept: a domain of this body that stands and has been extended.
        private static bool RoomKept(CharacterBody body)
        {
            IDomainClosable[] owner = RoomsOf(body);
            if (owner == null) return false;
            for (int i = 0; i < owner.Length; i++)
                if (owner[i] != null && owner[i].DomainStanding && owner[i].DomainExtended) return true;
            return false;
        }

        private static bool ReserveFilled(CharacterBody body)
        {
            JujutsuReverseCursed owned = ReverseOf(body);
            return owned && owned.Bank >= 1f;
        }

        private static bool Channelling(CharacterBody body)
        {
            JujutsuReverseCursed owned = ReverseOf(body);
            return owned && owned.Channelling;
        }

        // The energy page: the bar, what spends it, and what refills it.
        internal static GuidePage Energy(GuideEnergy energy)
        {
            // Null authoring gets the default: Domain is true, so the bar card still explains %
            // prices.
            energy = energy ?? GuideEnergy.Of();
            GuideCard bar = GuideCard.Of("Cursed energy")
                .Say("Your techniques are paid from this bar; the number is what you hold now." + (energy.Domain || energy.SharesSaid ? " A % price is that share of the full bar." : string.Empty))
                .At(GuideTarget.Energy(GuideBarPart.Whole))
                .Anchored(typeof(CursedEnergyController), typeof(CursedEnergyBar));

            // The authored prices, when there are any; the live text prices
            // what the body actually wears.
            string spent = energy.Spends.Count > 0 ? Joined(energy.Spends) + "." : null;
            // The check runs on the authored line as it would be drawn after "Also: ", with 30
            // characters reserved for the live list beside it.
            Budget("energy", 2, spent != null ? AlsoLead + spent : null, 30);

            GuideCard spend = GuideCard.Of("What spends it")
                .Say(string.Empty)
                .SayLive(Safe("energy card=2 part=Live", context => SpendText(context, spent), spent != null ? PaidLead + spent : PricesLater))
                .At(GuideTarget.Energy(GuideBarPart.Track))
                .Do("Spend some energy", body => Spent(body))
                .Anchored(typeof(CursedEnergySkillDef));

            string refill = RefillText(energy);
            Budget("energy", 3, refill, 0);
            GuideCard recovery = GuideCard.Of("What refills it").Say(refill)
                .At(energy.Pays.Count > 0 ? energy.PaysAt : GuideTarget.Energy(GuideBarPart.Value))
                .Anchored(typeof(CursedEnergyController));

            return Page("energy", "Cursed energy", bar, spend, recovery);
        }

        // The energy page for a survivor with no bar: a card that says so,
        // then, when given, a card about what it has instead.
        internal static GuidePage NoEnergy(string insteadTitle, string insteadText,
            GuideTarget insteadAt = null, params System.Type[] insteadAnchors)
        {
            GuideCard none = GuideCard.Of("No cursed energy")
                .Say("You have no cursed energy bar: nothing you do costs energy.")
                .Anchored(typeof(CursedEnergyController));
            GuideCard instead = null;
            if (!string.IsNullOrEmpty(insteadTitle))
            {
                Budget("energy.none", 2, insteadText, 0);
                TitleCheck("energy.none", 2, insteadTitle);
                instead = GuideCard.Of(insteadTitle).Say(insteadText)
                    .Anchored(insteadAnchors != null && insteadAnchors.Length != 0
                        ? insteadAnchors : new System.Type[] { typeof(CursedEnergyController) });
                if (insteadAt != null) instead.At(insteadAt);
            }
            return Page("energy.none", "No cursed energy", none, instead);
        }

        // The prices of what the body wears, fitted to the budget beside the
        // authored ones; the authored line alone when the body prices nothing.
        private static string SpendText(GuideContext context, string spent)
        {
            List<string> names = new List<string>(), prices = new List<string>();
            if (!Collect(context, names, prices))
                return spent != null ? PaidLead + spent : PricesLater;
            string also = spent != null ? AlsoLead + spent : null;
            // Room for the authored sentence as drawn on this HUD, plus 1 for the space Sentence
            // puts between the two parts.
            int reserved = also != null ? Drawn(context, also) + 1 : 0;
            // First the soft budget without dropping names. If that fails, the hard budget with
            // cutting. Fit never returns null when cutting, so `listed` is always set.
            string listed = Fit(PricesLead, names, prices, CardBudget - reserved, false)
                ?? Fit(PricesLead, names, prices, CardHardBudget - reserved, true);
            return Sentence(listed, also);
        }

        private static string RefillText(GuideEnergy energy)
        {
            bool kills = KillsPay();
            string lead = kills ? "Out of combat it refills fast; kills pay." : "Out of combat it refills fast.";
            if (energy.Pays.Count == 0) return lead;
            return lead + (kills ? " So do landed hits: " : " Landed hits pay too: ") + Joined(energy.Pays) + ".";
        }

        // Kills pay unless the kill income is configured to nothing.
        private static bool KillsPay() =>
            JujutsuConfig.KillIncomeBurst == null || JujutsuConfig.KillIncomeBurst.Value > 0f;

        // The non-empty parts, joined by single spaces.
        private static string Sentence(params string[] parts)
        {
            System.Text.StringBuilder drawn = new System.Text.StringBuilder();
            for (int i = 0; i < parts.Length; i++)
                if (!string.IsNullOrEmpty(parts[i]))
                {
                    if (drawn.Length > 0) drawn.Append(' ');
                    drawn.Append(parts[i]);
                }
            return drawn.ToString();
        }

        // The length of a line once its tags are resolved for this HUD.
        private static int Drawn(GuideContext context, string text)
        {
            string drawn = GuideText.Resolve(context != null ? context.Hud : null, text);
            return drawn != null ? drawn.Length : 0;
        }

        // The full list, then the list with shortened names; with cut=true,
        // shortened lists dropping names from the end until one fits.
        private static string Fit(string lead, List<string> names, List<string> prices, int budget, bool cut)
        {
            string line = Listed(lead, names, prices, names.Count);
            if (line.Length <= budget) return line;
            List<string> shortened = new List<string>(names.Count);
            for (int i = 0; i < names.Count; i++) shortened.Add(Short(names[i]));
            line = Listed(lead, shortened, prices, shortened.Count);
            if (line.Length <= budget) return line;
            if (!cut) return null;
            // Stops at one name, so at least one name is always listed. If even that line is too
            // long, it is returned over budget.
            for (int i = shortened.Count - 1; i >= 1; i--)
            {
                line = Listed(lead, shortened, prices, i);
                if (line.Length <= budget) return line;
            }
            return line;
        }

        // Every priced skill the body wears, named and priced, in slot order.
        private static bool Collect(GuideContext context, List<string> names, List<string> prices)
        {
            CharacterBody body = context != null ? context.Body : null;
            if (!body) return false;
            GenericSkill[] slots = body.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                CursedEnergySkillDef cost = Priced(slots[i]);
                // 0.8999 rather than 0.9 so a 0.9 stored as slightly less still counts as
                // near-full.
                if (cost == null || cost is JujutsuReverseSkillDef || cost.energyCostFraction >= 0.8999f) continue; // the reverse technique and near-full-bar prices are taught elsewhere
                bool share = cost.energyCostFraction > 0f;
                // Free skills are skipped.
                if (!share && cost.energyCost <= 0f) continue;
                string name = SkillName(cost);
                // A name seen in an earlier slot is skipped, so a skill worn twice is listed once.
                // Names and prices are added together, so their indices stay aligned.
                if (name == null || names.Contains(name)) continue;
                names.Add(name);
                prices.Add(share ? GuideText.Share(Whole(cost.energyCostFraction)) : GuideText.Number(cost.energyCost));
            }
            return names.Count > 0;
        }

        private static string Listed(string lead, List<string> names, List<string> prices, int shown)
        {
            System.Text.StringBuilder line = new System.Text.StringBuilder(lead);
            for (int i = 0; i < shown; i++)
            {
                if (i > 0) line.Append(", ");
                line.Append(names[i]).Append(' ').Append(prices[i]);
            }
            int more = names.Count - shown;
            // For example, with 5 names and 3 shown, the line ends "... and 2 more."
            if (more > 0) line.Append(" and ").Append(more).Append(" more");
            line.Append('.');
            return line.ToString();
        }

        // The part after the last ": ", when the name has no space before it.
        private static string Short(string name)
        {
            int colon = name.LastIndexOf(": ", System.StringComparison.Ordinal);
            // Shortened only when a space falls before the last ": " and that ": " is not at the
            // start. For example, "Aa Bb: Cc" becomes "Cc", while "Aa: Cc" stays whole.
            return colon > 0 && name.IndexOf(' ') < colon ? name.Substring(colon + 2) : name;
        }

        // The slot's base skill first, then its current one.
        private static CursedEnergySkillDef Priced(GenericSkill slot)
        {
            if (!slot) return null;
            // A priced base skill wins over the current one, so an overridden slot still shows its
            // base price.
            return slot.baseSkill as CursedEnergySkillDef ?? slot.skillDef as CursedEnergySkillDef;
        }

        private static CursedEnergyController EnergyOf(CharacterBody body)
        {
            if (body != energyBody) { energyBody = body; energyOwned = body ? body.GetComponent<CursedEnergyController>() : null; }
            return energyOwned;
        }

        // Spent: strain on the bar, or the bar below its maximum.
        private static bool Spent(CharacterBody body)
        {
            CursedEnergyController owned = EnergyOf(body);
            // Counts as spent only when the bar is more than 0.5 below its maximum, so a bar
            // sitting a fraction under full still reads as unspent.
            return owned && (owned.Strain > 0f || owned.Current < owned.Maximum - 0.5f);
        }
    }
}
