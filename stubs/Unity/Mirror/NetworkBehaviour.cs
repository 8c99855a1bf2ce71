// Stand-in for the networking library's networked components (Mirror.NetworkBehaviour, NetworkIdentity): in-process, a command's or RPC's body runs where it is called.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.isConnected;

        public bool isLocalPlayer
        {
            get
            {
                NetworkIdentity identity = GetComponent<NetworkIdentity>();
                return identity != null && identity.isLocalPlayer && NetworkClient.isConnected;
            }
        }

        public NetworkConnectionToClient connectionToClient
        {
            get
            {
                NetworkIdentity identity = GetComponent<NetworkIdentity>();
                return identity != null ? identity.connectionToClient : null;
            }
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartLocalPlayer() { }

        // What the library's weaver generates as a [SyncVar] field's Network<field> setter: sets the
        // field and, with a client active and the value changed, calls the hook (old, new).
        protected void SetSyncVar<T>(ref T field, T value, Action<T, T> hook = null)
        {
            T old = field;
            field = value;
            if (hook != null && NetworkClient.active && !EqualityComparer<T>.Default.Equals(old, value))
                hook(old, value);
        }
    }
}
