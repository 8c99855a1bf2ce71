/*
 * Extends Mirror's NetworkManager to log server transport errors and selected Mirror error logs,
 * report dedicated-match player disconnects and room closure, and run a client reconnect loop.
 * When the client drops without an intentional disconnect, OnClientDisconnect starts
 * ReconnectLoopCoroutine. The loop waits for Mirror to finish tearing down, then calls StartClient
 * again every reconnectIntervalSeconds until it connects or reconnecting is no longer allowed.
 * Once the loop has run long enough, it sends one HTTP reopen request for the current room port
 * and tries two endpoints in turn. A static flag set by MarkIntentionalClientDisconnect suppresses
 * reconnecting until OnStopClient clears it, so it has to be set before the client stops.
 */
using Mirror;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

public class NetManager : NetworkManager
{
    /// <summary>
    /// Wait after Mirror is fully inactive before the first StartClient, measured in unscaled real
    /// time.
    /// </summary>
    private const float InitialReconnectDelaySeconds = 2f;
    /// <summary>
    /// Counted from reconnectStartedAt, so it includes the initial delay, and it is checked only at
    /// the top of each retry iteration.
    /// </summary>
    private const float ReopenTriggerDelaySeconds = 15f;
    /// <summary>
    /// Non-null while the reconnect loop runs; it prevents a second loop and lets StopReconnectLoop
    /// stop this one.
    /// </summary>
    private Coroutine reconnectCoroutine;
    /// <summary>
    /// Limits the reopen request to one per reconnect loop; it is reset at loop start and on
    /// connect.
    /// </summary>
    private bool reopenRequestedThisDisconnect;
    /// <summary>
    /// True while CoRequestReopenForCurrentPort runs, so no second request overlaps it.
    /// </summary>
    private bool reopenRequestInFlight;
    [SerializeField]
    private float reconnectIntervalSeconds = 15f;
    [SerializeField]
    private CanvasGroup reconnectCanvasGroup;

    public static NetManager instance;
    
    /// <summary>
    /// Static so StopNetworkingForSceneChange can set it without an instance; OnStopClient clears
    /// it, so it covers only the current stop.
    /// </summary>
    private static bool s_IntentionalClientDisconnect;

    public override void Awake()
    {
        base.Awake();
        instance = this;
        // Subscribes to the transport active at Awake; OnDestroy unsubscribes from whichever
        // transport is active then.
        Transport.active.OnClientError += OnTransportClientError;
    }

    private void OnDestroy()
    {
        if (Transport.active != null)
        {
            Transport.active.OnClientError -= OnTransportClientError;
        }

        // Routes through StopNetworkingForSceneChange, which marks the disconnect intentional so
        // no reconnect loop starts during teardown.
        if (NetworkServer.active || NetworkClient.active)
        {
            StopNetworkingForSceneChange();
        }
    }

    /// <summary>Stop Mirror client and server before loading another scene.</summary>
    public static void StopNetworkingForSceneChange()
    {
        // Set before any Stop call so the disconnect callbacks those calls trigger skip
        // reconnecting.
        MarkIntentionalClientDisconnect();
        NetworkManager manager = NetworkManager.singleton;
        if (manager != null)
        {
            // Both active means host mode; StopHost stops the client and the server.
            if (NetworkServer.active && NetworkClient.active)
            {
                manager.StopHost();
            }
            else if (NetworkClient.active)
            {
                manager.StopClient();
            }
            else if (NetworkServer.active)
            {
                manager.StopServer();
            }

            return;
        }

        // Fallback with no manager singleton: shuts down Mirror's static client and server
        // directly.
        if (NetworkClient.active)
        {
            NetworkClient.Shutdown();
        }

        if (NetworkServer.active)
        {
            NetworkServer.Shutdown();
        }
    }

    private static void OnTransportClientError(TransportError error, string reason)
    {
        Logger.Log($"Transport client error ({error}): {reason}");
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Removed again in OnStopServer; until then every Unity log passes through the filter
        // below.
        Application.logMessageReceived += ForwardMirrorServerLogToLogger;
        Logger.Log("Mirror server exception logging enabled");
    }

