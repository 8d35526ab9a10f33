using System;
using System.Collections.Generic;
using System.Globalization;
using GojoSatoruMod.Content;
using GojoSatoruMod.Visuals;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Console = RoR2.Console;

namespace GojoSatoruMod.Components
{
    // Stand-ins are an observation tool and nothing else. Only your own domain
    // takes them, they exist for the local viewer only, and a release on the
    // cast ends them with it.
    internal static class DomainCutIn
    {
        // The most strips ever shown at once, yours included.
        internal const int MaximumStrips = 4;

        // The fewest strips the console command arms.
        internal const int BystanderMinimum = 2;

        // How long an ended cast stays as a candidate for a strip. A strip is
        // always built around a cast that did something, so only those are kept.
        internal const float RecentKeep = 4f;

        // A cast whose timed sequence ended no later than this short of its
        // resolution is called outrun.
        internal const float OutranSlack = 0.25f;

        // How long past the resolution a cast may stay open before it is
        // declared dead and released.
        internal const float DeadlinePastSeal = 1.5f;

        // A cast that starts within this much of the anchor's resolution is
        // not filmed alongside it.
        internal const float MinShow = 0.6f;

        // How long a sealed cast is still found as its body's own cast.
        internal const float OwnSealOut = 0.23f;

        // How quickly an observer's strip is dragged back to its body's facing.
        internal const float FacingFollow = 0.1f;

        // How far apart stand-ins are built, each a beat behind the last.
        internal const float StandInStep = 0.5f;

        private const string CommandName = "jjk_domain_panels";

        private const string CommandHelp = "Arms stand-in casters for your next domain: " +
            "'jjk_domain_panels [2-4]' (default 3) shows that many strips of you, " +
            "filmed from other sides. Local only.";

        // Where the stand-in strips look from, as offsets from ahead. Never
        // ahead itself: that strip would be the first one's picture.
        internal static readonly float[] StandInSides = { 25f, -25f, 45f };

        private static bool installed;
        private static int armedStandIns;

        private static readonly List<DomainCast> live = new List<DomainCast>(8);
        private static readonly List<DomainCast> recent = new List<DomainCast>(8);
        private static readonly List<DomainCast> scratch = new List<DomainCast>(8);
        private static readonly List<DomainCast> others = new List<DomainCast>(8);
        private static readonly Comparison<DomainCast> ByAnnounce = Earlier;
        private static int sweptFrame = -1;
        internal static int LiveCount => live.Count;

        internal static void Initialize()
        {
            // Hooks and the console command are added once per process and never removed.
            if (installed)
            {
                return;
            }

            installed = true;
            On.RoR2.UI.HUD.Awake += OnHudAwake;
            // HUDs that woke before the hook existed would otherwise never get a view.
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                AttachGuarded(hud);
            }

            Run.onRunDestroyGlobal += OnRunDestroy;
            SceneManager.activeSceneChanged += OnSceneChanged;
            MahoragaConsole.AddCommand(CommandName, Command, CommandHelp, ConVarFlags.None);
            Plugin.Log.LogInfo("domain panel: installed hooks=HUD.Awake,runDestroy,sceneChanged " +
                "console=" + CommandName);
        }

        private static void OnHudAwake(On.RoR2.UI.HUD.orig_Awake original, HUD self)
        {
            // The original runs first so the view attaches to a fully awake HUD.
            original(self);
            AttachGuarded(self);
        }

        // A view that cannot be built costs the cast its strip; it must never
        // cost the cast, the other views, or the reads, on any machine.
        private static void AttachGuarded(HUD hud)
        {
            if (!hud)
            {
                return;
            }

            try
            {
                DomainPanelView.Attach(hud);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("domain panel: view not built hud=" + hud.name +
                    " panels=off ex=" + exception);
            }
        }

        private static void OnRunDestroy(Run run)
        {
            ReleaseEverything("runEnd");
            // Release moves finished casts into recent, so recent is cleared only after everything
            // is released.
            recent.Clear();
            DomainLensPool.DisposeAll("runEnd");
        }

        private static void OnSceneChanged(Scene went, Scene arrived)
        {
            // A scene change ends every cast, so the panels restore here
            // instead of leaking until the next local clear.
            ReleaseEverything("scene");
            // Unlike a run end, recent survives a scene change and the lens pool only drops its
            // textures.
            DomainLensPool.ReleaseTextures("scene");
        }

