// Stand-in for Unity Netcode's NetworkManager, written for this project: server and local client in one
// process (host/solo), connection approval, player objects; a client to another process is never reached.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    [Serializable]
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
    }

    public readonly struct NetworkTime
    {
        public NetworkTime(double time) { Time = time; }
        public double Time { get; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public struct ConnectionApprovalRequest { public byte[] Payload; public ulong ClientNetworkId; }
        public class ConnectionApprovalResponse { public bool Approved, CreatePlayerObject, Pending; public string Reason; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action OnServerStarted;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public IReadOnlyList<ulong> ConnectedClientsIds => m_Clients;
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Time.unscaledTime - m_StartTime : 0d);

        readonly List<ulong> m_Clients = new();
        internal readonly Dictionary<ulong, NetworkObject> m_Spawned = new();
        internal ulong m_NextObjectId;
        ulong m_NextClientId;
        float m_StartTime;
        int m_StartFrame;

        void Awake() => Singleton = this;
        void OnEnable() => Singleton = this;
        void OnDestroy()
        {
            if (IsListening) ShutdownNow();
            if (Singleton == this) Singleton = null;
        }

        bool Begin(bool server, bool client)
        {
            var transport = NetworkConfig.NetworkTransport;
            if (IsListening || transport == null) return false;
            transport.Initialize(this);
            if (!(server ? transport.StartServer() : transport.StartClient())) return false;
            IsServer = server; IsClient = client; IsListening = true;
            LocalClientId = ServerClientId;
            DisconnectReason = "";
            m_Clients.Clear(); m_Spawned.Clear();
            m_NextObjectId = 1; m_NextClientId = 1;
            m_StartTime = Time.unscaledTime; m_StartFrame = Time.frameCount;
            return true;
        }

        public bool StartServer()
        {
            if (!Begin(true, false)) return false;
            OnServerStarted?.Invoke();
            return true;
        }

        public bool StartHost()
        {
            if (!Begin(true, true)) return false;
            var response = Approve(ServerClientId, null);
            if (!response.Approved) Debug.LogWarning("You cannot decline the host connection. The connection was automatically approved.");
            Connect(ServerClientId, response);
            OnServerStarted?.Invoke();
            return true;
        }

        // The connection to the server is attempted by the transport; its answer arrives on a following frame.
        public bool StartClient() => Begin(false, true);

        /// <summary>
        /// The discardMessageQueue argument is ignored in this stub, unlike Netcode, which uses it
        /// to drop queued messages instead of sending them.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false) { if (IsListening) ShutdownNow(); }

        void ShutdownNow()
        {
            foreach (var o in m_Spawned.Values.ToArray()) if (o) o.Despawn(true);
            m_Spawned.Clear();
            NetworkConfig.NetworkTransport?.Shutdown();
            IsServer = IsClient = IsListening = false;
            m_Clients.Clear();
        }

        void Update()
        {
            var transport = NetworkConfig.NetworkTransport;
            if (!IsListening || transport == null || Time.frameCount <= m_StartFrame) return;
            for (NetworkEvent e; (e = transport.PollEvent(out _, out _, out _)) != NetworkEvent.Nothing;)
            {
                // A server skips every transport event, and a client reacts only to Disconnect or
                // TransportFailure, so no Connect or Data event is handled as Netcode would handle
                // it; nothing is polled until a frame after the start.
                if (IsServer || (e != NetworkEvent.Disconnect && e != NetworkEvent.TransportFailure)) continue;
                string reason = (transport as Transports.UTP.UnityTransport)?.m_Refusal;
                ShutdownNow();
                DisconnectReason = string.IsNullOrEmpty(reason) ? "Failed to connect to server." : reason;
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                return;
            }
        }

        ConnectionApprovalResponse Approve(ulong clientId, byte[] payload)
        {
            // The response starts approved, so a callback that leaves Approved untouched lets the
            // client in; Netcode hands the callback a fresh response that declines unless Approved
            // is set. Pending is never read here, so an answer is final at once, while Netcode
            // waits until Pending is cleared.
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.CreatePlayerObject = false;
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            }
            return response;
        }

        void Connect(ulong clientId, ConnectionApprovalResponse response)
        {
            m_Clients.Add(clientId);
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
                Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
        }

        /// <summary>Test hook: a further client of this process asks to join; it runs the approval and connects or is refused.</summary>
        public bool ConnectTestClient(out ulong clientId, out string reason, byte[] payload = null)
        {
            clientId = m_NextClientId++;
            reason = "";
            if (!IsServer) return false;
            var response = Approve(clientId, payload);
            if (response.Approved) { Connect(clientId, response); return true; }
            reason = response.Reason ?? "";
            OnClientDisconnectCallback?.Invoke(clientId);
            return false;
        }
    }
}
