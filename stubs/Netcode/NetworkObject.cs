// Stand-in for Unity Netcode's NetworkObject and NetworkBehaviour, written for this project: spawn and
// despawn with their callbacks, ownership, and the role flags read from the NetworkManager.
using System;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        internal NetworkManager NetworkManager => m_Manager != null ? m_Manager : NetworkManager.Singleton;
        NetworkManager m_Manager;
        NetworkBehaviour[] m_Behaviours = Array.Empty<NetworkBehaviour>();

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        /// <summary>
        /// destroyWithScene is ignored in this stub, unlike Netcode, which uses it to decide
        /// whether the object is destroyed with its scene.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId);

        // The behaviours of its tree as at spawn, so a destroyed one still hears the despawn.
        void Each(Action<NetworkBehaviour> call)
        {
            foreach (var b in m_Behaviours)
                try { call(b); } catch (Exception e) { Debug.LogException(e); }
        }

        void SpawnInternal(ulong owner)
        {
            var manager = NetworkManager;
            if (manager == null || !manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!manager.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned");
            m_Manager = manager;
            NetworkObjectId = manager.m_NextObjectId++;
            OwnerClientId = owner;
            IsSpawned = true;
            manager.m_Spawned[NetworkObjectId] = this;
            m_Behaviours = GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();
            Each(b => b.OnNetworkSpawn());
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            m_Manager?.m_Spawned.Remove(NetworkObjectId);
            Each(b => b.OnNetworkDespawn());
            if (destroy && gameObject) Destroy(gameObject);
        }

        void OnDestroy() => Despawn(false);

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            // An unspawned object is left as it is, and no server check is made, unlike Netcode,
            // which throws in both cases; only the new owner's OnGainedOwnership runs here, with
            // no OnLostOwnership for the old owner.
            if (!IsSpawned || newOwnerClientId == OwnerClientId) return;
            OwnerClientId = newOwnerClientId;
            if (IsOwner) Each(b => b.OnGainedOwnership());
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject m_NetworkObject;

        public NetworkObject NetworkObject => m_NetworkObject != null ? m_NetworkObject : m_NetworkObject = GetComponentInParent<NetworkObject>(true);
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnDestroy() { }
    }
}
