using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components;

/// <summary>
/// Kill credit that a body earns without dealing the killing blow itself: kills made
/// by a summon it owns, and kills on victims it hit shortly before as an assist.
/// </summary>
public static class JujutsuKillCredit
{
    /// <summary>Fraction of a kill credited to a body whose pet landed it.</summary>
    public const float PetKillShare = 0.5f;

    /// <summary>Fraction of a kill credited to a body that hit the victim in support.</summary>
    public const float AssistShare = 0.5f;

    /// <summary>
    /// How long after a helper last touched a victim its assist still counts.
    /// </summary>
    public const float AssistWindow = 4f;

    /// <summary>How many distinct helpers one victim remembers.</summary>
    private const int SlotsPerVictim = 4;

    /// <summary>How often the marks are swept.</summary>
    private const float SweepInterval = 2f;

    private static float sweptAt;
    private static bool loggedPet;
    private static bool loggedAssist;
    private static bool loggedTag;

    /// <summary>The assist marks, keyed by victim instance.</summary>
    private static readonly Dictionary<int, Marks> marked = new();

    private static readonly Stack<Marks> spare = new();
    private static readonly List<int> stale = new();

    /// <summary>
    /// Bodies whose own hits on an enemy mark that enemy for an assist.
    /// </summary>
    private static readonly HashSet<CharacterBody> earners = new();

    internal static void Init()
    {
        GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        NetworkingAPI.RegisterMessageType<KillShareMessage>();
    }

