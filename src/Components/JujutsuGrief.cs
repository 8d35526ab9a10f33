/*
 * When a player-controlled character dies on the server, nearby living allies on the same team who
 * pass JujutsuOurSurvivors.Includes get a timed, non-stacking buff that raises their damage, plus
 * a one-off cursed-energy top-up. Register must run first: it creates the buff, adds it to the
 * content pack, and hooks the death event and the stat recalculation. A fallen master cannot cause
 * grief again until Lockout has passed, and lastGrieved records this. Each top-up is credited on
 * the side that has authority over the grieving body. The host credits it directly; otherwise a
 * GriefIncomeMessage goes to clients and the owning client credits it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GojoSatoruMod.Content;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    public static class JujutsuGrief
    {
        /// <summary>
        /// Checked as a squared distance: an ally 50 units away gives 2500, which is within 3600
        /// and qualifies.
        /// </summary>
        internal const float Radius = 60f;

        internal const float Seconds = 12f;

        /// <summary>
        /// AddGrief multiplies damage by 1.30, so a base damage of 12 becomes 15.6.
        /// </summary>
        internal const float DamageBonus = 0.30f;

        /// <summary>
        /// Base energy per grieving ally before KillIncomeScale is applied. For example, a scale of
        /// 0.5 credits 30.
        /// </summary>
        internal const float GriefWorth = 60f;

        /// <summary>
        /// Measured against Time.time, in seconds.
        /// </summary>
        internal const float Lockout = 60f;

        internal static readonly Color Colour = new Color(0.42f, 0.46f, 0.92f, 1f);

        private const string IconName = "grief-mark";

        /// <summary>
        /// Null until Register succeeds, so every use is guarded by a truthiness check.
        /// </summary>
        internal static BuffDef Grief { get; private set; }

        /// <summary>
        /// Maps a fallen master to the Time.time of its last grief. Forget removes entries once
        /// Lockout has passed or the master has been destroyed.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, float> lastGrieved =
            new Dictionary<CharacterMaster, float>();

        /// <summary>
        /// Scratch list reused by Forget so keys are removed after enumeration; removing from the
        /// dictionary inside its foreach would throw.
        /// </summary>
        private static readonly List<CharacterMaster> expired = new List<CharacterMaster>();

        private static bool loggedPayment;

        /// <summary>
        /// Kept apart from the Grief check so the message type is registered once, even if Register
        /// runs again while Grief is unset.
        /// </summary>
        private static bool messageRegistered;

        public static void Register()
        {
            // Once the buff exists, a repeat call does nothing, which keeps the hooks from being
            // added twice.
            if (Grief)
            {
                return;
            }

            if (!messageRegistered)
            {
                messageRegistered = true;
                R2API.Networking.NetworkingAPI.RegisterMessageType<GriefIncomeMessage>();
            }

            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "bdJujutsuGrief";
            buff.buffColor = Colour;
            // The lambda builds a plain generated sprite as the fallback icon.
            buff.iconSprite = GojoAssets.LoadIcon(
                IconName,
                () => GojoAssets.CreateSkinIcon("texJujutsuGriefFallback", Color.white,
                    new Color(0.55f, 0.55f, 0.60f, 1f)));
            // Non-stacking, so overlapping deaths never add a second stack; AddGrief checks only
            // HasBuff in any case.
            buff.canStack = false;
            buff.isDebuff = false;
            buff.isCooldown = false;
            buff.isHidden = false;
            JujutsuContentPack.Buffs.Add(buff);
            Grief = buff;

            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            On.RoR2.CharacterBody.RecalculateStats += AddGrief;
            Plugin.Log.LogInfo(
                "grief: registered buff=" + buff.name +
                " radius=" + Radius.ToString() +
                " seconds=" + Seconds.ToString() +
                " damage=+" + DamageBonus.ToString() +
                " worth=" + GriefWorth.ToString());
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            // Only the server decides who grieves. Clients learn of energy through
            // GriefIncomeMessage and of the buff through normal buff sync.
            if (!NetworkServer.active || report == null || !Grief)
            {
                return;
            }

            CharacterMaster master = report.victimMaster;
            CharacterBody victim = report.victimBody;
            // Only deaths of masters with a player controller count.
            if (!master || !master.playerCharacterMasterController || !victim)
            {
                return;
            }

            float now = Time.time;
            // Expired lockouts are purged before the lookup, so a master whose 60 s has passed can
            // grieve again.
            Forget(now);
            if (lastGrieved.ContainsKey(master))
            {
                if (JujutsuLog.Verbose)
                {
                    Plugin.Log.LogDetail("grief: locked out fallen=" + victim.name);
                }
                return;
            }

            TeamIndex team = report.victimTeamIndex;
            Vector3 at = victim.corePosition;
            float sqrRadius = Radius * Radius;
            ReadOnlyCollection<CharacterBody> all = CharacterBody.readOnlyInstancesList;

            int found = 0;
            int paid = 0;
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody body = all[i];
                // Skips the victim and any other body owned by the same master, such as a second
                // body of that player.
                if (!body || body == victim || body.master == master ||
                    !body.healthComponent || !body.healthComponent.alive ||
                    !body.teamComponent || body.teamComponent.teamIndex != team)
                {
                    continue;
                }

                if ((body.corePosition - at).sqrMagnitude > sqrRadius)
                {
                    continue;
                }

                if (!JujutsuOurSurvivors.Includes(body))
                {
                    continue;
                }

                // The buff is applied before payment, so found also counts bodies that have no
                // CursedEnergyController.
                body.AddTimedBuff(Grief, Seconds);
                found++;
                // Pay returns true when a message was only sent, so paid counts attempts, not
                // confirmed credits.
                if (Pay(body))
                {
                    paid++;
                }
            }

            // No lockout is recorded when nobody was in range, so a later death of the same master
            // can still cause grief.
            if (found == 0)
            {
                return;
            }

            lastGrieved[master] = now;
            Plugin.Log.LogInfo(
                "grief: fallen=" + victim.name +
                " grieving=" + found.ToString() +
                " paid=" + paid.ToString() +
                " +" + Seconds.ToString() + " s");
        }

        private static void Forget(float now)
        {
            foreach (KeyValuePair<CharacterMaster, float> pair in lastGrieved)
            {
                // A destroyed master compares as false under Unity's null check, so its entry is
                // purged as well.
                if (!pair.Key || now - pair.Value >= Lockout)
                {
                    expired.Add(pair.Key);
                }
            }

            for (int i = 0; i < expired.Count; i++)
            {
                lastGrieved.Remove(expired[i]);
            }

            expired.Clear();
        }

        /// <summary>
        /// Returns false only when the body has no energy controller.
        /// </summary>
        private static bool Pay(CharacterBody body)
        {
            CursedEnergyController energy = body.GetComponent<CursedEnergyController>();
            if (!energy)
            {
                return false;
            }

            // On the host, a body it has authority over is credited here without a message.
            if (Util.HasEffectiveAuthority(body.gameObject))
            {
                Credit(energy, GriefWorth);
                return true;
            }

            // Broadcast to all clients; OnReceived on each client drops the message unless that
            // client has authority over the body.
            new GriefIncomeMessage(body.netId, GriefWorth)
                .Send(R2API.Networking.NetworkDestination.Clients);
            return true;
        }

        /// <summary>
        /// Shared by the local path in Pay and by GriefIncomeMessage.OnReceived, so the suspension
        /// and scaling rules hold on both.
        /// </summary>
        internal static void Credit(CursedEnergyController energy, float worth)
        {
            if (!energy)
            {
                return;
            }

            // While income is suspended, the top-up is dropped, not deferred.
            if (energy.IncomeSuspended)
            {
                if (JujutsuLog.Verbose)
                {
                    Plugin.Log.LogDetail("grief: top-up lost, income suspended");
                }
                return;
            }

            // Negative worth is clamped to 0. With worth 60 and a scale of 1.5, 90 is restored.
            float amount = Mathf.Max(0f, worth) * energy.KillIncomeScale;
            energy.Restore(amount);
            if (!loggedPayment)
            {
                loggedPayment = true;
                Plugin.Log.LogInfo(
                    "grief: first top-up amount=" + amount.ToString("0.#") +
                    " now=" + energy.Current.ToString("0.#") +
                    "/" + energy.Maximum.ToString("0.#"));
            }
        }

        private static void AddGrief(
            On.RoR2.CharacterBody.orig_RecalculateStats original,
            CharacterBody self)
        {
            // The original runs first, so the bonus multiplies the final computed damage and is
            // not overwritten by it.
            original(self);
            if (self && Grief && self.HasBuff(Grief))
            {
                self.damage *= 1f + DamageBonus;
            }
        }
    }

    /// <summary>
    /// Carries a grief top-up from the server to clients, identified by the body's network id.
    /// </summary>
    public sealed class GriefIncomeMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId bodyId;

        private float worth;

        /// <summary>
        /// Used when the message is received, before Deserialize fills the fields.
        /// </summary>
        public GriefIncomeMessage()
        {
        }

        public GriefIncomeMessage(NetworkInstanceId bodyId, float worth)
        {
            this.bodyId = bodyId;
            this.worth = worth;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write(worth);
        }

        /// <summary>
        /// Reads fields in the same order Serialize writes them; any change must be made to both.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            worth = reader.ReadSingle();
        }

        public void OnReceived()
        {
            GameObject body = Util.FindNetworkObject(bodyId);
            // Only the client with authority over the body credits it; every other receiver
            // ignores the message.
            if (!body || !Util.HasEffectiveAuthority(body))
            {
                return;
            }

            JujutsuGrief.Credit(body.GetComponent<CursedEnergyController>(), worth);
        }
    }
}
