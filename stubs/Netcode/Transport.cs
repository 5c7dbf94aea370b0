// Stand-in for Unity Netcode's NetworkTransport, UnityTransport (Transports.UTP), NetworkTransform (Components)
// and Unity Transport's RelayServerData, written for this project: no socket is opened and no peer is reached.
using System;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkEvent { Data, Connect, Disconnect, TransportFailure, Nothing }
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong ServerClientId { get; }
        public abstract void Initialize(NetworkManager networkManager = null);
        public abstract bool StartServer();
        public abstract bool StartClient();
        public abstract void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery);
        public abstract NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime);
        public abstract void DisconnectRemoteClient(ulong clientId);
        public abstract void DisconnectLocalClient();
        public abstract ulong GetCurrentRtt(ulong clientId);
        public abstract void Shutdown();
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        string m_Address = "127.0.0.1";
        ushort m_Port = 7777;
        bool m_Relay;
        internal string m_Refusal;
        bool m_Refuse;

        public bool UseWebSockets { get; set; }
        /// <summary>
        /// listenAddress is ignored in this stub.
        /// </summary>
        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) { m_Address = ipv4Address; m_Port = port; m_Relay = false; }
        /// <summary>
        /// The relay data is ignored; only the switch to relay mode is kept, and that switch picks
        /// the refusal message.
        /// </summary>
        public void SetRelayServerData(RelayServerData serverData) => m_Relay = true;

        public override ulong ServerClientId => 0;
        public override void Initialize(NetworkManager networkManager = null) { m_Refuse = false; m_Refusal = null; }
        public override bool StartServer() => true;

        // The connect attempt starts; no other process is reached, so it ends as a refused connection.
        public override bool StartClient()
        {
            m_Refuse = true;
            m_Refusal = m_Relay ? "Failed to connect to the relay server: it cannot be reached."
                : $"Failed to connect to {m_Address}:{m_Port}: no server answered.";
            return true;
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            clientId = ServerClientId;
            payload = default;
            receiveTime = Time.realtimeSinceStartup;
            if (!m_Refuse) return NetworkEvent.Nothing;
            m_Refuse = false;
            return NetworkEvent.Disconnect;
        }

        /// <summary>
        /// These calls do nothing in this stub: no payload is sent and no client is dropped, and
        /// the round trip time always reads zero.
        /// </summary>
        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery) { }
        public override void DisconnectRemoteClient(ulong clientId) { }
        public override void DisconnectLocalClient() { }
        public override ulong GetCurrentRtt(ulong clientId) => 0;
        public override void Shutdown() => m_Refuse = false;
    }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.SetPositionAndRotation(newPosition, newRotation);
            transform.localScale = newScale;
        }
    }
}

namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData { }
}
