/*
 * Guide content held as plain data and put together by chained calls. A book holds pages and
 * one-off moments, a page holds cards, and a card holds its text or a function that builds text
 * from a context, its key caps, an optional timeline, the hud part it points at and an optional
 * thing to try. The two structs' builders copy the value and return the copy. The classes'
 * builders change the instance they are called on and return it. So a card or page object shared
 * between two places changes in both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Guide
{
    /// <summary>One key cap in a card's row: a bind and the gesture made with it, or plain words.</summary>
    internal struct GuideCap
    {
        internal GuideKey Key;
        internal GuideGesture Gesture;
        /// <summary>
        /// Set only through After and the Then, Plus and Or properties; the factories below leave
        /// it at the enum's default value.
        /// </summary>
        internal GuideLink Before; // how this relates to the cap before it (rows after the first)
        internal string Caption;   // overrides the bind's own readout name
        internal string Literal;   // Words only

        /// <summary>
        /// Each factory sets only Key and Gesture, so Before, Caption and Literal keep their
        /// defaults. Words sets Key to GuideKey.Literal and leaves Gesture at its default.
        /// </summary>
        internal static GuideCap Tap(GuideKey key) { return new GuideCap { Key = key, Gesture = GuideGesture.Tap }; }
        internal static GuideCap Hold(GuideKey key) { return new GuideCap { Key = key, Gesture = GuideGesture.Hold }; }
        internal static GuideCap Release(GuideKey key) { return new GuideCap { Key = key, Gesture = GuideGesture.Release }; }
        internal static GuideCap Twice(GuideKey key) { return new GuideCap { Key = key, Gesture = GuideGesture.Twice }; }
        internal static GuideCap Again(GuideKey key) { return new GuideCap { Key = key, Gesture = GuideGesture.Again }; }
        internal static GuideCap Dead(GuideKey key) { return new GuideCap { Key = key, Gesture = GuideGesture.Dead }; }
        internal static GuideCap Words(string text) { return new GuideCap { Key = GuideKey.Literal, Literal = text }; }

        /// <summary>
        /// GuideCap is a struct, so c is a copy of this and the original is left untouched. For
        /// example, Hold(k).Then.Labelled("x") makes three values in turn, and only the last one
        /// carries both Before = Then and Caption = "x".
        /// </summary>
        internal GuideCap After(GuideLink link) { GuideCap c = this; c.Before = link; return c; }
        /// <summary>
        /// These are properties rather than methods, so a row reads like words, for example Tap(a)
        /// followed by Hold(b).Plus.
        /// </summary>
        internal GuideCap Then { get { return After(GuideLink.Then); } }
        internal GuideCap Plus { get { return After(GuideLink.Plus); } }
        internal GuideCap Or { get { return After(GuideLink.Or); } }
        internal GuideCap Labelled(string caption) { GuideCap c = this; c.Caption = caption; return c; }
    }

    /// <summary>A number on the timeline's own axis.</summary>
    internal struct GuideMark
    {
        internal float At;
        internal string Label;
        internal GuideMark(float at, string label) { At = at; Label = label; }
    }

    /// <summary>A stretch of the timeline, coloured, with the thing that is true while it lasts.</summary>
    internal struct GuideZone
    {
        internal float From;
        internal float To;
        internal string Label;
        internal bool Warn;
        internal GuideZone(float from, float to, string label, bool warn)
        {
            From = from; To = to; Label = label; Warn = warn;
        }
    }

    /// <summary>A window of time with numbers on it, drawn as a bar.</summary>
    internal sealed class GuideTimeline
    {
        internal GuideKey Key;
        internal float Length;
        /// <summary>
        /// Marks and Zones start as empty arrays rather than null, so a timeline with nothing on it
        /// still has two arrays of length zero.
        /// </summary>
        internal GuideMark[] Marks = new GuideMark[0];
        internal GuideZone[] Zones = new GuideZone[0];
    }

    /// <summary>The part of the hud a card points at.</summary>
    internal sealed class GuideTarget
    {
        /// <summary>
        /// These are single shared instances because GuideTarget is a class. Changing a field on
        /// one of them changes it for every card that points at it.
        /// </summary>
        internal static readonly GuideTarget Corner = new GuideTarget { Kind = GuideTargetKind.Corner };
        internal static readonly GuideTarget Equipment = new GuideTarget { Kind = GuideTargetKind.Equipment };
        internal static readonly GuideTarget Sprint = new GuideTarget { Kind = GuideTargetKind.Sprint };
        internal static readonly GuideTarget StripAll = new GuideTarget { Kind = GuideTargetKind.StripAll };
        internal static readonly GuideTarget Stance = new GuideTarget { Kind = GuideTargetKind.Stance };
        internal static readonly GuideTarget Health = new GuideTarget { Kind = GuideTargetKind.Health };
        internal static readonly GuideTarget Level = new GuideTarget { Kind = GuideTargetKind.Level };
        internal static readonly GuideTarget ChantCaption = new GuideTarget { Kind = GuideTargetKind.ChantCaption };
        internal static readonly GuideTarget Mahoraga = new GuideTarget { Kind = GuideTargetKind.Mahoraga };

        internal GuideTargetKind Kind;
        /// <summary>
        /// Which of Slot, Bind, Part and Id means anything depends on Kind. Name reads only the
        /// field that matches Kind.
        /// </summary>
        internal RoR2.SkillSlot Slot;
        internal GuideKey Bind;                 // only with Strip
        internal GuideBarPart Part;             // only with Energy
        internal Func<RoR2.BuffDef> Buff;
        internal string Id;

        /// <summary>
        /// Unlike the shared instances above, each of these factories builds a new object on every
        /// call. Energy() with no argument points at GuideBarPart.Whole.
        /// </summary>
        internal static GuideTarget Skill(RoR2.SkillSlot slot) { return new GuideTarget { Kind = GuideTargetKind.Skill, Slot = slot }; }
        internal static GuideTarget Strip(GuideKey bind) { return new GuideTarget { Kind = GuideTargetKind.Strip, Bind = bind }; }
        internal static GuideTarget Energy(GuideBarPart part = GuideBarPart.Whole) { return new GuideTarget { Kind = GuideTargetKind.Energy, Part = part }; }
        internal static GuideTarget BuffIcon(string id, Func<RoR2.BuffDef> buff) { return new GuideTarget { Kind = GuideTargetKind.Buff, Id = id, Buff = buff }; }
        internal static GuideTarget Registered(string id) { return new GuideTarget { Kind = GuideTargetKind.Registered, Id = id }; }

        // A readable name for the target: its kind, plus the slot, bind, part or id that tells it apart.
        internal string Name
        {
            get
            {
                switch (Kind)
                {
                    // The enum's ToString gives the suffix, so Skill(SkillSlot.Primary).Name is
                    // "skill.Primary". The default branch gives a kind with no extra field its
                    // lowercased name, so Corner gives "corner".
                    case GuideTargetKind.Skill: return "skill." + Slot;
                    case GuideTargetKind.Strip: return "strip." + Bind;
                    case GuideTargetKind.Energy: return "energy." + Part;
                    case GuideTargetKind.Buff: return "buff." + Id;
                    case GuideTargetKind.Registered: return "own." + Id;
                    default: return Kind.ToString().ToLowerInvariant();
                }
            }
        }
    }

    /// <summary>One card of a page: its text or live text, keys, timeline, target and something to try.</summary>
    internal sealed class GuideCard
    {
        internal string Title;
        internal string Text;
        internal Func<GuideContext, string> Live;
        internal GuideCap[] Caps = new GuideCap[0];
        internal GuideTimeline Timeline;
        internal GuideTarget Target;
        internal string[] Skills = new string[0];
        internal string TryText;
        internal Func<RoR2.CharacterBody, bool> Try;
        internal Type[] Anchors = new Type[0];

        /// <summary>
        /// Of is the only builder that makes a new card. Every chained call after it changes that
        /// same card and returns it.
        /// </summary>
        internal static GuideCard Of(string title) { return new GuideCard { Title = title }; }
        internal GuideCard Say(string text) { Text = text; return this; }
        internal GuideCard SayLive(Func<GuideContext, string> text) { Live = text; return this; }
        /// <summary>
        /// Passing an explicit null is turned into an empty array, so Caps, Skills and Anchors are
        /// never null after a builder call.
        /// </summary>
        internal GuideCard Keys(params GuideCap[] caps) { Caps = caps ?? new GuideCap[0]; return this; }
        internal GuideCard Over(GuideTimeline timeline) { Timeline = timeline; return this; }
        internal GuideCard At(GuideTarget target) { Target = target; return this; }
        /// <summary>
        /// The prompt text and the check run against the character body are always set together, so
        /// a card has either both or neither.
        /// </summary>
        internal GuideCard Do(string what, Func<RoR2.CharacterBody, bool> done) { TryText = what; Try = done; return this; }
        internal GuideCard Teaches(params string[] skillNameTokens) { Skills = skillNameTokens ?? new string[0]; return this; }
        internal GuideCard Anchored(params Type[] types) { Anchors = types ?? new Type[0]; return this; }
    }

    internal sealed class GuideContext
    {
        internal RoR2.CharacterBody Body;
        internal RoR2.UI.HUD Hud;
        internal int Players;
    }

    /// <summary>A page of cards, with an optional condition for when it applies.</summary>
    internal sealed class GuidePage
    {
        /// <summary>
        /// When the id is passed to GuideMemory, one starting "shared." is counted as read for
        /// every survivor. An id holding a comma or a line break is never stored, so its page is
        /// taught as new every time.
        /// </summary>
        internal string Id;
        internal string Title;
        internal Func<GuideContext, bool> When;
        internal GuideCard[] Cards = new GuideCard[0];

        /// <summary>
        /// A null cards argument becomes an empty array; otherwise the array passed in is kept as
        /// it is, not copied.
        /// </summary>
        internal static GuidePage Of(string id, string title, params GuideCard[] cards)
            { return new GuidePage { Id = id, Title = title, Cards = cards ?? new GuideCard[0] }; }
        internal GuidePage If(Func<GuideContext, bool> when) { When = when; return this; }
        /// <summary>
        /// Replaces the id given to Of. This lets an already built page be stored under a different
        /// id.
        /// </summary>
        internal GuidePage As(string id) { Id = id; return this; }
    }

    /// <summary>A one-off tip with the condition that fires it and the card it shows.</summary>
    internal sealed class GuideMoment
    {
        internal string Id;
        /// <summary>
        /// Refers to a page by that page's Id string.
        /// </summary>
        internal string PageId;
        internal Func<GuideContext, bool> Fires;
        internal GuideCard Card;

        /// <summary>
        /// If this Id is passed to GuideMemory.MarkMoment, it is kept in the shared section, for
        /// every survivor on the machine. It is refused there if it holds a comma or a line break.
        /// </summary>
        internal static GuideMoment Of(string id, string pageId, Func<GuideContext, bool> fires, GuideCard card)
            { return new GuideMoment { Id = id, PageId = pageId, Fires = fires, Card = card }; }
    }

    internal sealed class GuideBook
    {
        internal List<GuidePage> Pages = new List<GuidePage>();
        internal List<GuideMoment> Moments = new List<GuideMoment>();

        /// <summary>
        /// A null page or moment is dropped without any error. Anything added is kept in the order
        /// Add was called.
        /// </summary>
        internal GuideBook Add(GuidePage page) { if (page != null) Pages.Add(page); return this; }
        internal GuideBook Add(GuideMoment moment) { if (moment != null) Moments.Add(moment); return this; }
    }
}
