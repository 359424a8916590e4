// Stand-in for R2API (networking part), used only to build and run this repo here.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags] public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        public const string PluginGUID = "r2api.networking";
        static readonly Dictionary<Type, Func<INetMessage>> messageTypes = new();
        static readonly List<(Type Type, NetworkDestination Destination, byte[] Bytes)> outbox = new();
        // False when the type is already registered.
        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            if (messageTypes.ContainsKey(typeof(TMessage))) return false;
            messageTypes.Add(typeof(TMessage), () => new TMessage()); return true;
        }
        // Not R2API: every message sent so far, serialized, for the host's part to read or deliver.
        public static IReadOnlyList<(Type Type, NetworkDestination Destination, byte[] Bytes)> Outbox => outbox;
        // Not R2API: empties Outbox.
        public static void ClearOutbox() => outbox.Clear();
        // Not R2API: the host's part, acting as the receiving peer, hands bytes to a new message of that
        // registered type: Deserialize, then OnReceived.
        public static void Deliver(Type type, byte[] bytes)
        {
            if (!messageTypes.TryGetValue(type, out var create)) throw new InvalidOperationException(type + " is not a registered message type.");
            var message = create(); message.Deserialize(new NetworkReader(bytes)); message.OnReceived();
        }
        internal static void Send(INetMessage message, NetworkDestination destination)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (!messageTypes.ContainsKey(message.GetType())) throw new InvalidOperationException(message.GetType() + " is not a registered message type.");
            var writer = new NetworkWriter(); message.Serialize(writer);
            outbox.Add((message.GetType(), destination, writer.ToArray()));
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject { void Serialize(NetworkWriter writer); void Deserialize(NetworkReader reader); }
    public interface INetMessage : ISerializableObject { void OnReceived(); }
    public static class NetMessageExtensions
    {
        // Serializes the message into NetworkingAPI.Outbox; nothing is delivered by itself.
        public static void Send(this INetMessage message, NetworkDestination destination) => NetworkingAPI.Send(message, destination);
    }
}
