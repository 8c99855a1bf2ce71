// Stand-in for the networking library's server and client state (Mirror.NetworkServer, NetworkClient, NetworkConnectionToClient): in-process, with simulated remote connections and the console's join/leave.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    public class NetworkConnectionToClient
    {
        public readonly int connectionId;
        public NetworkIdentity identity { get; internal set; }
        public bool isReady { get; internal set; }
        // What the connection asked for when it joined (the console's team word).
        public object authenticationData;

        public NetworkConnectionToClient(int connectionId)
        {
            this.connectionId = connectionId;
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
        public static bool isConnected { get; internal set; }

        public static void Shutdown()
        {
            active = false;
            isConnected = false;
        }
    }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static NetworkConnectionToClient localConnection { get; private set; }
        internal static int listenPort;
        private static int nextConnectionId = 1;

        internal static void Reset()
        {
            active = false;
            connections.Clear();
            localConnection = null;
            listenPort = 0;
            NetworkClient.Shutdown();
        }

        internal static void Listen(int port)
        {
            active = true;
            listenPort = port;
            Call(SceneBehaviours(), b => b.OnStartServer());
        }

        internal static NetworkConnectionToClient AddLocalConnection()
        {
            localConnection = new NetworkConnectionToClient(0);
            connections[0] = localConnection;
            return localConnection;
        }

        /// <summary>A remote client connects (simulated): it gets the manager's player prefab like a real client.</summary>
        public static NetworkConnectionToClient SimulateConnect(string team = null)
        {
            // Ids come from a counter that starts at 1 and that Reset does not rewind, so they are
            // never reused within a process; in Mirror the transport supplies connection ids.
            NetworkConnectionToClient conn = new NetworkConnectionToClient(nextConnectionId++) { authenticationData = team };
            connections[conn.connectionId] = conn;
            AddPlayer(conn);
            return conn;
        }

        internal static void AddPlayer(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            GameObject prefab = NetworkManager.singleton != null ? NetworkManager.singleton.playerPrefab : null;
            if (prefab == null)
                return;
            // The player always spawns at the prefab's own position and rotation, while Mirror's
            // default OnServerAddPlayer places it at a start position when one is registered.
            GameObject player = Object.Instantiate(prefab);
            player.name = $"{prefab.name} [connId={conn.connectionId}]";
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            if (identity == null)
                identity = player.AddComponent<NetworkIdentity>();
            identity.connectionToClient = conn;
            identity.isLocalPlayer = conn == localConnection;
            conn.identity = identity;
            NetworkBehaviour[] behaviours = player.GetComponents<NetworkBehaviour>();
            Call(behaviours, b => b.OnStartServer());
            if (NetworkClient.isConnected)
            {
                Call(behaviours, b => b.OnStartClient());
                if (identity.isLocalPlayer)
                    Call(behaviours, b => b.OnStartLocalPlayer());
            }
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            if (conn.identity == null)
                return;
            NetworkBehaviour[] behaviours = conn.identity.GetComponents<NetworkBehaviour>();
            Call(behaviours, b => b.OnStopServer());
            Object.Destroy(conn.identity.gameObject);
            conn.identity = null;
        }

        internal static void Disconnect(NetworkConnectionToClient conn)
        {
            if (!connections.Remove(conn.connectionId))
                return;
            if (conn == localConnection)
                localConnection = null;
            conn.isReady = false;
            if (NetworkManager.singleton != null)
                NetworkManager.singleton.OnServerDisconnect(conn);
            else
                DestroyPlayerForConnection(conn);
        }

        public static void DisconnectAll()
        {
            foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(connections.Values))
            {
                // The host's own client goes down with its connection.
                if (conn == localConnection && NetworkClient.active && NetworkManager.singleton != null)
                    NetworkManager.singleton.StopClient();
                else
                    Disconnect(conn);
            }
        }

        public static void Shutdown()
        {
            DisconnectAll();
            if (active)
                Call(SceneBehaviours(), b => b.OnStopServer());
            active = false;
            listenPort = 0;
        }

        // The scene's networked objects (everything but the players), which start and stop with the server and client.
        internal static List<NetworkBehaviour> SceneBehaviours()
        {
            List<NetworkBehaviour> list = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour b in Object.FindObjectsByType<NetworkBehaviour>(FindObjectsSortMode.None))
            {
                NetworkIdentity identity = b.GetComponent<NetworkIdentity>();
                if (identity == null || identity.connectionToClient == null)
                    list.Add(b);
            }
            return list;
        }

        internal static void Call(IEnumerable<NetworkBehaviour> behaviours, Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour b in behaviours)
            {
                if (b == null)
                    continue;
                try
                {
                    callback(b);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, b);
                }
            }
        }

        /// <summary>The console's <c>join [red|blue]</c> and <c>leave [red|blue|id]</c> (simulated remote clients).</summary>
        public static bool ConsoleExecute(string command, string[] args, TextWriter output)
        {
            if (command != "join" && command != "leave")
                return false;
            string arg = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : null;
            if (!active)
            {
                output.WriteLine($"{command}: no server is running");
                return true;
            }

            if (command == "join")
            {
                if (arg != null && arg != "red" && arg != "blue")
                {
                    output.WriteLine("usage: join [red|blue]");
                    return true;
                }
                NetworkConnectionToClient joined = SimulateConnect(arg);
                output.WriteLine($"joined: connection {joined.connectionId} ({joined.authenticationData ?? "no team"})");
                return true;
            }

            NetworkConnectionToClient found = null;
            foreach (NetworkConnectionToClient conn in connections.Values)
            {
                if (conn == localConnection)
                    continue;
                bool match = arg == null
                    || (int.TryParse(arg, out int id) && conn.connectionId == id)
                    || string.Equals(conn.authenticationData as string, arg, StringComparison.OrdinalIgnoreCase);
                if (match && (found == null || arg == null))
                    found = conn;
            }
            if (found == null)
            {
                output.WriteLine($"leave: no connection {arg ?? ""}".TrimEnd());
                return true;
            }
            Disconnect(found);
            output.WriteLine($"left: connection {found.connectionId}");
            return true;
        }
    }
}
