/*
 * Lets a caller ask the server to perform a hit of a named kind. Kinds are registered with a reach
 * and an apply delegate. Request sends a JujutsuHitMessage to the server. There, OnReceived calls
 * Land, which looks up the kind, resolves the attacker by network id, drops the hit if the
 * attacker is farther than reach from the start point, and then invokes the delegate. Initialize
 * must register the message type before any request is sent or received.
 */
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    internal static class JujutsuHitSync
    {
        private sealed class Handler
        {
            internal Action<CharacterBody, Vector3, Vector3, float, bool> Apply;

            /// <summary>
            /// Maximum allowed distance between the attacker and the hit's start point. With reach
            /// 10, a start point 12 units away gives 144 &gt; 100 and is dropped.
            /// </summary>
            internal float Reach;
        }

        /// <summary>
        /// Keys are compared ordinally, so kind names are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Handler> handlers =
            new Dictionary<string, Handler>(StringComparer.Ordinal);

        internal static void Initialize()
        {
            R2API.Networking.NetworkingAPI.RegisterMessageType<JujutsuHitMessage>();
        }

        internal static void Register(
            string kind,
            float reach,
            Action<CharacterBody, Vector3, Vector3, float, bool> apply)
        {
            if (string.IsNullOrEmpty(kind) || apply == null)
            {
                return;
            }

            // Registering the same kind again replaces the earlier handler.
            handlers[kind] = new Handler { Apply = apply, Reach = reach };
        }

        internal static void Request(
            CharacterBody attacker,
            string kind,
            Vector3 from,
            Vector3 to,
            float size,
            bool blackFlash)
        {
            // Without a network identity there is no net id for the server to resolve, so nothing
            // is sent.
            if (!attacker || !attacker.networkIdentity)
            {
                return;
            }

            new JujutsuHitMessage(attacker.networkIdentity.netId, kind, from, to, size, blackFlash)
                .Send(R2API.Networking.NetworkDestination.Server);
            Plugin.Log.LogInfo(
                "hit: requested kind=" + kind +
                " from=" + from.ToString() +
                " server=" + NetworkServer.active +
                " authority=" + Util.HasEffectiveAuthority(attacker.gameObject));
        }

        internal static void Land(
            NetworkInstanceId attackerId,
            string kind,
            Vector3 from,
            Vector3 to,
            float size,
            bool blackFlash)
        {
            // An unregistered kind is dropped with a warning instead of throwing.
            if (!handlers.TryGetValue(kind, out Handler handler))
            {
                Plugin.Log.LogWarning("hit: no handler kind=" + kind + " likely=package not installed");
                return;
            }

            GameObject body = Util.FindNetworkObject(attackerId);
            CharacterBody attacker = body ? body.GetComponent<CharacterBody>() : null;
            if (!attacker)
            {
                return;
            }

            float reach = handler.Reach;
            // The check uses the attacker's position when the message arrives, not when it was
            // sent.
            if ((attacker.corePosition - from).sqrMagnitude > reach * reach)
            {
                Plugin.Log.LogWarning("hit: dropped beyond reach kind=" + kind);
                return;
            }

            Plugin.Log.LogInfo("hit: landed on host kind=" + kind + " body=" + attacker.name);
            handler.Apply(attacker, from, to, size, blackFlash);
        }
    }

    public sealed class JujutsuHitMessage : INetMessage, ISerializableObject
    {
        private NetworkInstanceId attacker;

        private string kind;

        private Vector3 from;

        private Vector3 to;

        private float size;

        private bool blackFlash;

        /// <summary>
        /// Used when the message is received, before Deserialize fills the fields.
        /// </summary>
        public JujutsuHitMessage()
        {
        }

        public JujutsuHitMessage(
            NetworkInstanceId attacker,
            string kind,
            Vector3 from,
            Vector3 to,
            float size,
            bool blackFlash)
        {
            this.attacker = attacker;
            this.kind = kind;
            this.from = from;
            this.to = to;
            this.size = size;
            this.blackFlash = blackFlash;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(attacker);
            writer.Write(kind);
            writer.Write(from);
            writer.Write(to);
            writer.Write(size);
            writer.Write(blackFlash);
        }

        /// <summary>
        /// Reads fields in the same order Serialize writes them; any change must be made to both.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            attacker = reader.ReadNetworkId();
            kind = reader.ReadString();
            from = reader.ReadVector3();
            to = reader.ReadVector3();
            size = reader.ReadSingle();
            blackFlash = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            // Only the server applies hits; any other receiver ignores the message.
            if (!NetworkServer.active)
            {
                return;
            }

            JujutsuHitSync.Land(attacker, kind, from, to, size, blackFlash);
        }
    }
}
