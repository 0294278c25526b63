// Stand-in for R2API's NetworkingAPI: registered message types, sent in this one process by serialising
// the message and deserialising it into a new instance that receives it as the destination side.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();

        public static bool RegisterMessageType<TMessage>() where TMessage : Interfaces.INetMessage, new()
        {
            lock (messageTypes) return messageTypes.Add(typeof(TMessage));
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
            if (message == null) throw new ArgumentNullException(nameof(message));
            bool known;
            lock (NetworkingAPI.messageTypes) known = NetworkingAPI.messageTypes.Contains(message.GetType());
            if (!known)
            {
                Debug.LogError("NetworkingAPI: message type " + message.GetType().FullName + " is not registered");
                return;
            }
            // With both flags set, two fresh instances each receive the message in this process,
            // the server one first; R2API instead sends the bytes over the network connection.
            if ((destination & NetworkDestination.Server) != 0) Deliver(message, true);
            if ((destination & NetworkDestination.Clients) != 0) Deliver(message, false);
        }

        static void Deliver(INetMessage message, bool toServer)
        {
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(message.GetType(), true);
            bool server = NetworkServer.active, client = NetworkClient.active;
            try
            {
                NetworkServer.active = toServer;
                NetworkClient.active = !toServer || client;
                received.Deserialize(new NetworkReader(writer.ToArray()));
                received.OnReceived();
            }
            catch (Exception e) { Debug.LogError("NetworkingAPI: " + message.GetType().Name + " failed on the " + (toServer ? "server" : "client") + ": " + e); }
            finally { NetworkServer.active = server; NetworkClient.active = client; }
        }
    }
}