        private static void ReleaseEverything(string cause)
        {
            scratch.Clear();
            // Release removes the cast from live through Retire, so the loop runs over a copy.
            scratch.AddRange(live);
            for (int i = 0; i < scratch.Count; i++)
            {
                try
                {
                    scratch[i].Release(cause);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("domain panel: release threw cause=" + cause + " ex=" + exception);
                }
            }

            scratch.Clear();
            // Cleared even if a release threw before it could retire itself.
            live.Clear();
        }

        internal static DomainCast Announce(
            CharacterBody body,
            DomainShotRow row,
            float sealAt,
            bool isAuthority)
        {
            if (!body)
            {
                Plugin.Log.LogWarning("domain panel: announce refused caster=none row=" +
                    (row != null ? row.Name : "none") + " authority=" + isAuthority);
                return null;
            }

            DomainCast cast = null;
            try
            {
                // One live strip per body. A restart supersedes the older
                // strip; a strip never covers two casts of the same man.
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    DomainCast other = live[i];
                    if (!other.StandIn && other.Body == body)
                    {
                        other.Release("replaced");
                    }
                }

                cast = new DomainCast(body, row, sealAt, isAuthority);
                live.Add(cast);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("domain panel: announce failed caster=" + Name(body) + " ex=" + exception);
                if (cast == null)
                {
                    try
                    {
                        // A cast nobody can see is still a cast; the end that
                        // broke above is what costs the strip, not the cast.
                        cast = new DomainCast(body, row, sealAt, isAuthority);
                    }
                    catch (Exception)
                    {
                        cast = null;
                    }
                }
            }

            if (cast == null)
            {
                return null;
            }

            // Everything below is observation and control of the local screen
            // and camera. None of it may unwind the strip just built.
            try
            {
                // Needs a shot row and a player's cast; a non-pageable cast is never an anchor and
                // never collected.
                cast.SetPageable(row != null && IsPageable(body));
                if (isAuthority)
                {
                    cast.Hold = DomainControlHold.Push(body);
                }

                bool localViewer = IsLocalViewer(body);
                // Consumed only by a domain the local viewer opens.
                if (armedStandIns > 0 & localViewer && row != null)
                {
                    cast.StandInsDue = armedStandIns;
                    Plugin.Log.LogInfo("domain panel: stand-ins scheduled caster=" + Name(body) +
                        " count=" + armedStandIns);
                    armedStandIns = 0;
                }

                Vector3 ahead = cast.Ahead;
                Plugin.Log.LogInfo("domain panel: announce caster=" + Name(body) +
                    " row=" + (row != null ? row.Name : "none") +
                    " serial=" + cast.Serial +
                    " sealAt=" + Age(sealAt) +
                    " authority=" + isAuthority +
                    " localViewer=" + localViewer +
                    " pageable=" + cast.Pageable +
                    " standIn=False" +
                    " live=" + live.Count +
                    " facing=(" + F(ahead.x) + ", " + F(ahead.z) + ")");
                // Reported at most once per process; the flag is never reset.
                if (isAuthority && localViewer && !reportedNoView &&
                    !DomainPanelView.AnyViewFor(body))
                {
                    reportedNoView = true;
                    Plugin.Log.LogInfo("domain panel: no view viewer=" + Name(body) + " panels=off");
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("domain panel: announce bookkeeping threw caster=" +
                    Name(body) + " ex=" + exception);
            }

            return cast;
        }

        private static bool reportedNoView;

        // The body's own open cast, if one is open — where any caller that has
        // a body in hand but not the record finds it.
        internal static DomainCast Find(CharacterBody body)
        {
            if (!body)
            {
                return null;
            }

            // Walks newest first, so the latest open cast of the body wins.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                DomainCast cast = live[i];
                if (!cast.StandIn && !cast.Released && cast.Body == body)
                {
                    // A sealed strip stops counting almost at once.
                    if (!cast.Sealed || Time.time < cast.SealedAt + OwnSealOut)
                    {
                        return cast;
                    }
                }
            }

