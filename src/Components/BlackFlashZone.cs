using System.Collections.ObjectModel;
using GojoSatoruMod.Content;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Util = RoR2.Util;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// The zone a landed Black Flash puts its wearer in: a timed buff that fighters who throw Black Flash
    /// get for a few seconds, and that spreads to other throwers close to the source.
    /// </summary>
    public static class BlackFlashZone
    {
        public const float Seconds = 5f;
        public const float ChanceScale = 3f;
        public const float SpreadRadius = 25f;
        static bool loggedEnter;
        static bool loggedSpread;

        /// <summary>
        /// The zone's buff colour.
        /// </summary>
        internal static readonly Color Colour = new(0.85f, 0.05f, 0.12f, 1f);

        /// <summary>The zone above a body.</summary>
        internal static BuffDef Buff { get; private set; }

        internal static void Register()
        {
            // Registering twice would add a second BuffDef to the content pack, so a repeat call
            // returns here.
            if (Buff)
            {
                return;
            }

            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = "bdJujutsuBlackFlashZone";
            buff.buffColor = Colour;
            buff.iconSprite = GojoAssets.LoadIcon("black-flash-zone",
                () => GojoAssets.CreateSkinIcon("texBlackFlashZone", new Color(0.02f, 0.00f, 0.03f, 1.00f), Colour));
            // A non-stacking buff means re-entering the zone never adds stacks.
            buff.canStack = false;
            buff.isDebuff = false;
            buff.isCooldown = false;
            buff.isHidden = false;
            JujutsuContentPack.Buffs.Add(buff);
            Buff = buff;
            Plugin.Log.LogInfo($"black flash zone: registered time={Seconds:0.#}s " +
                               $"chance=x{ChanceScale:0.#} spread={SpreadRadius:0.#}m");
        }

        /// <summary>
        /// Puts a living Black Flash thrower inside the zone for the given seconds. Host only; a landing on
        /// a body owned elsewhere reaches here through <see cref="BlackFlashLandedMessage"/>.
        /// </summary>
        public static void Enter(CharacterBody body, float seconds = Seconds)
        {
            // Only the host changes buffs. A zero or negative duration, a body that doesn't throw
            // Black Flash, or a dead body is ignored without a message.
            if (!NetworkServer.active || !Buff || !body || seconds <= 0f || !Throws(body) || !body.healthComponent
                || !body.healthComponent.alive)
            {
                return;
            }

            body.AddTimedBuff(Buff, seconds);
            // The flag is static, so only the first entry in the whole process is logged.
            if (!loggedEnter)
            {
                loggedEnter = true;
                Plugin.Log.LogInfo($"Black Flash zone: {body.GetDisplayName()} +{seconds:0.#} s");
            }
        }

        public static bool In(CharacterBody body)
            => body && Buff && body.HasBuff(Buff);

        /// <summary>Puts every other Black Flash thrower on the player team within
        /// <see cref="SpreadRadius"/> of the source inside the zone.</summary>
        internal static void Spread(CharacterBody source)
        {
            if (!NetworkServer.active || !Buff || !source)
            {
                return;
            }

            Vector3 from = source.corePosition;
            // Distances are compared squared to skip a square root: 25 m gives 625.
            float reach = SpreadRadius * SpreadRadius;
            ReadOnlyCollection<TeamComponent> members = TeamComponent.GetTeamMembers(TeamIndex.Player);
            int spread = 0;
            for (int i = 0; i < members.Count; i++)
            {
                TeamComponent member = members[i];
                CharacterBody body = member ? member.body : null;
                // The source itself is skipped. Team entries whose body is gone are skipped too.
                if (!body || body == source || !Throws(body))
                {
                    continue;
                }

                if ((body.corePosition - from).sqrMagnitude > reach)
                {
                    continue;
                }

                Enter(body, Seconds);
                spread++;
            }

            if (spread > 0 && !loggedSpread)
            {
                loggedSpread = true;
                Plugin.Log.LogInfo($"Black Flash zone: spread from {source.GetDisplayName()} " +
                                   $"to {spread} within {SpreadRadius:0.#} m");
            }
        }

        static bool Throws(CharacterBody body)
        {
            JujutsuCharacter stats = JujutsuCharacters.ForBody(body);
            return stats != null && stats.ThrowsBlackFlash;
        }
    }

    /// <summary>
    /// A landed Black Flash reported to the host for a body whose authority lives on another machine.
    /// Landings too far from the reported point are dropped.
    /// </summary>
    public sealed class BlackFlashLandedMessage : INetMessage
    {
        const float Reach = 90f;
        NetworkInstanceId body;
        Vector3 point;
        bool certain;

        /// <summary>
        /// The networking layer needs a parameterless constructor to build the message before
        /// calling Deserialize.
        /// </summary>
        public BlackFlashLandedMessage()
        {
        }

        public BlackFlashLandedMessage(NetworkInstanceId body, Vector3 point, bool certain)
        {
            this.body = body;
            this.point = point;
            this.certain = certain;
        }

        public void Serialize(NetworkWriter writer)
        {
            // The write order must match the read order in Deserialize: id, point, flag.
            writer.Write(body);
            writer.Write(point);
            writer.Write(certain);
        }

        public void Deserialize(NetworkReader reader)
        {
            body = reader.ReadNetworkId();
            point = reader.ReadVector3();
            certain = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            // A client that receives this message ignores it; only the host applies landings.
            if (!NetworkServer.active)
            {
                return;
            }

            GameObject found = Util.FindNetworkObject(body);
            CharacterBody character = found ? found.GetComponent<CharacterBody>() : null;
            // A body the host has authority over is skipped. This message only carries landings
            // for bodies owned on another machine.
            if (!character || Util.HasEffectiveAuthority(character.gameObject))
            {
                return;
            }

            // The body's core must be within 90 m of the reported point, which is 8100 when
            // squared.
            if ((character.corePosition - point).sqrMagnitude > Reach * Reach)
            {
                Plugin.Log.LogWarning("black flash zone: dropped a landing beyond reach");
                return;
            }

            BlackFlash.LandedOnHost(character, certain);
        }
    }
}