    /// <summary>
    /// Whether <paramref name="report"/>'s kill is credited to <paramref name="body"/>,
    /// and with what <paramref name="share"/>: the full kill when the body dealt the
    /// blow, part of it when its pet did or when it assisted inside the window.
    /// </summary>
    public static bool IsMine(DamageReport report, CharacterBody body, out float share)
    {
        share = 0f;
        // A body is never credited with its own death. A null report or a destroyed body also
        // yields false, with share left at 0.
        if (report == null || !body || report.victimBody == body)
            return false;

        // The killing blow is checked first, so a body that landed the kill itself always gets the
        // full share, never a pet or assist half.
        if (report.attackerBody == body)
        {
            share = 1f;
            return true;
        }

        // A summon the body owns.
        var masterOwner = body.master;
        var masterAttacker = report.attackerMaster;

        // Only a summon whose owner master is this body's master and that carries
        // MahoragaInheritance counts here. Any other summon's kill falls through to the assist
        // check.
        if (masterOwner && masterAttacker &&
            report.attackerOwnerMaster == masterOwner &&
            masterAttacker.GetComponent<MahoragaInheritance>())
        {
            share = PetKillShare;
            // These log flags are static and never cleared, so each kind of credit is logged once
            // per process.
            if (!loggedPet)
            {
                loggedPet = true;
                Plugin.Log.LogInfo(
                    $"kill credit: shikigami kill pays {body.name} x{PetKillShare:0.##}");
            }
            return true;
        }

        if (Assisted(report, body))
        {
            share = AssistShare;
            if (!loggedAssist)
            {
                loggedAssist = true;
                Plugin.Log.LogInfo(
                    $"kill credit: assist pays {body.name} x{AssistShare:0.##} " +
                    $"victim={report.victimBody.name}");
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Licenses <paramref name="helper"/> to be credited with a kill on
    /// <paramref name="victim"/> within <see cref="AssistWindow"/>. Server only.
    /// </summary>
    public static void Tag(CharacterBody victim, CharacterBody helper)
    {
        // Marks are kept only on the server. A body tagging itself is ignored, just as a body
        // cannot be credited for its own death.
        if (!NetworkServer.active || !victim || !helper || victim == helper)
            return;

        if (!loggedTag)
        {
            loggedTag = true;
            Plugin.Log.LogInfo(
                $"kill credit: {helper.name} tagged {victim.name} for {AssistWindow:0.#} s");
        }

        Mark(victim, helper);
    }

    /// <summary>
    /// Registers <paramref name="body"/> as a body whose hits mark their victims.
    /// </summary>
    internal static void AddEarner(CharacterBody body)
    {
        if (body)
            earners.Add(body);
    }

    internal static void RemoveEarner(CharacterBody body)
    {
        if (body != null)
            earners.Remove(body);
    }

    /// <summary>
    /// Marks an enemy victim hit by a registered earner.
    /// </summary>
    private static void OnServerDamageDealt(DamageReport report)
    {
        // The earner count is the cheapest test, so most damage events leave here while no earner
        // is registered.
        if (earners.Count == 0 || report == null) return;
        var attacker = report.attackerBody;
        if (!attacker || !earners.Contains(attacker)) return;
        var victim = report.victimBody;
        if (!victim || victim == attacker) return;
        // Hits on a same-team victim never mark it, so friendly fire cannot open an assist.
        if (report.victimTeamIndex == report.attackerTeamIndex) return;
        Mark(victim, attacker);
    }

    /// <summary>
    /// True when the kill came from the body's team against another team and the
    /// body marked the victim inside the window.
    /// </summary>
    private static bool Assisted(DamageReport report, CharacterBody body)
    {
        var victim = report.victimBody;
        if (!victim || !body.teamComponent)
            return false;

        var team = body.teamComponent.teamIndex;
        // The killer must be on the body's team and the victim on another. A kill by a third team
        // or on a teammate pays no assist.
        if (report.attackerTeamIndex != team || report.victimTeamIndex == team)
            return false;

        // The window is inclusive: a mark at t=10 still pays for a kill at t=14, but not at
        // t=14.1. An entry the sweep has not yet removed still fails this time test.
        return marked.TryGetValue(victim.GetInstanceID(), out var marks) &&
               marks.Holds(body, Time.time - AssistWindow);
    }

    /// <summary>
    /// Opens or renews the victim's window for the helper.
    /// </summary>
    private static void Mark(CharacterBody victim, CharacterBody helper)
    {
        float now = Time.time;
        // Sweeping runs only from here, at most every SweepInterval seconds. Expired entries can
        // therefore linger until the next mark, which Holds tolerates.
        Sweep(now);

        int id = victim.GetInstanceID();
        if (!marked.TryGetValue(id, out var marks))
        {
            // Pooled Marks come back already cleared by Reset.
            marks = spare.Count > 0 ? spare.Pop() : new Marks();
            marks.Victim = victim;
            marked[id] = marks;
        }

        marks.Note(helper, now);

        return;
    }

    private static void Sweep(float now)
    {
        if (now - sweptAt < SweepInterval) return;
        sweptAt = now;

        stale.Clear();

        foreach (var kv in marked)
        {
            // An entry goes once its victim is destroyed or no helper has been noted within the
            // window.
            if (!kv.Value.Victim || now - kv.Value.Newest > AssistWindow)
                stale.Add(kv.Key);
        }

        // Removal happens in a second pass because the dictionary cannot be modified while it is
        // being enumerated.
        for (int i = 0; i < stale.Count; i++)
        {
            var marks = marked[stale[i]];
            marked.Remove(stale[i]);
            marks.Reset();
            // The pool is capped at 64; extra instances are dropped.
            if (spare.Count < 64)
                spare.Push(marks);
        }

        stale.Clear();
    }

    /// <summary>
    /// The helpers one victim will still pay, in fixed storage. An assist to more
    /// than <see cref="SlotsPerVictim"/> distinct helpers within a window evicts the
    /// oldest.
    /// </summary>
    private sealed class Marks
    {
        internal CharacterBody Victim;
        internal float Newest;

        internal readonly CharacterBody[] Helper = new CharacterBody[SlotsPerVictim];
        internal readonly float[] At = new float[SlotsPerVictim];

        internal void Note(CharacterBody helper, float now)
        {
            int free = -1;
            int oldest = 0;

            // A helper already present just renews its time. Otherwise the first empty slot wins,
            // then the slot with the oldest time. A destroyed helper's slot also reads as empty
            // here.
            for (int i = 0; i < SlotsPerVictim; i++)
            {
                if (Helper[i] == helper)
                {
                    At[i] = now;
                    Newest = now;
                    return;
                }

                if (free < 0 && !Helper[i]) free = i;
                if (At[i] < At[oldest]) oldest = i;
            }

            int slot = free >= 0 ? free : oldest;
            Helper[slot] = helper;
            At[slot] = now;
            Newest = now;
        }

        internal bool Holds(CharacterBody helper, float since)
        {
            for (int i = 0; i < SlotsPerVictim; i++)
            {
                if (Helper[i] == helper && At[i] >= since)
                    return true;
            }
            return false;
        }

        internal void Reset()
        {
            Victim = null;
            Newest = 0f;
            for (int i = 0; i < SlotsPerVictim; i++)
            {
                Helper[i] = null;
                At[i] = 0f;
            }
        }
    }
}

/// <summary>
/// Carries a kill credit to the peer with authority over the credited body.
/// </summary>
public sealed class KillShareMessage : INetMessage, ISerializableObject
{
    private NetworkInstanceId bodyId;
    private float worth;

    public KillShareMessage()
    {
    }

    public KillShareMessage(NetworkInstanceId bodyId, float worth)
    {
        this.bodyId = bodyId;
        this.worth = worth;
    }

    public void Serialize(NetworkWriter writer)
    {
        // The write order must match the read order in Deserialize.
        writer.Write(bodyId);
        writer.Write(worth);
    }

    public void Deserialize(NetworkReader reader)
    {
        bodyId = reader.ReadNetworkId();
        worth = reader.ReadSingle();
    }

    public void OnReceived()
    {
        GameObject body = Util.FindNetworkObject(bodyId);
        // Every peer receives the message, but only the one with effective authority over the body
        // applies it.
        if (!body || !Util.HasEffectiveAuthority(body))
            return;

        var controller = body.GetComponent<CursedEnergyController>();
        if (!controller)
            return;

        controller.CreditKill(worth, null, false);
    }
}