            return null;
        }

        // Every cast that should be filmed while `anchor`'s strip is up,
        // together with the count of every cast that was overlapping it —
        // anchor's own included. `into` always contains anchor and is capped
        // at MaximumStrips.
        internal static int Strips(DomainCast anchor, List<DomainCast> into)
        {
            if (into == null)
            {
                return 0;
            }

            into.Clear();
            if (anchor == null)
            {
                return 0;
            }

            others.Clear();

            // Only live and recently ended casts are filmed at all.
            float latestStart = anchor.StartedAt + anchor.SealAt - MinShow;
            Collect(live, anchor, latestStart);
            Collect(recent, anchor, latestStart);
            others.Sort(ByAnnounce);

            // Counts every overlapping cast, even those over the cap. Six others give 7 here while
            // into holds only 4.
            int heard = 1 + others.Count;
            into.Add(anchor);
            // The others are sorted by announce, so the earliest ones fill the free slots.
            for (int i = 0; i < others.Count && into.Count < MaximumStrips; i++)
            {
                into.Add(others[i]);
            }

            // Sorted again so the anchor sits in announce order among its strips.
            into.Sort(ByAnnounce);
            others.Clear();
            return heard;
        }

        // The casts worth paging to right now: the strips around the earliest
        // open, pageable cast.
        internal static int PageStrips(List<DomainCast> into)
        {
            if (into == null)
            {
                return 0;
            }

            into.Clear();

            DomainCast anchor = null;
            for (int i = 0; i < live.Count; i++)
            {
                DomainCast cast = live[i];
                // An anchor must be open and pageable; sealed casts may still be collected around
                // it.
                if (cast.Sealed || cast.Released || !cast.Pageable)
                {
                    continue;
                }

                if (anchor == null || Earlier(cast, anchor) < 0)
                {
                    anchor = cast;
                }
            }

            if (anchor == null)
            {
                return 0;
            }

            return Strips(anchor, into);
        }

        private static void Collect(List<DomainCast> from, DomainCast anchor, float latestStart)
        {
            for (int i = 0; i < from.Count; i++)
            {
                DomainCast cast = from[i];
                // Interrupted casts are never filmed, whether live or recent.
                if (cast == anchor || !cast.Pageable || cast.Outcome == DomainCastOutcome.Interrupted)
                {
                    continue;
                }

                // Another cast of the anchor's own body is left out; its
                // stand-ins are not.
                if (!cast.StandIn && cast.Body == anchor.Body)
                {
                    continue;
                }

                // Started too late to be read before the anchor resolves.
                if (cast.StartedAt > latestStart)
                {
                    continue;
                }

                // Ended before the anchor began: no honest reaction to the
                // anchor is visible in its strip.
                if (cast.EndOfCast < anchor.StartedAt)
                {
                    continue;
                }

                // A cast found in both lists is still one strip, not two.
                if (others.Contains(cast))
                {
                    continue;
                }

                others.Add(cast);
            }
        }

        private static int Earlier(DomainCast a, DomainCast b)
        {
            int order = a.StartedAt.CompareTo(b.StartedAt);
            // Serial breaks ties, since casts made in the same frame share Time.time.
            return order != 0 ? order : a.Serial.CompareTo(b.Serial);
        }

        // Once per frame, before anything reads the set; a second call in the
        // same frame does nothing.
        internal static void Sweep()
        {
            if (sweptFrame == Time.frameCount)
            {
                return;
            }

            sweptFrame = Time.frameCount;
            float now = Time.time;
            float delta = Time.deltaTime;

            // Releasing mutates the set, so release from a copy.
            scratch.Clear();
            scratch.AddRange(live);
            for (int i = 0; i < scratch.Count; i++)
            {
                DomainCast cast = scratch[i];
                if (cast.Released)
                {
                    continue;
                }

                try
                {
                    if (!cast.Body)
                    {
                        cast.Release("bodyGone");
                        continue;
                    }

                    // Backstop for a cast nothing else released.
                    if (now > cast.Deadline)
                    {
                        cast.Release("expired");
                        continue;
                    }

                    cast.Follow(delta);
                    // One stand-in a beat behind the last thing built —
                    // the cast's own announce, or the stand-in made a
                    // moment ago. A sealed cast gets no more.
                    if (!cast.StandIn && cast.StandInsMade < cast.StandInsDue && !cast.Sealed &&
                        now >= cast.StartedAt + StandInStep * (cast.StandInsMade + 1) &&
                        cast.StandInsMade < StandInSides.Length)
                    {
                        DomainCast extra = cast.MakeStandIn();
                        // Appended to live, not to the copy, so it is first visited next frame.
                        live.Add(extra);
                        Plugin.Log.LogInfo("domain panel: announce caster=" + Name(extra.Body) +
                            " row=" + extra.Row.Name +
                            " serial=" + extra.Serial +
                            " sealAt=" + Age(extra.SealAt) +
                            " authority=True" +
                            " localViewer=True" +
                            " pageable=True" +
                            " standIn=True" +
                            " live=" + live.Count +
                            " facing=(" + F(extra.Ahead.x) + ", " + F(extra.Ahead.z) + ")");
                    }
                }
                catch (Exception exception)
                {
                    // No more stand-ins this cast rather than the loop
                    // revisiting this throw every frame.
                    cast.StandInsDue = cast.StandInsMade;
                    Plugin.Log.LogWarning("domain panel: sweep threw caster=" + Name(cast.Body) +
                        " serial=" + cast.Serial + " ex=" + exception);
                }
            }

            scratch.Clear();

            // An ended cast stays a valid page target only for a little while,
            // or a panel that opened a beat late would have nothing to show.
            for (int i = recent.Count - 1; i >= 0; i--)
            {
                // Kept RecentKeep seconds after ending. A cast ended at 20 is dropped after 24,
                // and an end time ahead of the clock is dropped too.
                if (now > recent[i].EndedAt + RecentKeep || recent[i].EndedAt > now)
                {
                    recent.RemoveAt(i);
                }
            }

            DomainLensPool.Prewarm();
        }

        internal static void Retire(DomainCast record)
        {
            live.Remove(record);
            // Recent holds each finished, non-interrupted cast at most once.
            if (record.Outcome != DomainCastOutcome.Interrupted && !recent.Contains(record))
            {
                recent.Add(record);
            }
        }

        // Player casts are pageable: a mastered body when a player controls
        // it, otherwise a body on the player team.
        private static bool IsPageable(CharacterBody body)
        {
            // A mastered body counts only when a player controls it; the team is checked only
            // without a master.
            if (body.master)
            {
                return body.isPlayerControlled;
            }

            return body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player;
        }

        private static bool IsLocalViewer(CharacterBody body)
        {
            IReadOnlyList<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
            for (int i = 0; i < users.Count; i++)
            {
                if (users[i] != null && users[i].cachedBody == body)
                {
                    return true;
                }
            }

            return false;
        }

        // The flat direction the body is facing: its character direction,
        // else its own transform, folded onto the ground.
        internal static Vector3 FlatFacing(CharacterBody body)
        {
            if (body)
            {
                CharacterDirection direction = body.characterDirection;
                if (direction)
                {
                    Vector3 flat = direction.forward;
                    flat.y = 0f;
                    // A near-zero ground vector cannot be normalized, so the next source is tried.
                    if (flat.sqrMagnitude > 0.0001f)
                    {
                        return flat.normalized;
                    }
                }

                Vector3 forward = body.transform.forward;
                forward.y = 0f;
                if (forward.sqrMagnitude > 0.0001f)
                {
                    return forward.normalized;
                }
            }

            // The world forward is used when the body gives no usable ground direction.
            return Vector3.forward;
        }

        // The only way a stand-in request exists. The value is an absolute
        // strip count for the next domain opened, clamped to 2-4, so two runs
        // of it answer the same. Counted once where the domain opens.
        private static void Command(ConCommandArgs args)
        {
            int count = 3;
            if (args.Count > 0 &&
                !int.TryParse(args[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            {
                Debug.Log("jjk_domain_panels: give a strip count from 2 to 4 (default 3).");
                return;
            }

            count = Mathf.Clamp(count, BystanderMinimum, MaximumStrips);
            armedStandIns = count - 1;
            // Console output and the mod log.
            Debug.Log(CommandName + ": your next domain shows " + count +
                " strips (" + armedStandIns + " stand-ins of you).");
            Plugin.Log.LogInfo("domain panel: stand-ins armed count=" + armedStandIns + " by=console");
        }

        internal static string LiveList()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder("[");
            for (int i = 0; i < live.Count; i++)
            {
                if (i > 0)
                {
                    text.Append(", ");
                }

                text.Append(Name(live[i].Body)).Append('#').Append(live[i].Serial);
            }

            return text.Append(']').ToString();
        }

        internal static string Name(CharacterBody body)
        {
            return body ? body.name : "gone";
        }

        internal static string F(float value)
        {
            // Invariant culture so log numbers always use '.' whatever the machine's locale.
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static string Age(float seconds)
        {
            return seconds.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }
}
