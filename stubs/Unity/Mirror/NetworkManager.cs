// Stand-in for the networking library's manager (Mirror.NetworkManager): host, server and client in one process, no sockets.
using System;
using System.Collections;
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;

        public string networkAddress = "localhost";
        public GameObject playerPrefab;

        private int connectAttempt;

        public virtual void Awake()
        {
            if (singleton != null && singleton != this)
            {
                Destroy(gameObject);
                return;
            }
            // A first manager (start, or a fresh boot) begins with no server or client.
            if (singleton == null)
                NetworkServer.Reset();
            singleton = this;
            DontDestroyOnLoad(gameObject);
            Transport.active = GetComponent<Transport>();
        }

        public void StartServer()
        {
            if (NetworkServer.active)
                return;
            Debug.Log($"Mirror: server listening on port {Transport.active.port}");
            NetworkServer.Listen(Transport.active.port);
            OnStartServer();
        }

        public void StartHost()
        {
            StartServer();
            StartClient();
        }

        // Connects to a server of this process on the transport's port; with none, fails like an
        // unreachable server after a short delay.
        public void StartClient()
        {
            if (NetworkClient.active)
                return;
            NetworkClient.active = true;
            int attempt = ++connectAttempt;
            if (NetworkServer.active && NetworkServer.listenPort == Transport.active.port)
            {
                NetworkClient.isConnected = true;
                NetworkServer.AddLocalConnection();
                NetworkServer.Call(NetworkServer.SceneBehaviours(), b => b.OnStartClient());
                OnClientConnect();
            }
            else
            {
                StartCoroutine(FailConnect(attempt));
            }
        }

        private IEnumerator FailConnect(int attempt)
        {
            yield return new WaitForSecondsRealtime(1f);
            if (attempt != connectAttempt || !NetworkClient.active)
                yield break;
            // networkAddress only appears in this message: unlike Mirror, no address is resolved
            // or dialled.
            Transport.active.OnClientError?.Invoke(TransportError.Timeout, $"Connection to {networkAddress}:{Transport.active.port} timed out: no server answered");
            OnClientDisconnect();
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active)
                return;
            OnStopServer();
            NetworkServer.Shutdown();
        }

        public void StopClient()
        {
            if (!NetworkClient.active)
                return;
            connectAttempt++;
            bool wasConnected = NetworkClient.isConnected;
            NetworkClient.Shutdown();
            if (NetworkServer.localConnection != null)
                NetworkServer.Disconnect(NetworkServer.localConnection);
            if (wasConnected)
                OnClientDisconnect();
            OnStopClient();
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason) { }
        public virtual void OnServerTransportException(NetworkConnectionToClient conn, Exception exception) { }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        public virtual void OnClientConnect()
        {
            if (NetworkServer.localConnection != null)
                NetworkServer.AddPlayer(NetworkServer.localConnection);
        }

        public virtual void OnClientDisconnect()
        {
            StopClient();
        }

        public virtual void OnStopClient() { }

        public virtual void OnApplicationQuit()
        {
            if (NetworkClient.active)
                StopClient();
            if (NetworkServer.active)
                StopServer();
        }
    }
}
