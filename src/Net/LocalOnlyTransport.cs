using System;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Net
{
    /// <summary>
    /// A transport that never talks to the network: the server starts, clients cannot
    /// connect, and polling never yields an event. Used for offline single-player hosting.
    /// </summary>
    public sealed class LocalOnlyTransport : NetworkTransport
    {
        /// <summary>
        /// No peer other than the local host ever exists.
        /// </summary>
        public override ulong ServerClientId => 0ul;

        public override void Initialize(NetworkManager networkManager = null)
        {
        }

        /// <summary>
        /// Reports success, so hosting starts without opening any socket.
        /// </summary>
        public override bool StartServer() => true;

        /// <summary>
        /// Always fails, because there is nothing to connect to.
        /// </summary>
        public override bool StartClient() => false;

        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            clientId = 0ul;
            payload = default;
            receiveTime = Time.realtimeSinceStartup;
            // Returning Nothing means the NetworkManager never sees a connection or any incoming
            // data.
            return NetworkEvent.Nothing;
        }

        public override void DisconnectRemoteClient(ulong clientId)
        {
        }

        public override void DisconnectLocalClient()
        {
        }

        public override ulong GetCurrentRtt(ulong clientId) => 0ul;

        public override void Shutdown()
        {
        }
    }
}
