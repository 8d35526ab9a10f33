// Stand-in for R2API.Networking: message types registered by type, serialized through NetworkWriter and delivered in this one process.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2
    }

    public static class NetworkingAPI
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("R2API.Networking");
        private static readonly Dictionary<int, Func<INetMessage>> factories = new Dictionary<int, Func<INetMessage>>();
        private static readonly Dictionary<int, Type> types = new Dictionary<int, Type>();

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            int code = CodeOf(typeof(TMessage));
            lock (factories)
            {
                if (types.TryGetValue(code, out var known))
                {
                    Log.LogError($"Tried to register message type {typeof(TMessage).FullName} twice (code {code} is {known.FullName})");
                    return false;
                }
                types[code] = typeof(TMessage);
                factories[code] = () => new TMessage();
            }
            return true;
        }

        internal static bool IsRegistered(Type messageType)
        {
            lock (factories) return messageType != null && types.ContainsKey(CodeOf(messageType));
        }

        // A stable code for the type: FNV-1a over its full name.
        internal static int CodeOf(Type type)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in type.FullName ?? type.Name)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }

        // One send: header (type code) and body written, then for each destination a fresh instance reads it back and receives it.
        internal static void Deliver(INetMessage message, NetworkDestination destination)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            int code = CodeOf(message.GetType());
            var writer = new NetworkWriter();
            writer.Write(code);
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();

            // Each flagged side receives here whether or not a server or client is active, with
            // Server handled before Clients; R2API instead sends the bytes over the game's network
            // connections.
            if ((destination & NetworkDestination.Server) != 0) Receive(bytes, NetworkDestination.Server);
            if ((destination & NetworkDestination.Clients) != 0) Receive(bytes, NetworkDestination.Clients);
        }

        private static void Receive(byte[] bytes, NetworkDestination side)
        {
            var reader = new NetworkReader(bytes);
            int code = reader.ReadInt32();
            Func<INetMessage> factory;
            Type type;
            lock (factories)
            {
                factories.TryGetValue(code, out factory);
                types.TryGetValue(code, out type);
            }
            if (factory == null)
            {
                Log.LogError($"Received a message with unregistered type code {code} on the {side} side; register it with NetworkingAPI.RegisterMessageType");
                return;
            }
            try
            {
                INetMessage received = factory();
                received.Deserialize(reader);
                received.OnReceived();
            }
            catch (Exception e)
            {
                Log.LogError($"{type.FullName} on the {side} side failed: {e}");
            }
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (!NetworkingAPI.IsRegistered(message?.GetType()))
            {
                NetworkingAPI.Log.LogError($"Sent message type {message?.GetType().FullName} is not registered; register it with NetworkingAPI.RegisterMessageType");
                return;
            }
            NetworkingAPI.Deliver(message, destination);
        }
    }
}