    public override void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason)
    {
        // -1 stands for a null connection in the log line.
        int connId = conn != null ? conn.connectionId : -1;
        Logger.Log($"Mirror server transport error (connId={connId}, {error}): {reason}");
        base.OnServerError(conn, error, reason);
    }

    public override void OnServerTransportException(NetworkConnectionToClient conn, Exception exception)
    {
        int connId = conn != null ? conn.connectionId : -1;
        Logger.Log($"Mirror server transport exception (connId={connId}): {exception}");
        base.OnServerTransportException(conn, exception);
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // Only a connection whose spawned object has a NetPlayer reports its team to GameManager.
        if (conn != null && conn.identity != null)
        {
            NetPlayer np = conn.identity.GetComponent<NetPlayer>();
            if (np != null && GameManager.instance != null)
            {
                GameManager.instance.OnDedicatedMatchPlayerDisconnected(np.myTeam);
            }
        }

        if (conn != null)
        {
            Logger.Log($"Mirror server: client disconnected (connId={conn.connectionId})");
        }

        base.OnServerDisconnect(conn);
    }

    private static void ForwardMirrorServerLogToLogger(string logString, string stackTrace, LogType type)
    {
        // The log hook gets all Unity logs, so it forwards nothing unless the server is running.
        if (!NetworkServer.active)
        {
            return;
        }

        if (!ShouldForwardMirrorServerLog(logString, stackTrace, type))
        {
            return;
        }

        if (string.IsNullOrEmpty(stackTrace))
        {
            Logger.Log($"[Mirror/{type}] {logString}");
        }
        else
        {
            Logger.Log($"[Mirror/{type}] {logString}\n{stackTrace}");
        }
    }

    /// <summary>
    /// Warnings and plain logs are never forwarded. Errors are forwarded only when they contain one
    /// of the listed Mirror phrases. Exceptions are forwarded when the message or stack trace
    /// mentions Mirror. For example, an error "NetworkServer: ..." is forwarded, while a warning
    /// with the same text is not.
    /// </summary>
    private static bool ShouldForwardMirrorServerLog(string message, string stackTrace, LogType type)
    {
        if (type == LogType.Exception) // treat as error as well
        {
            return ContainsMirrorNetworkContext(message, stackTrace);
        }

        if (type != LogType.Error)
        {
            return false;
        }

        return message.Contains("Disconnecting connection:") ||
               message.Contains("NetworkServer:") ||
               message.Contains("because handling a message") ||
               message.Contains("because reading a message") ||
               message.Contains("failed to unpack and invoke") ||
               message.Contains("was too short (messages should start with message id)");
    }

    private static bool ContainsMirrorNetworkContext(string message, string stackTrace)
    {
        return (message != null && (message.Contains("Mirror") || message.Contains("NetworkServer"))) ||
               (stackTrace != null && stackTrace.Contains("Mirror"));
    }

    public static void MarkIntentionalClientDisconnect()
    {
        s_IntentionalClientDisconnect = true;
    }

    public override void OnApplicationQuit()
    {
        // Marks the disconnect before stopping, so a disconnect raised during quit does not
        // restart the loop.
        MarkIntentionalClientDisconnect();
        StopReconnectLoop();
        base.OnApplicationQuit();
    }

    public override void OnStopServer()
    {
        Application.logMessageReceived -= ForwardMirrorServerLogToLogger;
        // On server stop, the replay is flushed and the room is reported closed before Mirror's
        // own shutdown.
        ReplayRecorder.StopAndFlush();
        GameManager.ReportDedicatedMatchRoomClosed();
        base.OnStopServer();
    }

    public override void OnClientConnect()
    {
        base.OnClientConnect();
        Logger.Log("Client connected");
        // Clearing the reopen state lets a later disconnect request a reopen again;
        // StopReconnectLoop also hides the overlay.
        reopenRequestedThisDisconnect = false;
        reopenRequestInFlight = false;
        StopReconnectLoop();
    }

    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();
        Logger.Log("Client disconnected");

        // A loop already running, for example after a failed retry raised another disconnect, is
        // kept and only the overlay is re-shown.
        if (CanAttemptReconnect())
        {
            if (reconnectCoroutine == null)
            {
                reconnectCoroutine = StartCoroutine(ReconnectLoopCoroutine());
            }
            else
            {
                SetReconnectCanvasVisible(true);
            }
        }
        else
        {
            SetReconnectCanvasVisible(false);
        }
    }

    public override void OnStopClient()
    {
        s_IntentionalClientDisconnect = false;
        base.OnStopClient();
    }

    private void StopReconnectLoop()
    {
        if (reconnectCoroutine != null)
        {
            // Stops only the loop; a reopen request already started as its own coroutine keeps
            // running.
            StopCoroutine(reconnectCoroutine);
            reconnectCoroutine = null;
        }

        SetReconnectCanvasVisible(false);
    }

    private void SetReconnectCanvasVisible(bool visible)
    {
        if (reconnectCanvasGroup == null) return;

        reconnectCanvasGroup.alpha = visible ? 1f : 0f;
        reconnectCanvasGroup.interactable = visible;
        reconnectCanvasGroup.blocksRaycasts = visible;
    }

    private IEnumerator ReconnectLoopCoroutine()
    {
        SetReconnectCanvasVisible(true);
        reopenRequestedThisDisconnect = false;
        reopenRequestInFlight = false;

        // Wait until Mirror has actually fully disconnected.
        while (NetworkClient.isConnected || NetworkClient.active)
        {
            yield return null;
        }

        // With defaults, after full disconnect: first StartClient at about 2s, whose wait lasts
        // until about 17s; the next iteration at about 17s passes the 15s check and sends the
        // reopen request alongside the second attempt.
        float reconnectStartedAt = Time.realtimeSinceStartup;
        float initialWaitEnd = Time.realtimeSinceStartup + InitialReconnectDelaySeconds;
        // Every wait rechecks ShouldReconnect, so the loop ends early on connect, game end or an
        // intentional disconnect.
        while (ShouldReconnect() && Time.realtimeSinceStartup < initialWaitEnd)
        {
            yield return null;
        }

        while (ShouldReconnect())
        {
            if (!reopenRequestedThisDisconnect &&
                !reopenRequestInFlight &&
                Time.realtimeSinceStartup - reconnectStartedAt >= ReopenTriggerDelaySeconds)
            {
                reopenRequestedThisDisconnect = true;
                StartCoroutine(CoRequestReopenForCurrentPort());
            }

            // Check if previouss StartClient just failed and cleaned up, or maybe we're in an inconsistent halfway state
            if (NetworkClient.active && !NetworkClient.isConnected)
            {
                // Resets the half-started client; the next iteration then finds it inactive and
                // calls StartClient afresh.
                StopClient();
                yield return null;
            }
            else
            {
                if (!NetworkClient.active)
                {
                    Logger.Log("Reconnect: attempting StartClient");
                    StartClient();
                }

                // After calling StartClient, wait until connected or the retry interval elapses
                float startTime = Time.realtimeSinceStartup;
                while (ShouldReconnect() && Time.realtimeSinceStartup < startTime + reconnectIntervalSeconds)
                {
                    yield return null;
                }
            }
        }

        // Clearing the handle lets a later disconnect start a new loop.
        reconnectCoroutine = null;
        SetReconnectCanvasVisible(false);
    }

    private bool CanAttemptReconnect()
    {
        if (s_IntentionalClientDisconnect)
        {
            return false; // leaving game/menu, no need to keep re-trying
        }

        if (NetworkServer.active) // server never connects to a server
        {
            return false;
        }

        if (GameManager.instance != null && GameManager.instance.isGameEnded)
        {
            return false; // game ended, no need to keep re-trying
        }

        return true;
    }

    private bool ShouldReconnect()
    {
        if (!CanAttemptReconnect()) return false;
        // Connected means the loop's work is done even though reconnecting is still allowed.
        if (NetworkClient.isConnected) return false;

        return true;
    }

    private IEnumerator CoRequestReopenForCurrentPort()
    {
        // Every exit path below clears this again.
        reopenRequestInFlight = true;

        int port = Cupid.RoomPort;
        if (port <= 0)
        {
            Logger.Log("Reconnect: skipping /reopen because room port is invalid");
            reopenRequestInFlight = false;
            yield break;
        }

        string cupidUri = Cupid.CupidURI;
        string password = Cupid.SettingsPassword;
        if (string.IsNullOrWhiteSpace(cupidUri) || string.IsNullOrEmpty(password))
        {
            Logger.Log("Reconnect: skipping /reopen because Cupid URI/password is not available");
            reopenRequestInFlight = false;
            yield break;
        }

        // Escaped because the password goes into the query string.
        string safePassword = UnityWebRequest.EscapeURL(password);
        string queryString = "?password=" + safePassword + "&port=" + port.ToString();
        
        // Tried in order; the second is requested only if the first fails.
        string[] endpointCandidates = new string[] {
            cupidUri.TrimEnd('/') + "/internal/admin/reopen" + queryString,
            cupidUri.TrimEnd('/') + "/reopen" + queryString
        };

        bool success = false;
        for (int i = 0; i < endpointCandidates.Length; i++)
        {
            string url = endpointCandidates[i];
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                yield return request.SendWebRequest();

                // The body is kept for the log line whether or not the request succeeded.
                string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";
                // Needs both a completed transfer and a 2xx code; a completed 404, for example,
                // counts as failure and moves on to the next endpoint.
                if (request.result == UnityWebRequest.Result.Success && request.responseCode >= 200 && request.responseCode < 300)
                {
                    Logger.Log("Reconnect: /reopen success on port " + port.ToString() + ". Response: " + responseText);
                    success = true;
                    break;
                }
                else
                {
                    // Logs only the part of the URL before '?', leaving out the query string.
                    Logger.Log("Reconnect: /reopen failed at " + url.Split('?')[0] + " status " + request.responseCode.ToString() + " error: " + request.error + " body: " + responseText);
                }
            }
        }

        if (!success)
        {
            Logger.Log("Reconnect: all /reopen endpoint attempts failed.");
        }

        // reopenRequestedThisDisconnect stays true, so a failed reopen is not retried within the
        // same loop.
        reopenRequestInFlight = false;
    }
}
