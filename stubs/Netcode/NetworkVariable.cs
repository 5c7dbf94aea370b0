// Stand-in for Unity Netcode's NetworkVariable and RPC attributes, written for this project: a value with
// a change event; an RPC call runs its body in this process (host and solo are server and client at once).
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T m_Value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) { m_Value = value; }

        public T Value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                var previous = m_Value;
                m_Value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute { public RpcAttribute(SendTo target) { } }

    public struct RpcReceiveParams { public ulong SenderClientId; }

    // default: sent by the local client, which on a host is the server (id 0).
    public struct RpcParams { public RpcReceiveParams Receive; }
}
