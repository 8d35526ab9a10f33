/*
 * Keeps one guide book per survivor in a cache, builds each book on first use from the character's
 * Guide delegate, and, once the game's content has loaded, checks it against the skills its bodies
 * carry, dropping duplicate pages, stale cards and empty pages. The screen calls For to map a body
 * to a book and PagesFor to list the pages whose When passes. Each When runs through Ask, which
 * retires a callback by its where string after one exception. Report logs failures and turns
 * Disabled on after a burst of them; SwitchOff turns it on directly. Initialize must run to hook
 * content loading, and CheckGlyphs and the two console commands read the same cached books.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using RoR2;
using RoR2.Skills;
using BepInEx.Logging;
using TMPro;
using GojoSatoruMod.Content;

namespace GojoSatoruMod.Guide
{
    // Everything the guide does that does not depend on how a page is
    // drawn: the books themselves, their checks, the console commands,
    // and the rule that keeps a broken book from taking the game with it.
    internal static class GuideBooks
    {
        // A page's id: lower-case letters, digits and dots, optionally
        // followed by @ and a number.
        private static readonly Regex pageIdShape = new Regex(@"^[a-z0-9.]+(@[0-9]+)?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Keyed by JujutsuCharacter.Key. A null value is a real entry: it marks a book whose
        /// builder threw, returned null or lost every page in validation, so TryGetValue finds it
        /// and the builder is not called again.
        /// </summary>
        private static readonly Dictionary<string, GuideBook> books =
            new Dictionary<string, GuideBook>(StringComparer.Ordinal);

        /// <summary>
        /// Keys of survivors whose book has been through Validate; its Add result is the
        /// once-per-survivor guard.
        /// </summary>
        private static readonly HashSet<string> validated =
            new HashSet<string>(StringComparer.Ordinal);

        // A callback retired after it raised once, by where it was
        // written rather than by what it holds: an instance callback is
        // a fresh closure each time its page is filtered.
        private static readonly HashSet<string> retired =
            new HashSet<string>(StringComparer.Ordinal);

        // A page's When name, built once per page rather than on every
        // filter pass.
        private static readonly Dictionary<GuidePage, string> whenWhere =
            new Dictionary<GuidePage, string>();

        // The failure budget: every failure is logged, and the guide
        // switches off only once this many failures land within
        // BudgetSeconds of each other.
        private const int Budget = 5;
        private const float BudgetSeconds = 10f;
        /// <summary>
        /// failureTimes is a ring of the last Budget failure times. failureNext is the slot the
        /// next failure writes, which after a write also holds the oldest stored time. failureCount
        /// climbs to Budget and stays there, so the window test only counts once the ring is full.
        /// </summary>
        private static int failureNext;
        private static int failureCount;
        private static readonly float[] failureTimes = new float[Budget];

        // The first reports carry the whole exception; later ones only
        // its type and message.
        private const int FullReports = 3;
        /// <summary>
        /// Counts calls to Describe from both Report and Retire, null exceptions included, and is
        /// never reset here.
        /// </summary>
        private static int reportsLogged;

        /// <summary>
        /// Set by SwitchOff or by a burst in Report, and no code here clears it; outside code reads
        /// it through Disabled.
        /// </summary>
        private static bool disabled;

        /// <summary>
        /// initialized keeps a second Initialize from adding another onLoad subscriber.
        /// contentLoaded tells BookOf whether a freshly built book can be validated yet, since
        /// validation reads BodyCatalog.
        /// </summary>
        private static bool initialized;
        private static bool contentLoaded;

        // Limits a page or card is checked against; going over is a
        // warning in the log.
        private const int MostCards = 3;
        private const int LongestTitle = 28;
        private const int LongestBody = 140;
        private const int LongestTry = 40;
        private const int MostCaps = 6;
        private const int MostMarks = 6;
        private const int MostZones = 4;

        // The glyph scan runs once per process. A missing glyph does not
        // throw, the font draws a box, so the check is a list in the log.
        private static bool glyphsChecked;

        // The same body is often asked about several times a frame; the
        // last answer is kept.
        private static CharacterBody lastBody;
        /// <summary>
        /// lastBody is compared by reference, so another body object of the same character still
        /// goes through Owner. A null character is cached as an answer too.
        /// </summary>
        private static JujutsuCharacter lastCharacter;

        internal static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            // Either way OnContentLoaded runs once for this Initialize: at once if loading is
            // already over, otherwise when onLoad fires.
            if (RoR2Application.loadFinished)
            {
                OnContentLoaded();
                return;
            }

            RoR2Application.onLoad += OnContentLoaded;
        }

        internal static GuideBook For(CharacterBody body, out JujutsuCharacter character)
        {
            character = null;
            // This uses Unity's object test, so a destroyed body also returns null here, before
            // the last-body cache is consulted.
            if (!body)
            {
                return null;
            }

            // A repeat of the last body answers from the last resolution.
            if (ReferenceEquals(body, lastBody))
            {
                character = lastCharacter;
            }
            else
            {
                character = Owner(body);
                lastBody = body;
                lastCharacter = character;
            }

            if (character == null)
            {
                return null;
            }

            // BookOf may build, and once content has loaded also validate, the book on this first
            // request; later requests return the cached entry, which can be null.
            return BookOf(character);
        }

        // The pages whose When is missing or answers true. A When that
        // throws is retired and its page left out from then on.
        // into is cleared and refilled, so the screen can refill its
        // list every open without allocating.
        internal static void PagesFor(GuideBook book, GuideContext context, List<GuidePage> into)
        {
            if (into == null)
            {
                return;
            }

            // The list is cleared before the null checks, so a missing book leaves it empty rather
            // than holding the previous open's pages.
            into.Clear();
            if (book == null || book.Pages == null)
            {
                return;
            }

            for (int i = 0; i < book.Pages.Count; i++)
            {
                GuidePage page = book.Pages[i];
                if (page == null)
                {
                    continue;
                }

                // Book order is kept. Example: pages A with no When, B whose When answers false,
                // and C whose When throws give [A]; C's where is retired, so on later calls its
                // When is not run at all.
                if (page.When == null || Ask(page.When, context, WhereOfWhen(page)))
                {
                    into.Add(page);
                }
            }
        }

        internal static bool Disabled => disabled;

        internal static void SwitchOff(string reason)
        {
            if (disabled)
            {
                return;
            }

            // The flag is set before logging, so a throwing logger or Flush still leaves the guide
            // off. A repeat call returns early, so only the first reason is logged.
            disabled = true;
            try
            {
                Plugin.Log.LogError(
                    "guide: disabled " +
                    "reason=" + reason);
                GuideMemory.Flush();
            }
            catch (Exception)
            {
            }
        }

        // Logs a failure and switches the guide off once Budget failures
        // land within BudgetSeconds.
        internal static void Report(string where, Exception exception)
        {
            // A logger that is gone or throwing must not escape a
            // last-resort handler.
            try
            {
                // Every failure is logged, even after the guide is off; once it is off, failures
                // stop feeding the ring.
                Plugin.Log.LogError(
                    "guide: error " +
                    "where=" + where + " " +
                    "ex=" + Describe(exception));

                if (disabled)
                {
                    return;
                }

                // unscaledTime ignores Time.timeScale, so a paused or slowed game neither
                // stretches nor shrinks the window.
                float now = Time.unscaledTime;
                failureTimes[failureNext] = now;
                // After this step failureNext points at the oldest of the last Budget stored
                // times, which is what the window test compares against.
                failureNext = (failureNext + 1) % Budget;

                if (failureCount < Budget)
                {
                    failureCount++;
                }

                // Example: failures at 0, 3, 6, 9 and 12 seconds give 12 - 0 = 12, over 10, so the
                // guide stays on; a sixth at 13 compares with 3, giving 10, which is within the
                // window and switches the guide off.
                if (failureCount >= Budget &&
                    now - failureTimes[failureNext] <= BudgetSeconds)
                {
                    // The flag is set before the second log line and Flush, so an exception in
                    // either, swallowed below, cannot leave the guide on.
                    disabled = true;
                    Plugin.Log.LogError(
                        "guide: disabled " +
                        "failures=" + Budget + " " +
                        "seconds=" + GuideText.Number(BudgetSeconds));
                    GuideMemory.Flush();
                }
            }
            catch (Exception)
            {
            }
        }

        // A callback that raised once is retired under its where and
        // answers false from then on. Checked before invoking, not after.
        internal static bool Ask(Func<CharacterBody, bool> check, CharacterBody body, string where)
        {
            // A null where shares the empty-string slot, so every callback given no where is
            // retired together. A retired callback is never invoked again.
            if (check == null || retired.Contains(where ?? string.Empty))
            {
                return false;
            }

            try
            {
                // Only the callback itself is guarded; false stands for both a retired callback
                // and one that just threw.
                return check(body);
            }
            catch (Exception exception)
            {
                Retire(where, exception);
                return false;
            }
        }

        internal static bool Ask(Func<GuideContext, bool> check, GuideContext context, string where)
        {
            // Same rule as the body overload. Both overloads share one retired set, so a where
            // string used by both retires both.
            if (check == null || retired.Contains(where ?? string.Empty))
            {
                return false;
            }

            try
            {
                return check(context);
            }
            catch (Exception exception)
            {
                Retire(where, exception);
                return false;
            }
        }

        // Logs every character the guide's text uses that the font
        // lacks, with the font's name.
        internal static void CheckGlyphs(TMP_FontAsset font)
        {
            // When no font is given, the method returns before glyphsChecked is set, so a later
            // call that has a font still scans.
            if (glyphsChecked || !font)
            {
                return;
            }

            // The flag is set before the scan, so a scan that fails is reported once and not
            // retried.
            glyphsChecked = true;
            try
            {
                // seen collects each distinct character outside markup from every book's page
                // titles, card titles, bodies, try text, cap captions and literals, and timeline
                // labels, plus every key label.
                HashSet<char> seen = new HashSet<char>();
                foreach (JujutsuCharacter character in JujutsuCharacters.Roster())
                {
                    // BookOf may build a book here, so the scan can be the first thing that builds
                    // a survivor's book.
                    GuideBook book = BookOf(character);
                    if (book == null)
                    {
                        continue;
                    }

                    foreach (GuidePage page in book.Pages)
                    {
                        if (page == null)
                        {
                            continue;
                        }

                        Collect(GuideText.Resolve(null, page.Title), seen);
                        foreach (GuideCard card in page.Cards ?? new GuideCard[0])
                        {
                            CollectCard(card, seen);
                        }
                    }

                    foreach (GuideMoment moment in book.Moments)
                    {
                        CollectCard(moment?.Card, seen);
                    }
                }

                // Labels for every GuideKey value are checked, not only the keys that cards use.
                foreach (GuideKey key in (GuideKey[])Enum.GetValues(typeof(GuideKey)))
                {
                    Collect(GuideText.Label(null, key), seen);
                }

                List<char> missing = new List<char>();
                foreach (char c in seen)
                {
                    // Whitespace and control characters draw no glyph, so they are never reported.
                    if (char.IsWhiteSpace(c) || char.IsControl(c))
                    {
                        continue;
                    }

                    // The second argument also searches the font's fallback fonts, and the third
                    // keeps the call from adding characters to the font.
                    if (!font.HasCharacter(c, true, false))
                    {
                        missing.Add(c);
                    }
                }

                // Sorting by code unit keeps the log line in the same order from run to run.
                missing.Sort();
                System.Text.StringBuilder shown = new System.Text.StringBuilder();
                foreach (char c in missing)
                {
                    if (shown.Length > 0)
                    {
                        shown.Append(' ');
                    }

                    shown.Append("U+");
                    shown.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    // A surrogate half on its own is not a printable character, so only its code
                    // is shown. For example, é gives U+00E9(é).
                    if (!char.IsSurrogate(c))
                    {
                        shown.Append('(').Append(c).Append(')');
                    }
                }

                // One line is logged even when nothing is missing, as missing=none count=0.
                Plugin.Log.LogInfo(
                    "guide: glyphs " +
                    "missing=" + (missing.Count > 0 ? shown.ToString() : "none") + " " +
                    "count=" + missing.Count + " " +
                    "checked=" + seen.Count + " " +
                    "font=" + font.name);
            }
            catch (Exception exception)
            {
                Report("glyph check", exception);
            }
        }

        // The console commands.
        [ConCommand(commandName = "jujutsu_guide_reset", flags = ConVarFlags.None, helpText = "Forgets what the guide has shown on this machine, so its tour runs again: a survivor's name, 'shared' for the pages every survivor shares and the one-off tips, or 'all'.")]
        public static void CcJujutsuGuideReset(ConCommandArgs args)
        {
            try
            {
                // With no argument an empty string goes to GuideMemory.Reset, which decides what
                // it means; the text it returns is echoed to the console.
                string target = args.Count > 0 ? args[0] : string.Empty;
                Debug.Log("jujutsu_guide_reset: " + GuideMemory.Reset(target));
            }
            catch (Exception exception)
            {
                Report("console reset", exception);
                Debug.Log("jujutsu_guide_reset: failed, see the log.");
            }
        }

        [ConCommand(commandName = "jujutsu_guide_dump", flags = ConVarFlags.None, helpText = "Writes every page and card of the guide to the log as the game would print them with the default keys: one survivor by name, or every survivor.")]
        public static void CcJujutsuGuideDump(ConCommandArgs args)
        {
            try
            {
                // null means every survivor. Otherwise a survivor is matched on Key, ignoring
                // case.
                string named = args.Count > 0 ? args[0] : null;
                int guides = 0;
                int lines = 0;
                foreach (JujutsuCharacter character in JujutsuCharacters.Roster())
                {
                    // A survivor without a Guide delegate is neither dumped nor counted.
                    if (character.Guide == null)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(named) &&
                        !string.Equals(character.Key, named, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    guides++;
                    // A survivor whose book failed still counts as a guide and adds the single
                    // book=none line Dump returns.
                    lines += Dump(character);
                }

                // The zero branch also covers the case where no name was given and no survivor has
                // a guide; the message then names ''.
                Debug.Log(
                    guides == 0
                        ? "jujutsu_guide_dump: no guide for '" + named + "'."
                        : "jujutsu_guide_dump: " + guides + " guides, " + lines + " lines " +
                          "written to the log (BepInEx/LogOutput.log).");
            }
            catch (Exception exception)
            {
                Report("console dump", exception);
                Debug.Log("jujutsu_guide_dump: failed, see the log.");
            }
        }

        // Which catalogued character a body belongs to: the catalogue's
        // own answer first, then the body name prefixes a character
        // declared, so somebody else's body still opens the same book.
        private static JujutsuCharacter Owner(CharacterBody body)
        {
            // The catalogue's answer wins. The prefix scan below is only reached when it has none.
            JujutsuCharacter character = JujutsuCharacters.ForBody(body);
            if (character != null)
            {
                return character;
            }

            string name = body.name;
            // The roster is walked in order and the first prefix that matches wins. Matching is
            // ordinal and case-sensitive on the GameObject name.
            foreach (JujutsuCharacter candidate in JujutsuCharacters.Roster())
            {
                if (candidate.GuideBodies == null)
                {
                    continue;
                }

                foreach (string prefix in candidate.GuideBodies)
                {
                    if (!string.IsNullOrEmpty(prefix) && name.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        // Books are cached per survivor, so a book is built once per
        // process. A book that throws or comes back empty is cached as
        // missing, so it is not rebuilt for every hover of every open.
        // Once content has loaded, a freshly built book is validated.
        private static GuideBook BookOf(JujutsuCharacter character)
        {
            // These returns happen before the cache, so a character without a Guide or Key is
            // never cached.
            if (character == null || character.Guide == null || string.IsNullOrEmpty(character.Key))
            {
                return null;
            }

            // A hit includes a cached null, which is returned as it stands.
            if (books.TryGetValue(character.Key, out GuideBook book))
            {
                return book;
            }

            try
            {
                // The builder's failures are logged here with the full exception rather than
                // through Report, so they do not count toward the failure budget or the Describe
                // counter.
                book = character.Guide();
                if (book == null)
                {
                    Plugin.Log.LogError(
                        "guide: book empty " +
                        "survivor=" + character.Key);
                }
            }
            catch (Exception exception)
            {
                book = null;
                Plugin.Log.LogError(
                    "guide: book failed " +
                    "survivor=" + character.Key + " " +
                    "ex=" + exception);
            }

            // The book is cached before validation, so Validate can overwrite the entry with null
            // if it drops every page.
            books[character.Key] = book;
            // Before content has loaded, the unvalidated book is cached and returned;
            // OnContentLoaded validates it later.
            if (book != null && contentLoaded)
            {
                book = Validate(character, book);
            }

            return book;
        }

        // When content has loaded, every book is built and validated; a
        // book cached before then is validated now.
        private static void OnContentLoaded()
        {
            try
            {
                // The flag is set first, so the BookOf calls below validate freshly built books
                // themselves.
                contentLoaded = true;
                foreach (JujutsuCharacter character in JujutsuCharacters.Roster())
                {
                    if (character.Guide == null || string.IsNullOrEmpty(character.Key))
                    {
                        continue;
                    }

                    // This has to be read before BookOf, because BookOf would cache the book and
                    // hide whether it was new.
                    bool cached = books.ContainsKey(character.Key);
                    GuideBook book = BookOf(character);
                    if (cached && book != null)
                    {
                        // The result is not needed here: a book emptied by Validate has already
                        // been replaced by null in the cache.
                        Validate(character, book);
                    }
                }
            }
            catch (Exception exception)
            {
                Report("book check", exception);
            }
        }

        // Checks a book once per survivor: bad or duplicate page ids,
        // text over its limits, and cards whose skill tokens name none of
        // the character's skills. Duplicate pages, stale cards and pages
        // left without a card are dropped, and a book with no page left
        // is cached as missing. The token set comes from the loaded
        // bodies, which do not change while the game runs.
        private static GuideBook Validate(JujutsuCharacter character, GuideBook book)
        {
            string who = character.Key;
            // A second call returns the book unchanged, whichever path reaches it.
            if (!validated.Add(who))
            {
                return book;
            }

            int problems = 0;
            int stale = 0;
            int pages = 0;
            int cards = 0;
            int longest = 0;
            // valid is null when no body was found. Then no card counts as stale and coverage is
            // logged as unchecked. sharedPage holds the reverse-technique tokens.
            HashSet<string> valid = SkillTokens(character, out HashSet<string> sharedPage);
            // named gathers the tokens taught by kept cards and moments. ids holds each
            // well-shaped page id the first time it is seen, including pages later dropped for
            // having no card, and moments are checked against it.
            HashSet<string> named = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);

            // Pages left without a card are dropped rather than shown
            // with an empty body.
            List<GuidePage> kept = new List<GuidePage>(book.Pages.Count);
            foreach (GuidePage page in book.Pages)
            {
                if (page == null)
                {
                    continue;
                }

                string name = page.Id ?? "null";
                // A page with a badly shaped id is warned about but kept. It never enters ids, so
                // repeats of a bad id are not caught, and a moment pointing at it draws a
                // missing-page warning. For example, intro.2@3 matches the shape but Intro does
                // not.
                if (!pageIdShape.IsMatch(name))
                {
                    problems++;
                    Plugin.Log.LogWarning(
                        "guide: bad id " +
                        "survivor=" + who + " " +
                        "page=" + name + " " +
                        "shape=[a-z0-9.]+(@n)");
                }
                else if (!ids.Add(name))
                {
                    problems++;
                    Plugin.Log.LogWarning(
                        "guide: duplicate id " +
                        "survivor=" + who + " " +
                        "page=" + name + " " +
                        "dropped=page");
                    // The first page with an id is kept and each later one is dropped.
                    continue;
                }

                // Card index 0 stands for the page itself in the warning.
                problems += Longer(who, name, 0, "title", page.Title, LongestTitle);

                GuideCard[] input = page.Cards ?? new GuideCard[0];
                // Too many cards is only warned about; no card is trimmed.
                if (input.Length > MostCards)
                {
                    problems++;
                    Plugin.Log.LogWarning(
                        "guide: over " +
                        "survivor=" + who + " " +
                        "page=" + name + " " +
                        "what=cards " +
                        "count=" + input.Length + " " +
                        "most=" + MostCards);
                }

                List<GuideCard> keep = new List<GuideCard>(input.Length);
                for (int i = 0; i < input.Length; i++)
                {
                    GuideCard card = input[i];
                    if (card == null)
                    {
                        continue;
                    }

                    // Stale cards are dropped before NoteTaught, so their tokens never count as
                    // covered.
                    if (Stale(card, valid))
                    {
                        stale++;
                        Plugin.Log.LogWarning(
                            "guide: stale card " +
                            "survivor=" + who + " " +
                            "page=" + name + " " +
                            "card=" + (i + 1) + " " +
                            "tokens=" + string.Join(",", card.Skills));
                        continue;
                    }

                    NoteTaught(card, named);
                    problems += CheckCard(who, name, i + 1, card, ref longest);
                    keep.Add(card);
                }

                // The array is replaced only when a null or stale card was dropped, or when Cards
                // was null, so page.Cards is never null after this point.
                if (keep.Count != input.Length || page.Cards == null)
                {
                    page.Cards = keep.ToArray();
                }

                // Example: a page whose only cards are stale ends with keep empty and is dropped,
                // without counting as a problem.
                if (page.Cards.Length == 0)
                {
                    Plugin.Log.LogWarning(
                        "guide: empty page " +
                        "survivor=" + who + " " +
                        "page=" + name + " " +
                        "dropped=page");
                    continue;
                }

                cards += page.Cards.Length;
                kept.Add(page);
            }

            // The list is changed in place, so anything already holding book.Pages sees the pruned
            // pages.
            if (kept.Count != book.Pages.Count)
            {
                book.Pages.Clear();
                book.Pages.AddRange(kept);
            }

            HashSet<string> moments = new HashSet<string>(StringComparer.Ordinal);
            List<GuideMoment> keptMoments = new List<GuideMoment>(book.Moments.Count);
            foreach (GuideMoment moment in book.Moments)
            {
                // Null moments and moments without a card are dropped silently and counted
                // nowhere.
                if (moment == null || moment.Card == null)
                {
                    continue;
                }

                string name = moment.Id ?? "null";
                // A null id, an id with a comma, or a repeated id counts as a problem, but the
                // moment is still kept.
                if (moment.Id == null || name.IndexOf(',') >= 0 || !moments.Add(name))
                {
                    problems++;
                    Plugin.Log.LogWarning(
                        "guide: bad moment id " +
                        "survivor=" + who + " " +
                        "moment=" + name);
                }

                // A stale moment is dropped, the same as a stale card on a page.
                if (Stale(moment.Card, valid))
                {
                    stale++;
                    Plugin.Log.LogWarning(
                        "guide: stale card " +
                        "survivor=" + who + " " +
                        "page=" + moment.PageId + " " +
                        "card=moment:" + name + " " +
                        "tokens=" + string.Join(",", moment.Card.Skills));
                    continue;
                }

                // A moment should point at a page the book keeps; one
                // that does not is a warning, not a drop.
                if (moment.PageId == null || !ids.Contains(moment.PageId))
                {
                    problems++;
                    Plugin.Log.LogWarning(
                        "guide: moment page missing " +
                        "survivor=" + who + " " +
                        "moment=" + name + " " +
                        "page=" + (moment.PageId ?? "null"));
                }

                NoteTaught(moment.Card, named);
                problems += CheckCard(who, "moment:" + name, 1, moment.Card, ref longest);
                keptMoments.Add(moment);
            }

            if (keptMoments.Count != book.Moments.Count)
            {
                book.Moments.Clear();
                book.Moments.AddRange(keptMoments);
            }

            // A skill token no card names is a skill the guide is silent
            // about; the reverse-technique skills count as covered by the
            // shared pages.
            int uncovered = 0;
            // Coverage is only checked when a token set exists.
            if (valid != null)
            {
                List<string> gaps = new List<string>(valid);
                // Sorting keeps the uncovered warnings in the same order from run to run.
                gaps.Sort(StringComparer.Ordinal);
                foreach (string token in gaps)
                {
                    if (!named.Contains(token) && !sharedPage.Contains(token))
                    {
                        uncovered++;
                        Plugin.Log.LogWarning(
                            "guide: uncovered " +
                            "survivor=" + who + " " +
                            "token=" + token);
                    }
                }
            }

            // over counts every problem, warnings included. dropped counts only stale cards, not
            // duplicate or empty pages or skipped moments.
            Plugin.Log.LogInfo(
                "guide: book " +
                "survivor=" + who + " " +
                "pages=" + book.Pages.Count + " " +
                "cards=" + cards + " " +
                "moments=" + book.Moments.Count + " " +
                "longestBody=" + longest + " " +
                "over=" + problems + " " +
                "dropped=" + stale + " " +
                "uncovered=" + (valid != null ? uncovered.ToString(CultureInfo.InvariantCulture) : "unchecked"));

            // An emptied book is cached as null, so For and the other callers get no book from now
            // on.
            if (book.Pages.Count == 0)
            {
                Plugin.Log.LogError(
                    "guide: book empty " +
                    "survivor=" + who);
                books[who] = null;
                return null;
            }

            return book;
        }

        private static int CheckCard(string who, string page, int index, GuideCard card, ref int longest)
        {
            // longest becomes the largest visible body length across the whole book, pages and
            // moments alike.
            int over = Longer(who, page, index, "title", card.Title, LongestTitle);

            int body = Visible(GuideText.Resolve(null, card.Text));
            longest = Math.Max(longest, body);
            if (body > LongestBody)
            {
                over++;
                Plugin.Log.LogWarning(
                    "guide: over " +
                    "survivor=" + who + " " +
                    "page=" + page + " " +
                    "card=" + index + " " +
                    "what=body " +
                    "length=" + body + " " +
                    "most=" + LongestBody);
            }

            over += Longer(who, page, index, "try", card.TryText, LongestTry);
            // A try with only its text or only its check is warned about but not added to over.
            if ((card.TryText == null) != (card.Try == null))
            {
                Plugin.Log.LogWarning(
                    "guide: try half-written " +
                    "survivor=" + who + " " +
                    "page=" + page + " " +
                    "card=" + index + " " +
                    "text=" + (card.TryText != null) + " " +
                    "check=" + (card.Try != null));
            }

            // Key caps beside a timeline count as over.
            int caps = card.Caps != null ? card.Caps.Length : 0;
            // With a timeline, any cap is over, so MostCaps only applies to cards without one.
            if (caps > 0 && card.Timeline != null)
            {
                over++;
                Plugin.Log.LogWarning(
                    "guide: over " +
                    "survivor=" + who + " " +
                    "page=" + page + " " +
                    "card=" + index + " " +
                    "what=caps beside timeline " +
                    "count=" + caps + " " +
                    "most=0");
            }
            else if (caps > MostCaps)
            {
                over++;
                Plugin.Log.LogWarning(
                    "guide: over " +
                    "survivor=" + who + " " +
                    "page=" + page + " " +
                    "card=" + index + " " +
                    "what=caps " +
                    "count=" + caps + " " +
                    "most=" + MostCaps);
            }

            // Marks and zones are counted only when the card has a timeline; a missing array
            // counts as zero.
            int marks = card.Timeline != null && card.Timeline.Marks != null ? card.Timeline.Marks.Length : 0;
            if (marks > MostMarks)
            {
                over++;
                Plugin.Log.LogWarning(
                    "guide: over " +
                    "survivor=" + who + " " +
                    "page=" + page + " " +
                    "card=" + index + " " +
                    "what=marks " +
                    "count=" + marks + " " +
                    "most=" + MostMarks);
            }

            int zones = card.Timeline != null && card.Timeline.Zones != null ? card.Timeline.Zones.Length : 0;
            if (zones > MostZones)
            {
                over++;
                Plugin.Log.LogWarning(
                    "guide: over " +
                    "survivor=" + who + " " +
                    "page=" + page + " " +
                    "card=" + index + " " +
                    "what=zones " +
                    "count=" + zones + " " +
                    "most=" + MostZones);
            }

            return over;
        }

        private static int Longer(string who, string page, int card, string what, string text, int most)
        {
            // The text is resolved first and then measured with Visible, so markup does not count
            // toward the limit.
            int size = Visible(GuideText.Resolve(null, text));
            if (size <= most)
            {
                return 0;
            }

            Plugin.Log.LogWarning(
                "guide: over " +
                "survivor=" + who + " " +
                "page=" + page + " " +
                "card=" + card + " " +
                "what=" + what + " " +
                "length=" + size + " " +
                "most=" + most);
            return 1;
        }

        // The length a player reads: whatever sits between pointed
        // brackets is markup, not text.
        private static int Visible(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            // Example: <b>Hit</b> it counts H, i, t, space, i, t for 6. A > outside a tag counts
            // as text, and a < that is never closed hides everything after it.
            int count = 0;
            bool tag = false;
            foreach (char c in text)
            {
                if (c == '<')
                {
                    tag = true;
                }
                else if (c == '>' && tag)
                {
                    tag = false;
                }
                else if (!tag)
                {
                    count++;
                }
            }

            return count;
        }

        // A card whose every skill token is one the survivor's bodies do
        // not list teaches a skill the character no longer has. Without a
        // token list, or a card without tokens, nothing is stale.
        private static bool Stale(GuideCard card, HashSet<string> tokens)
        {
            // With no token set, or a card naming no tokens, nothing is stale.
            if (tokens == null || card.Skills == null || card.Skills.Length == 0)
            {
                return false;
            }

            // Example: Skills A and B, with only B in tokens, is not stale. Empty entries never
            // keep a card alive, so a card listing only empty strings is stale.
            foreach (string token in card.Skills)
            {
                if (!string.IsNullOrEmpty(token) && tokens.Contains(token))
                {
                    return false;
                }
            }

            return true;
        }

        // Records the skill tokens a card names as covered.
        private static void NoteTaught(GuideCard card, HashSet<string> named)
        {
            if (card.Skills == null)
            {
                return;
            }

            foreach (string token in card.Skills)
            {
                if (!string.IsNullOrEmpty(token))
                {
                    named.Add(token);
                }
            }
        }

        private static HashSet<string> SkillTokens(
            JujutsuCharacter character,
            out HashSet<string> sharedPage)
        {
            // sharedPage is always set, even on the null return, so Validate can read it without a
            // check.
            sharedPage = new HashSet<string>(StringComparer.Ordinal);
            List<GameObject> bodies = new List<GameObject>();
            if (character.Survivor && character.Survivor.bodyPrefab)
            {
                bodies.Add(character.Survivor.bodyPrefab);
            }

            // Extra bodies come from the catalogue by the same name-prefix rule Owner uses.
            if (character.GuideBodies != null && character.GuideBodies.Length > 0)
            {
                foreach (GameObject body in BodyCatalog.allBodyPrefabs)
                {
                    // Contains keeps the survivor's own prefab from being added twice when a
                    // prefix also matches it.
                    if (!body || bodies.Contains(body))
                    {
                        continue;
                    }

                    foreach (string prefix in character.GuideBodies)
                    {
                        if (!string.IsNullOrEmpty(prefix) && body.name.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            bodies.Add(body);
                            break;
                        }
                    }
                }
            }

            if (bodies.Count == 0)
            {
                Plugin.Log.LogWarning(
                    "guide: skills unchecked " +
                    "survivor=" + character.Key + " " +
                    "reason=no body prefab");
                return null;
            }

            HashSet<string> tokens = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject body in bodies)
            {
                // Tokens come from every variant in each skill family, not only the default one.
                foreach (GenericSkill generic in body.GetComponents<GenericSkill>())
                {
                    SkillFamily family = generic ? generic.skillFamily : null;
                    if (!family || family.variants == null)
                    {
                        continue;
                    }

                    foreach (SkillFamily.Variant variant in family.variants)
                    {
                        SkillDef skill = variant.skillDef;
                        if (skill && !string.IsNullOrEmpty(skill.skillNameToken))
                        {
                            tokens.Add(skill.skillNameToken);
                            // Reverse-technique tokens also stay in tokens, so a card naming them
                            // is not stale. They only take part in the coverage check.
                            if (skill is Components.JujutsuReverseSkillDef)
                            {
                                sharedPage.Add(skill.skillNameToken);
                            }
                        }
                    }
                }
            }

            return tokens;
        }

        // Logs a callback's failure once and retires its where.
        private static void Retire(string where, Exception exception)
        {
            try
            {
                // Add returns false for a where that is already retired, so a second failure there
                // is not logged again.
                if (!retired.Add(where ?? string.Empty))
                {
                    return;
                }

                Plugin.Log.LogError(
                    "guide: retired " +
                    "where=" + where + " " +
                    "ex=" + Describe(exception));
            }
            catch (Exception)
            {
            }
        }

        private static string Describe(Exception exception)
        {
            // The counter rises before the null check, so a null exception also uses up one of the
            // full reports.
            reportsLogged++;
            if (exception == null)
            {
                return "null";
            }

            // Example: the fourth description on, an exception prints only as its type name, a
            // colon and its message, without a stack trace.
            return reportsLogged <= FullReports
                ? exception.ToString()
                : exception.GetType().Name + ": " + exception.Message;
        }

        private static string WhereOfWhen(GuidePage page)
        {
            // The string is built the first time a page object is seen; pages with the same Id
            // produce the same string and so share a retirement.
            if (!whenWhere.TryGetValue(page, out string where))
            {
                where = (page.Id ?? "null") + " part=When";
                whenWhere[page] = where;
            }

            return where;
        }

        private static void CollectCard(GuideCard card, HashSet<char> seen)
        {
            if (card == null)
            {
                return;
            }

            Collect(GuideText.Resolve(null, card.Title), seen);
            Collect(GuideText.Resolve(null, card.Text), seen);
            Collect(GuideText.Resolve(null, card.TryText), seen);
            if (card.Caps != null)
            {
                foreach (GuideCap cap in card.Caps)
                {
                    Collect(GuideText.Resolve(null, cap.Caption), seen);
                    Collect(GuideText.Resolve(null, cap.Literal), seen);
                }
            }

            if (card.Timeline != null)
            {
                foreach (GuideMark mark in card.Timeline.Marks ?? new GuideMark[0])
                {
                    Collect(GuideText.Resolve(null, mark.Label), seen);
                }

                foreach (GuideZone zone in card.Timeline.Zones ?? new GuideZone[0])
                {
                    Collect(GuideText.Resolve(null, zone.Label), seen);
                }
            }
        }

        /// <summary>
        /// The markup rule matches Visible, so characters inside angle brackets are never checked
        /// against the font.
        /// </summary>
        private static void Collect(string text, HashSet<char> seen)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            bool tag = false;
            foreach (char c in text)
            {
                if (c == '<')
                {
                    tag = true;
                }
                else if (c == '>' && tag)
                {
                    tag = false;
                }
                else if (!tag)
                {
                    seen.Add(c);
                }
            }
        }

        // One survivor's book as text in the log, with the default keys;
        // returns the number of lines written.
        private static int Dump(JujutsuCharacter character)
        {
            // Lines go to the plugin's log source as info lines, not to the console.
            ManualLogSource sink = Plugin.Log.Source;
            GuideBook book = BookOf(character);
            if (book == null)
            {
                sink.LogInfo("guide: dump survivor=" + character.Key + " book=none");
                // The book=none line counts as the one line written.
                return 1;
            }

            int lines = 0;

            // write counts each line it logs. It is handed to DumpCard as an Action, so card lines
            // are counted too.
            void write(string text)
            {
                sink.LogInfo(text);
                lines++;
            }

            write(
                "guide: dump survivor=" + character.Key + " " +
                "pages=" + book.Pages.Count + " " +
                "moments=" + book.Moments.Count);

            for (int i = 0; i < book.Pages.Count; i++)
            {
                GuidePage page = book.Pages[i];
                if (page == null)
                {
                    continue;
                }

                // When is never evaluated here; a page that has one is only marked conditional.
                // Pages are numbered from 1 in their stored order, after pruning if validation has
                // run.
                write("  page " + (i + 1) + " id=" + page.Id + " " +
                   "title=\"" + GuideText.Resolve(null, page.Title) + "\"" +
                   (page.When != null ? " when=conditional" : string.Empty));
                GuideCard[] cards = page.Cards ?? new GuideCard[0];
                for (int j = 0; j < cards.Length; j++)
                {
                    DumpCard(cards[j], "    card " + (j + 1), write);
                }
            }

            // Moments follow all pages; null ones are skipped and not counted.
            foreach (GuideMoment moment in book.Moments)
            {
                if (moment != null)
                {
                    DumpCard(
                        moment.Card,
                        "  moment id=" + moment.Id + " page=" + moment.PageId,
                        write);
                }
            }

            return lines;
        }

        private static void DumpCard(GuideCard card, string head, Action<string> line)
        {
            if (card == null)
            {
                line(head + " (null)");
                return;
            }

            // The head line shows the resolved title, plus the target, skill tokens and a live
            // flag only when set.
            line(head + " title=\"" + GuideText.Resolve(null, card.Title) + "\"" +
                 (card.Target != null ? " target=" + card.Target.Name : string.Empty) +
                 (card.Skills != null && card.Skills.Length > 0 ? " skills=" + string.Join(",", card.Skills) : string.Empty) +
                 (card.Live != null ? " live=yes" : string.Empty));
            if (!string.IsNullOrEmpty(card.Text))
            {
                line("      text: " + GuideText.Resolve(null, card.Text));
            }

            if (card.Caps != null && card.Caps.Length > 0)
            {
                line("      keys: " + Caps(card.Caps));
            }

            if (card.Timeline != null)
            {
                line("      timeline: " + Timeline(card.Timeline));
            }

            if (!string.IsNullOrEmpty(card.TryText))
            {
                // (no check) marks try text that has no Try callback behind it.
                line("      try: " + GuideText.Resolve(null, card.TryText) +
                     (card.Try == null ? " (no check)" : string.Empty));
            }
        }

        private static string Caps(GuideCap[] caps)
        {
            System.Text.StringBuilder shown = new System.Text.StringBuilder();
            foreach (GuideCap cap in caps)
            {
                // Before is the link to the previous cap. Example: caps with the default link, the
                // default link, and Then give A, B then C. A Then, Plus or Or on the first cap
                // still adds its word at the start.
                switch (cap.Before)
                {
                    case GuideLink.Then:
                        shown.Append(" then ");
                        break;
                    case GuideLink.Plus:
                        shown.Append(" + ");
                        break;
                    case GuideLink.Or:
                        shown.Append(" or ");
                        break;
                    default:
                        if (shown.Length > 0)
                        {
                            shown.Append(", ");
                        }
                        break;
                }

                // A literal cap prints its resolved text in quotes; any other cap prints its
                // gesture followed by the key label.
                shown.Append(cap.Key != GuideKey.Literal
                    ? cap.Gesture + " " + GuideText.Label(null, cap.Key)
                    : "\"" + GuideText.Resolve(null, cap.Literal) + "\"");
                if (!string.IsNullOrEmpty(cap.Caption))
                {
                    shown.Append(" (").Append(GuideText.Resolve(null, cap.Caption)).Append(')');
                }
            }

            return shown.ToString();
        }

        private static string Timeline(GuideTimeline timeline)
        {
            System.Text.StringBuilder shown = new System.Text.StringBuilder();
            // The result reads as hold, the key label, over and the length, then a bar-separated
            // entry for each mark and each zone. Zone starts go through Number and ends through
            // Seconds, and a warn zone gets (warn).
            shown.Append("hold ").Append(GuideText.Label(null, timeline.Key)).Append(" over ")
                 .Append(GuideText.Seconds(timeline.Length));
            foreach (GuideMark mark in timeline.Marks ?? new GuideMark[0])
            {
                shown.Append(" | ").Append(GuideText.Seconds(mark.At)).Append(' ')
                     .Append(GuideText.Resolve(null, mark.Label));
            }

            foreach (GuideZone zone in timeline.Zones ?? new GuideZone[0])
            {
                shown.Append(" | ").Append(GuideText.Number(zone.From)).Append('-')
                     .Append(GuideText.Seconds(zone.To)).Append(' ')
                     .Append(GuideText.Resolve(null, zone.Label))
                     .Append(zone.Warn ? " (warn)" : string.Empty);
            }

            return shown.ToString();
        }
    }
}
