/*
 * Runs a two-team puck match in which the server decides turn order, the turn timer, goals,
 * scoring and the end of the match, and sends the results to clients through Mirror SyncVars and
 * RPCs. On a dedicated server it also reports each side's join, the entry-fee collection, the
 * winner and room closure to an internal HTTP match API, and it holds kickoff until the fees are
 * collected. Disconnects, explicit leaves and repeated turn skips all become forfeits that go
 * through EndMatch. EndMatch runs only once: it sets the ended flag, records the participation
 * flags, reports the winner and starts the game-over flow on every peer. Static properties carry
 * the local team, the players and the match outcome across scene loads, and ClearMatchSession
 * resets them. The single instance assigned in Awake backs the static accessors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;

/// <summary>
/// The two sides of a match. Several server checks reject any value that is neither of these two.
/// </summary>
public enum Team
{
    Red,
    Blue
}

public class GameManager : NetworkBehaviour
{
	/// <summary>
	/// A fixed participation reward amount. LocalPlayerEarnedParticipationCc decides whether the
	/// local player receives it for the match just played.
	/// </summary>
	public const int ParticipationCcAmount = 100;

    /// <summary>
    /// Length of a turn in seconds. HandleTurnTimer adds Time.deltaTime to turnTimerCounter until
    /// the counter reaches this value, and at that point the turn counts as expired.
    /// </summary>
    public int turnTimer = 10;
    /// <summary>
    /// The server rewrites this every Update from IsMoving(). Clients read it to hold back the
    /// timer beep, and CoroutineSwitchTeams waits on it before handing over the turn.
    /// </summary>
    [SyncVar] public bool m_isMoving = false;
    /// <summary>
    /// Server code writes through these Network* properties so that Mirror's SetSyncVar records the
    /// change for replication and runs the hook where one is given.
    /// </summary>
    public bool Networkm_isMoving { get => m_isMoving; set => SetSyncVar(ref m_isMoving, value); }
    /// <summary>
    /// Drives the waiting-for-opponent panel through its hook. The server's Update sets it once
    /// both players are present and, on a dedicated match, once the entry fees are collected.
    /// </summary>
    [SyncVar(hook = nameof(OnGameStartedChanged))] public bool gameStarted = false;
    public bool NetworkgameStarted { get => gameStarted; set => SetSyncVar(ref gameStarted, value, OnGameStartedChanged); }
    /// <summary>
    /// Set only by EndMatch or the shutdown settle. It gates the turn timer, goal handling,
    /// forfeits and any second end of the match.
    /// </summary>
    [SyncVar] public bool isGameEnded = false;
    public bool NetworkisGameEnded { get => isGameEnded; set => SetSyncVar(ref isGameEnded, value); }

    /// <summary>Set from next LevelLoadManager scene before client connects; cleared on main menu / disconnect.</summary>
    public static Team MyTeam { get; set; } = Team.Red;

    /// <summary>
    /// Per-session player records. ClearMatchSession resets both to null.
    /// </summary>
    public static MatchmadePlayer RedPlayer { get; set; }
    public static MatchmadePlayer BluePlayer { get; set; }
    /// <summary>RC winner prize amount from match; passed to MatchReveal Continue button.</summary>
    public static int MatchRcPrizeCoins { get; set; } = 0;

    /// <summary>
    /// One-shot flag for the room-closed report. It is static and ClearMatchSession does not touch
    /// it, so status -1 is sent at most once for each process.
    /// </summary>
    private static bool _dedicatedRoomClosedReported;

    /// <summary>
    /// A side that disconnects gets this many seconds of real time (Time.realtimeSinceStartup) to
    /// come back before HandleDisconnectForfeitTimers gives the match to the other side.
    /// </summary>
    private const float DisconnectForfeitGraceSeconds = 15f;
    /// <summary>
    /// When the same team lets its timer run out on two of its turns in a row, the opponent wins by
    /// forfeit.
    /// </summary>
    private const int ConsecutiveSkipsToForfeit = 2;

    /// <summary>
    /// Per-side flags that make sure each side's join PATCH is sent at most once, even if the
    /// player reconnects.
    /// </summary>
    private bool _dedicatedReportedRedJoin;
    private bool _dedicatedReportedBlueJoin;
    /// <summary>
    /// Becomes true only when a join PATCH response says the entries were collected or already
    /// collected. It gates dedicated kickoff, winner reporting and the forfeit timers.
    /// </summary>
    private bool _entriesCollected;
    /// <summary>
    /// Set when the collect attempt gets a non-2xx reply. It keeps Update from ever starting the
    /// match.
    /// </summary>
    private bool _collectFailed;
    /// <summary>
    /// Once true, neither EndMatch nor the shutdown settle reports a winner again.
    /// </summary>
    private bool _winnerSettled;
    private bool _replayRecordingStarted;
    /// <summary>
    /// Whether each side is currently connected. Team assignment sets these; disconnects and
    /// explicit forfeits clear them.
    /// </summary>
    private bool _redConnected;
    private bool _blueConnected;
    /// <summary>
    /// Count of expired turns in a row for each team. A real shot by that team resets its count to
    /// 0.
    /// </summary>
    private int _consecutiveSkipsRed;
    private int _consecutiveSkipsBlue;
    /// <summary>
    /// A value of -1 means no grace deadline is pending. The timer checks require a positive value,
    /// so no side forfeits until a disconnect has actually set a deadline.
    /// </summary>
    private float _redForfeitDeadline = -1f;
    private float _blueForfeitDeadline = -1f;
    /// <summary>
    /// Sides in the order they disconnected, with the newest last. When both sides are gone, the
    /// last one to leave is treated as the winner.
    /// </summary>
    private readonly List<Team> _disconnectOrder = new List<Team>();

    /// <summary>Reset when a new client session starts (Lobby via MatchAssigner).</summary>
    public static void ClearMatchSession()
    {
        // The finished flags go back to true and the outcome goes back to a non-forfeit Red
        // result, so a new session starts as if both sides had completed. The dedicated reporting
        // settings are left unchanged.
        MyTeam = Team.Red;
        RedPlayer = null;
        BluePlayer = null;
        MatchRcPrizeCoins = 0;
        RedFinishedMatch = true;
        BlueFinishedMatch = true;
        MatchWinningTeam = Team.Red;
        MatchEndedByForfeit = false;
    }

    /// <summary>Local replica: set when the authority finalizes winner (GameOver).</summary>
    public static bool RedFinishedMatch { get; private set; } = true;
    public static bool BlueFinishedMatch { get; private set; } = true;
    /// <summary>
    /// Final outcome for this match (same on both clients after GameOver).
    /// </summary>
    public static Team MatchWinningTeam { get; private set; }
    /// <summary>
    /// Set together with the finished flags and the winning team by ApplyParticipationCcFlags.
    /// </summary>
    public static bool MatchEndedByForfeit { get; private set; }

    /// <summary>
    /// True when the local player earns the participation CC for this match.
    /// Connected peers always earn it; a winning forfeit grants it to the survivor; a losing forfeit does not.
    /// Timeouts without forfeit are still "finished" for full CC.
    /// </summary>
    public static bool LocalPlayerEarnedParticipationCc
    {
        // Example: local team Blue, Blue finished, forfeit true and Red the winner gives false.
        // Local team Red that finished a match won on goals gives true, whoever won.
        get
        {
            bool finished = MyTeam == Team.Blue ? BlueFinishedMatch : RedFinishedMatch;
            if (!finished) return false;
            if (!MatchEndedByForfeit) return true;
            return MyTeam == MatchWinningTeam;
        }
    }

    /// <summary>
    /// Raised with the new team from the SelectedTeam hook, and also directly after server-side
    /// turn changes.
    /// </summary>
    public static System.Action<Team> OnTeamChanged;

    /// <summary>MatchHistory id from AssignNetworkMatch; when &gt; 0 the server reports game state to the internal match API.</summary>
    public static int DedicatedMatchId { get; private set; } = 0;

    /// <summary>Secret used for the join, winner and room-closed calls.</summary>
    public static string DedicatedMatchSecret { get; private set; } = "";

    /// <summary>
    /// Base URL for every internal match API call, including the L10 lookups.
    /// ConfigureDedicatedMatchReporting replaces it with a value that has its trailing slashes
    /// trimmed.
    /// </summary>
    public static string DedicatedInternalApiBase { get; private set; } =
        "https://matchapi.example";

    /// <summary>
    /// An empty secret argument falls back to the DEDICATED_SERVER_SECRET environment variable, and
    /// then to a fixed built-in value, so DedicatedMatchSecret is never empty after this call. A
    /// blank URL keeps the previous base. A match id of 0 or less turns off every report that
    /// checks DedicatedMatchId. The log line shows only whether the secret is set, never its text.
    /// </summary>
    public static void ConfigureDedicatedMatchReporting(int matchId, string secret = null, string internalApiBaseUrl = null)
    {
        DedicatedMatchId = matchId;
        if (string.IsNullOrEmpty(secret))
            secret = Environment.GetEnvironmentVariable("DEDICATED_SERVER_SECRET");
        DedicatedMatchSecret = string.IsNullOrEmpty(secret) ? "YOUR_DEDICATED_SERVER_SECRET" : secret;
        if (!string.IsNullOrWhiteSpace(internalApiBaseUrl))
            DedicatedInternalApiBase = internalApiBaseUrl.TrimEnd('/');
        Logger.Log($"Configured dedicated match reporting for match id {matchId} with secret {(string.IsNullOrEmpty(DedicatedMatchSecret) ? "(empty)" : "(set)")} and internal api base {DedicatedInternalApiBase}");
    }

    /// <summary>
    /// Result of <see cref="RequestDedicatedRematch"/>: Success is true if the server replied 200 with JSON ok:true.
    /// HTTP errors / network failure / ok:false are reported as success=false with a short error string for UI.
    /// </summary>
    public readonly struct DedicatedRematchResult
    {
        public readonly bool Success;
        /// <summary>HTTP status when a response was received; 0 for transport failure or non-JSON body.</summary>
        public readonly long HttpStatusCode;
        public readonly MatchmadeResponse Response;
        public readonly string ErrorMessage;

        public DedicatedRematchResult(bool success, long httpStatusCode, MatchmadeResponse response, string errorMessage)
        {
            Success = success;
            HttpStatusCode = httpStatusCode;
            Response = response;
            // A null error message becomes an empty string, so callers can show ErrorMessage
            // without checking for null.
            ErrorMessage = errorMessage ?? "";
        }
    }

    /// <summary>
    /// Headless only. POST /api/match/rematch while still inside the finished match — frees MatchAssigner queue so both clients can match their rematch vote.
    /// Blocking; sleeps in a loop until the request completes.
    /// <paramref name="secret"/> / <paramref name="internalApiBaseUrl"/>: optional; when empty, uses the last
    /// <see cref="ConfigureDedicatedMatchReporting"/> values (match server). Callers may surface Success/Error for UI.
    /// </summary>
    public static DedicatedRematchResult RequestDedicatedRematch(
        int userRedId,
        int userBlueId,
        int entryFee,
        string secret = null,
        string internalApiBaseUrl = null)
    {
        // Empty arguments fall back to the values stored by ConfigureDedicatedMatchReporting. A
        // base URL passed here is trimmed the same way the stored one is.
        string sec = string.IsNullOrEmpty(secret) ? DedicatedMatchSecret : secret;
        string baseUrl = string.IsNullOrEmpty(internalApiBaseUrl)
            ? DedicatedInternalApiBase
            : internalApiBaseUrl.TrimEnd('/');
        if (string.IsNullOrEmpty(sec))
            return new DedicatedRematchResult(false, 0, null, "Missing dedicated server secret");
        if (string.IsNullOrEmpty(baseUrl))
            return new DedicatedRematchResult(false, 0, null, "Missing internal API base URL");

        DedicatedRematchRequestBody body = new DedicatedRematchRequestBody
        {
            user_red_id = userRedId,
            user_blue_id = userBlueId,
            entry_fee = entryFee
        };
        string json = JsonUtility.ToJson(body);

        // The polling loop sleeps 16 ms on each pass until the request finishes, so the calling
        // thread stays blocked for the whole round trip.
        using (UnityWebRequest req = DedicatedMatchInternalApi.BuildRematchRequest(baseUrl, sec, json))
        {
            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            while (!op.isDone)
                System.Threading.Thread.Sleep(16);

            string t = req.downloadHandler != null ? req.downloadHandler.text : "";
            long httpStatus = req.responseCode;

            // Connection and data-processing failures return at once with the transport error. A
            // ProtocolError (an HTTP error status) continues, so the error text in the body can
            // still be used.
            if (req.result != UnityWebRequest.Result.Success && req.result != UnityWebRequest.Result.ProtocolError)
            {
                string net = string.IsNullOrEmpty(req.error) ? "Network error" : req.error;
                Logger.Log("Dedicated rematch POST failed (transport): " + net + " " + req.url);
                return new DedicatedRematchResult(false, httpStatus, null, net);
            }

            // Only exactly 200 is treated as a possible success. Any other status, including other
            // 2xx codes, goes to the error path below.
            if (httpStatus == 200)
            {
                try
                {
                    MatchmadeResponse parsed = JsonUtility.FromJson<MatchmadeResponse>(t);
                    if (parsed != null && parsed.ok)
                        return new DedicatedRematchResult(true, httpStatus, parsed, "");
                    // A 200 reply whose ok is false still returns the parsed response. Its message
                    // comes from the error envelope when there is one, and otherwise is
                    // "Unexpected response".
                    string apiErr = TryParseRematchErrorMessage(t);
                    Logger.Log("Dedicated rematch POST 200 but ok=false or parse issue: " + t);
                    return new DedicatedRematchResult(false, httpStatus, parsed, string.IsNullOrEmpty(apiErr) ? "Unexpected response" : apiErr);
                }
                catch (Exception ex)
                {
                    Logger.Log("Dedicated rematch POST: could not parse success body: " + ex.Message + " body=" + t);
                    return new DedicatedRematchResult(false, httpStatus, null, ex.Message);
                }
            }

            // Picks the error text in this order: the envelope's error field, then the raw body,
            // then "HTTP " plus the status. For example, a 404 with an empty body gives "HTTP
            // 404".
            string apiMsg = TryParseRematchErrorMessage(t);
            if (string.IsNullOrEmpty(apiMsg))
                apiMsg = string.IsNullOrEmpty(t) ? "HTTP " + httpStatus.ToString() : t;
            Logger.Log("Dedicated rematch POST failed: " + httpStatus.ToString() + " " + apiMsg);
            return new DedicatedRematchResult(false, httpStatus, null, apiMsg);
        }
    }

    /// <summary>Reads Express JSON { "error": "..." } when present.</summary>
    private static string TryParseRematchErrorMessage(string json)
    {
        // Returns "" when nothing usable is found. A body that is JSON of another shape leaves
        // error empty, and a body that is not JSON throws inside the try and is ignored.
        if (string.IsNullOrEmpty(json))
            return "";
        try
        {
            DedicatedRematchErrorEnvelope env = JsonUtility.FromJson<DedicatedRematchErrorEnvelope>(json);
            if (env != null && !string.IsNullOrEmpty(env.error))
                return env.error;
        }
        catch
        {
            // not our error shape
        }
        return "";
    }

    /// <summary>
    /// Server only: if match finalization is still pending (e.g. host Quit / app closed before grace timers fired),
    /// POST status 3 + winner with the forfeiting side recorded as disconnected. Call before <see cref="ReportDedicatedMatchRoomClosed"/>.
    /// Safe to call multiple times; no-op if already settled.
    /// </summary>
    public static void SettleWinnerIfNeededBeforeShutdown()
    {
        // When no match scene is loaded there is no instance, so there is nothing to settle.
        if (instance == null)
            return;
        instance.SettleWinnerIfNeededBeforeShutdownInstance();
    }

    /// <summary>
    /// Called from <see cref="ServerManager.OnStopServer"/> so the host can leave the match before status -1.
    /// One-shot for this process lifetime; safe if nothing was assigned yet.
    /// </summary>
    public static void ReportDedicatedMatchRoomClosed()
    {
        // Settling first means the winner PATCH finishes before status -1 is sent for the room.
        SettleWinnerIfNeededBeforeShutdown();
        // The flag is set before the request is sent, so a failed status -1 call is logged but
        // never tried again.
        if (_dedicatedRoomClosedReported)
            return;
        if (DedicatedMatchId <= 0 || string.IsNullOrEmpty(DedicatedMatchSecret))
            return;

        _dedicatedRoomClosedReported = true;
        // Sends status -1 and blocks with the same 16 ms polling loop used for the rematch call.
        using (UnityWebRequest req = DedicatedMatchInternalApi.BuildRequest(DedicatedInternalApiBase, DedicatedMatchId, DedicatedMatchSecret, "{\"status\":-1}"))
        {
            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            while (!op.isDone)
                System.Threading.Thread.Sleep(16);
            DedicatedMatchInternalApi.LogIfFailed(req);
        }
    }

    private static string Iso8601UtcNow()
    {
        // Gives UTC with millisecond precision and a literal Z. The invariant culture keeps the
        // digits and separators the same on every system locale.
        return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static bool isMoving
    {
        // Reads from the scene's instance, so it depends on Awake having already run.
        get { return instance.IsMoving(); }
    }

    /// <summary>
    /// SyncVar hook - called when gameStarted changes on clients
    /// </summary>
    private void OnGameStartedChanged(bool oldStarted, bool newStarted)
    {
        // Runs on clients when the synced flag changes. It hides the waiting panel and switches
        // the crowd to normal noise when the game starts, and shows the panel again if the flag
        // goes back to false.
        if (newStarted)
        {
            GameCanvas.instance.HideWaitingForOpponentPanel();
            if (AudioManager.instance != null)
                AudioManager.instance.SetCrowdNoiseType(CrowdNoiseType.Normal);
        }
        else
        {
            GameCanvas.instance.ShowWaitingForOpponentPanel();
        }
    }

    private void OnSelectedTeamChanged(Team oldTeam, Team newTeam)
    {
        Logger.Log($"Selected team changed from {oldTeam} to {newTeam}");
        OnTeamChanged?.Invoke(newTeam);
        // OnTeamChanged is raised for every change, but the whistle only plays on a client, after
        // the game has started, and when the team really differs.
        if (!isClient || !gameStarted || oldTeam == newTeam)
            return;
        if (AudioManager.instance != null)
            AudioManager.instance.PlayRefereeWhistle();
    }

    public static bool NoPuckSelected
    {
        // True when no puck is selected on the instance.
        get { return instance.NetworkselectedPuck == null; }
    }

    /// <summary>
    /// The setter writes the mass of every registered puck. The getter uses the first puck as the
    /// value for all of them and returns 1 when none are registered.
    /// </summary>
    public float puckMass
    {
        set
        {
            foreach (Puck puck in pucks)
            {
                puck.rb.mass = value;
            }
        }

        get
        {
            if (pucks.Count > 0)
            {
                return pucks[0].rb.mass;
            }
            else
            {
                return 1f;
            }
        }
    }

    /// <summary>
    /// Works like puckMass but for linear damping, and returns 0 when no pucks are registered.
    /// </summary>
    public float puckDrag
    {
        set
        {
            foreach (Puck puck in pucks)
            {
                puck.rb.linearDamping = value;
            }
        }

        get
        {
            if (pucks.Count > 0)
            {
                return pucks[0].rb.linearDamping;
            }
            else
            {
                return 0f;
            }
        }
    }

    /// <summary>
    /// The base impulse. OnPointerUp multiplies it by puckForceCurve evaluated at the drag length.
    /// </summary>
    public float puckForce = 20;
    /// <summary>
    /// The multiplier falls linearly from 3 at a pull of 0 to 1 at a pull of 1. For example, a pull
    /// of 1 (the default minimum drag) gives 20 × 1 = 20 as the impulse.
    /// </summary>
    public AnimationCurve puckForceCurve = AnimationCurve.Linear(0, 3, 1, 1);
    /// <summary>
    /// Seconds over which CoroutinePostLaunch raises the ball's damping from 0 to 10 after each
    /// shot.
    /// </summary>
    public float ballMoveTime = 3;
    public float puckDragClampMax = 5;
    /// <summary>
    /// A drag shorter than this cancels the selection instead of launching.
    /// </summary>
    public float puckDragMinClamp = 1;
    /// <summary>
    /// GetClosestPuck ignores pucks farther than this from the pointer.
    /// </summary>
    public float puckSelectMaxDistance = 4;
    [Header("Field bounds")]
    [Tooltip("Pitch width (X). Length (Y) is fieldSize × 2. Origin-centered; used for boundary-based camera zoom while dragging.")]
    public float fieldSize = 10f;
    [Tooltip("Exponent on distance-to-boundary (0–1). >1 = subtle at center, ramps up mostly near the boundary; 1 = linear.")]
    [Min(0.01f)]
    public float cameraStretchBoundaryExponent = 2.5f;
    [Header("Timer Flash Settings")]
    [Tooltip("Minimum flash speed when timer is at 5 seconds")]
    public float minFlashSpeed = 10f;
    [Tooltip("Maximum flash speed when timer is at 0 seconds")]
    public float maxFlashSpeed = 20f;
    /// <summary>
    /// Holds the previous frame's remaining time, so UpdateTimerColor can notice a timer reset as
    /// an upward jump.
    /// </summary>
    private float lastRemainingTime = 10f; // Assuming turnTimer starts at 10
    /// <summary>
    /// -1 means no second has been recorded yet, so the next value seen is stored without a beep.
    /// </summary>
    private int _lastTurnTimerBeepFloor = -1;

    /// <summary>
    /// Multiplier blended from <paramref name="centerMultiplier"/> at the field center to
    /// <paramref name="boundaryMultiplier"/> at the field bounds.
    /// </summary>
    public float GetCameraStretchDistanceMultiplier(Vector3 puckWorldPosition, float centerMultiplier = 0.3f, float boundaryMultiplier = 1f)
    {
        // Uses a rectangle centred on the origin, fieldSize wide and 2 × fieldSize long, and takes
        // the larger of the two normalized offsets. Example with fieldSize 10 and a puck at (2.5,
        // 0): offX is 0.5 and offY is 0, the blend is 0.5^2.5 ≈ 0.177, and the result is about 0.3
        // + 0.7 × 0.177 ≈ 0.42. At or beyond the bounds the clamp gives exactly
        // boundaryMultiplier.
        if (fieldSize <= Mathf.Epsilon)
            return boundaryMultiplier;

        float halfWidth = fieldSize * 0.5f;
        float halfLength = fieldSize;
        float offX = Mathf.Abs(puckWorldPosition.x) / halfWidth;
        float offY = Mathf.Abs(puckWorldPosition.y) / halfLength;
        float ts = Mathf.Clamp01(Mathf.Max(offX, offY));
        float blend = Mathf.Pow(Mathf.Clamp01(ts), cameraStretchBoundaryExponent);
        return Mathf.Lerp(centerMultiplier, boundaryMultiplier, blend);
    }

    [Header("Misc")]
    public List<Puck> pucks = new List<Puck>();

    void Awake()
    {
        // The last GameManager to wake becomes the instance that all the static accessors use.
        instance = this;
    }

    /// <summary>
    /// In the editor, draws the XY rectangle that GetCameraStretchDistanceMultiplier treats as the
    /// field bounds. The previous gizmo colour is put back afterwards.
    /// </summary>
    void OnDrawGizmos()
    {
        if (fieldSize <= Mathf.Epsilon)
            return;

        float halfWidth = fieldSize * 0.5f;
        float halfLength = fieldSize;
        Vector3 c = Vector3.zero;
        Vector3 r = new Vector3(halfWidth, 0f, 0f);
        Vector3 u = new Vector3(0f, halfLength, 0f);
        Vector3 a = c - r - u;
        Vector3 b = c + r - u;
        Vector3 d = c + r + u;
        Vector3 e = c - r + u;

        Color previous = Gizmos.color;
        Gizmos.color = new Color(1f, 0.92f, 0.016f, 0.85f);
        Gizmos.DrawLine(a, b);
        Gizmos.DrawLine(b, d);
        Gizmos.DrawLine(d, e);
        Gizmos.DrawLine(e, a);
        Gizmos.color = previous;
    }

    /// <summary>
    /// Invoked on the dedicated server from <see cref="NetPlayer.OnStartServer"/> when a player picks red or blue.
    /// Each side's first join sends a PATCH with its joined_at time; once both sides have joined, the PATCH attempts the entry-fee collection.
    /// </summary>
    public void OnMatchPlayerTeamAssigned(Team team)
    {
        // The connection flags and forfeit deadline are updated before the reporting check, so a
        // reconnecting side cancels its pending forfeit even when nothing is reported.
        Logger.Log($"Dedicated join: team assigned {team} isServer={isServer} matchId={DedicatedMatchId} secretEmpty={string.IsNullOrEmpty(DedicatedMatchSecret)} redJoin={_dedicatedReportedRedJoin} blueJoin={_dedicatedReportedBlueJoin} collected={_entriesCollected}");
        if (!isServer)
            return;
        if (team == Team.Red)
        {
            _redConnected = true;
            _redForfeitDeadline = -1f;
        }
        else if (team == Team.Blue)
        {
            _blueConnected = true;
            _blueForfeitDeadline = -1f;
        }
        if (DedicatedMatchId <= 0 || string.IsNullOrEmpty(DedicatedMatchSecret))
        {
            Logger.Log($"Dedicated join: skipping PATCH (matchId={DedicatedMatchId}, secretEmpty={string.IsNullOrEmpty(DedicatedMatchSecret)})");
            return;
        }
        // Counts every NetPlayer in the scene. The PATCH sends status 2 when at least two players
        // are present and status 1 otherwise.
        int connectedPlayers = FindObjectsByType<NetPlayer>(FindObjectsSortMode.None).Length;
        string joinNow = Iso8601UtcNow();

        if (team == Team.Red && !_dedicatedReportedRedJoin)
        {
            _dedicatedReportedRedJoin = true;
            int statusRed = connectedPlayers >= 2 ? 2 : 1;
            // This is worked out after this side's flag is set, so it is true only for whichever
            // side joins second. Example: Red joins first and sends false; Blue joins later and
            // sends true, and that request is the collect attempt.
            bool collectRed = _dedicatedReportedRedJoin && _dedicatedReportedBlueJoin;
            string jsonRed = "{\"red_joined_at\":\"" + joinNow + "\",\"status\":" + statusRed + "}";
            Logger.Log($"Dedicated join: starting red PATCH collectAttempt={collectRed} players={connectedPlayers} body={jsonRed}");
            StartCoroutine(CoDedicatedMatchJoinPatch(DedicatedInternalApiBase, DedicatedMatchId, DedicatedMatchSecret, jsonRed, collectRed));
        }
        else if (team == Team.Blue && !_dedicatedReportedBlueJoin)
        {
            _dedicatedReportedBlueJoin = true;
            int statusBlue = connectedPlayers >= 2 ? 2 : 1;
            bool collectBlue = _dedicatedReportedRedJoin && _dedicatedReportedBlueJoin;
            string jsonBlue = "{\"blue_joined_at\":\"" + joinNow + "\",\"status\":" + statusBlue + "}";
            Logger.Log($"Dedicated join: starting blue PATCH collectAttempt={collectBlue} players={connectedPlayers} body={jsonBlue}");
            StartCoroutine(CoDedicatedMatchJoinPatch(DedicatedInternalApiBase, DedicatedMatchId, DedicatedMatchSecret, jsonBlue, collectBlue));
        }
        else
        {
            // A side that reconnects after its first join is not reported again.
            Logger.Log($"Dedicated join: no new PATCH for {team} (already reported or unknown team)");
        }
    }

    /// <summary>
    /// Server only: <see cref="NetPlayer.OnStopServer"/> after the player object's assigned team (Red/Blue).
    /// Starts a shutdown-forfeit grace timer; the actual winner PATCH fires on grace expiry (or both-leave fallback).
    /// </summary>
    public void OnDedicatedMatchPlayerDisconnected(Team team)
    {
        // A second disconnect of a side that is already disconnected is ignored, so the side is
        // not added to the order twice and its grace deadline is not pushed back.
        if (!isServer)
            return;
        if (team != Team.Red && team != Team.Blue)
            return;

        if (team == Team.Red)
        {
            if (!_redConnected)
                return;
            _redConnected = false;
            _redForfeitDeadline = Time.realtimeSinceStartup + DisconnectForfeitGraceSeconds;
        }
        else
        {
            if (!_blueConnected)
                return;
            _blueConnected = false;
            _blueForfeitDeadline = Time.realtimeSinceStartup + DisconnectForfeitGraceSeconds;
        }

        _disconnectOrder.Add(team);
        Logger.Log($"Dedicated match: {team} disconnected (order count={_disconnectOrder.Count})");

        // Before the fees are collected, before kickoff or after settlement, only the flags and
        // the deadline are recorded.
        if (!_entriesCollected || _winnerSettled || !gameStarted)
            return;

        // When both sides are gone, the match ends at once with the last side to disconnect as the
        // winner, without waiting for either grace period.
        if (!_redConnected && !_blueConnected && _disconnectOrder.Count > 0)
        {
            Team last = _disconnectOrder[_disconnectOrder.Count - 1];
            EndMatch(last, forfeit: true);
        }
    }

    private System.Collections.IEnumerator CoDedicatedMatchJoinPatch(string baseUrl, int matchId, string secret, string json, bool collectAttempt)
    {
        if (matchId <= 0 || string.IsNullOrEmpty(secret))
        {
            Logger.Log($"Dedicated join PATCH: abort before send (matchId={matchId}, secretEmpty={string.IsNullOrEmpty(secret)})");
            yield break;
        }

        using (UnityWebRequest req = DedicatedMatchInternalApi.BuildRequest(baseUrl, matchId, secret, json))
        {
            Logger.Log("Dedicated join PATCH BEFORE: url=" + req.url + " method=" + req.method + " collectAttempt=" + collectAttempt + " body=" + json + " base=" + baseUrl);
            yield return req.SendWebRequest();
            long httpStatus = req.responseCode;
            string bodyText = req.downloadHandler != null ? req.downloadHandler.text : "";
            Logger.Log("Dedicated join PATCH AFTER: result=" + req.result + " http=" + httpStatus + " error=" + req.error + " collectAttempt=" + collectAttempt + " body=" + bodyText);

            // Any 2xx counts as received, but only entries_collected or already_collected sets
            // _entriesCollected. A first-join 2xx without those leaves kickoff waiting for the
            // other side's PATCH.
            if (httpStatus >= 200 && httpStatus < 300)
            {
                DedicatedMatchInternalApi.LogIfFailed(req);
                // A body that cannot be parsed is only logged, so the fees stay uncollected and
                // kickoff keeps waiting.
                try
                {
                    DedicatedJoinPatchResponse parsed = JsonUtility.FromJson<DedicatedJoinPatchResponse>(bodyText);
                    bool success = parsed != null && (parsed.entries_collected || parsed.already_collected);
                    Logger.Log("Dedicated join PATCH parsed: ok=" + (parsed != null && parsed.ok) + " id=" + (parsed != null ? parsed.id : 0) + " entries_collected=" + (parsed != null && parsed.entries_collected) + " already_collected=" + (parsed != null && parsed.already_collected) + " escrow_user_id=" + (parsed != null ? parsed.escrow_user_id : 0) + " willSetCollected=" + success);
                    if (success)
                    {
                        _entriesCollected = true;
                        Logger.Log("Dedicated match: entry fees collected into escrow" + (parsed.already_collected ? " (already_collected)" : ""));
                    }
                    else
                    {
                        Logger.Log("Dedicated join PATCH: 2xx but entries not collected yet (waiting for other join or unexpected body)");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Dedicated join PATCH: could not parse body: " + ex.Message + " body=" + bodyText);
                }
            }
            else
            {
                DedicatedMatchInternalApi.LogIfFailed(req);
                // A non-2xx reply to the second-join collect attempt cancels the match. The same
                // reply to a first join is only logged.
                if (collectAttempt)
                {
                    _collectFailed = true;
                    Logger.Log("Dedicated match: collect failed (HTTP " + httpStatus + ") — aborting kickoff, no winner call");
                    AbortMatchCollectFailed();
                }
                else
                {
                    Logger.Log("Dedicated join PATCH: non-2xx on first join (http=" + httpStatus + ") — not aborting collect yet");
                }
            }
        }
    }

    /// <summary>
    /// Server only, mirror of SM_failCollectFees: tell both clients, kick them all, let the host
    /// stay in the lobby so the matchmaker can keep assigning new matches. Does NOT stop the server.
    /// </summary>
    private void AbortMatchCollectFailed()
    {
        // The RPC goes out first. The coroutine then waits 0.5 s of real time before dropping all
        // connections, which gives the message time to reach the clients.
        RpcAbortMatch("Match cancelled", "The match could not start. Please try again.");
        StartCoroutine(CoDisconnectAfterAbortRpc());
    }

    [ClientRpc]
    private void RpcAbortMatch(string title, string message)
    {
        // Remote clients leave at once. A host (NetworkServer.active) leaves from
        // CoDisconnectAfterAbortRpc instead, after it has disconnected everyone.
        ShowMatchAbortMessage(title, message);
        if (!NetworkServer.active)
            LeaveToMenuAfterAbort();
    }

    private System.Collections.IEnumerator CoDisconnectAfterAbortRpc()
    {
        yield return new WaitForSecondsRealtime(0.5f);
        if (NetworkServer.active)
            NetworkServer.DisconnectAll();
        // On a host, the local client leaves here. LeaveToMenuAfterAbort's guard stops a second
        // scene change if one has already started.
        if (isClient)
            LeaveToMenuAfterAbort();
    }

    private void NotifyAndLeaveMatch(string title, string message)
    {
        ShowMatchAbortMessage(title, message);
        LeaveToMenuAfterAbort();
    }

    private void ShowMatchAbortMessage(string title, string message)
    {
        // Marks the coming disconnect as intentional, cancels the lobby, clears the stored team
        // and then shows the dialog.
        NetManager.MarkIntentionalClientDisconnect();
        if (CupidLobby.instance != null)
            CupidLobby.instance.Cancel();
        LoginManager.ClearMatchYourTeam();
        MessageBoxDialog.Show(title, message);
    }

    private bool _abortLeaveStarted;

    /// <summary>
    /// Leaves to the main menu once after the match was aborted.
    /// </summary>
    private void LeaveToMenuAfterAbort()
    {
        // The abort RPC and the disconnect coroutine can both arrive here, and the guard keeps the
        // scene change to a single one.
        if (_abortLeaveStarted)
            return;
        _abortLeaveStarted = true;

        if (LevelLoadManager.instance != null)
            LevelLoadManager.instance.Leave("MainMenu");
        else
            LevelLoadManager.LoadLevel("MainMenu");
    }

    /// <summary>
    /// Does nothing when reporting is not configured. It yields until the response arrives, and a
    /// failure is only logged and never retried.
    /// </summary>
    private System.Collections.IEnumerator DedicatedMatchPatch(string baseUrl, int matchId, string secret, string json)
    {
        if (matchId <= 0)
            yield break;
        if (string.IsNullOrEmpty(secret))
            yield break;

        using (UnityWebRequest req = DedicatedMatchInternalApi.BuildRequest(baseUrl, matchId, secret, json))
        {
            yield return req.SendWebRequest();
            DedicatedMatchInternalApi.LogIfFailed(req);
        }
    }

    /// <returns>yield break before send when matchId or secret is invalid.</returns>
    public System.Collections.IEnumerator DedicatedMatchPatchWinner(
        string baseUrl,
        int matchId,
        string secret,
        string winnerLower,
        bool redConnected,
        bool blueConnected,
        int redScore,
        int blueScore,
        bool forfeit)
    {
        // Builds the winner body from the given scores and connection flags, then yields until the
        // winner request completes.
        if (matchId <= 0)
            yield break;
        if (string.IsNullOrEmpty(secret))
            yield break;

        string json = DedicatedMatchInternalApi.BuildWinnerPatchJson(winnerLower, redConnected, blueConnected, redScore, blueScore, forfeit);
        using (UnityWebRequest req = DedicatedMatchInternalApi.BuildWinnerRequest(baseUrl, matchId, secret, json))
        {
            yield return req.SendWebRequest();
            DedicatedMatchInternalApi.LogWinnerPatchResult(req);
        }
    }

    private void ReportDedicatedMatchGameOver(Team winningTeam, bool redConnected, bool blueConnected, bool forfeit)
    {
        // Does nothing when reporting is off or a winner was already reported. If the entries were
        // never collected, nothing is reported and _winnerSettled stays false.
        if (!isServer || DedicatedMatchId <= 0 || string.IsNullOrEmpty(DedicatedMatchSecret) || _winnerSettled)
            return;
        if (!_entriesCollected)
        {
            Logger.Log("Dedicated match: skipping winner PATCH (entries not collected)");
            return;
        }

        // The flag is set before the coroutine starts, so a later EndMatch or the shutdown settle
        // cannot send a second winner report.
        _winnerSettled = true;
        StartCoroutine(CoReportDedicatedMatchGameOver(winningTeam, redConnected, blueConnected, forfeit));
    }

    private System.Collections.IEnumerator CoReportDedicatedMatchGameOver(Team winningTeam, bool redConnected, bool blueConnected, bool forfeit)
    {
        // The status-3 PATCH finishes before the winner PATCH is sent. The scores are read when
        // the second request is built.
        yield return DedicatedMatchPatch(DedicatedInternalApiBase, DedicatedMatchId, DedicatedMatchSecret, "{\"status\":3}");
        string winner = winningTeam == Team.Red ? "red" : "blue";
        yield return DedicatedMatchPatchWinner(DedicatedInternalApiBase, DedicatedMatchId, DedicatedMatchSecret, winner, redConnected, blueConnected, redScore, blueScore, forfeit);
    }

    private void EndMatch(Team winningTeam, bool forfeit)
    {
        // Only the first call on the server has any effect. isGameEnded then blocks the turn
        // timer, goals and any further endings.
        if (!isServer || isGameEnded)
            return;

        NetworkisGameEnded = true;
        // Stops and writes out the replay before the result is reported.
        ReplayRecorder.StopAndFlush();

        // Works out whether each side finished the match before the flags, the report and the RPC
        // use those values, so all three agree.
        bool redConnected = IsSideConnectedForParticipation(Team.Red);
        bool blueConnected = IsSideConnectedForParticipation(Team.Blue);
        Logger.Log($"Dedicated match: end winner={winningTeam} red_connected={redConnected} blue_connected={blueConnected} red_score={redScore} blue_score={blueScore} forfeit={forfeit}");

        ApplyParticipationCcFlags(redConnected, blueConnected, winningTeam, forfeit);
        ReportDedicatedMatchGameOver(winningTeam, redConnected, blueConnected, forfeit);
        RpcGameOver(winningTeam, redConnected, blueConnected, forfeit);
        gameOver(winningTeam);
    }

    /// <summary>
    /// A side counts only if its connection flag is set and the first NetPlayer of that team found
    /// qualifies. A player with a client connection counts only if that connection is ready; a
    /// player without one counts if it is the local player.
    /// </summary>
    private bool IsSideConnectedForParticipation(Team team)
    {
        if (team == Team.Red)
        {
            if (!_redConnected)
                return false;
        }
        else if (team == Team.Blue)
        {
            if (!_blueConnected)
                return false;
        }
        else
            return false;

        foreach (NetPlayer p in FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
        {
            if (p == null || p.myTeam != team)
                continue;
            if (p.connectionToClient != null)
                return p.connectionToClient.isReady;
            if (p.isLocalPlayer)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Shared by the server's EndMatch, the shutdown settle and RpcGameOver, so every peer stores
    /// the same outcome.
    /// </summary>
    private static void ApplyParticipationCcFlags(bool redConnected, bool blueConnected, Team winningTeam, bool forfeit)
    {
        RedFinishedMatch = redConnected;
        BlueFinishedMatch = blueConnected;
        MatchWinningTeam = winningTeam;
        MatchEndedByForfeit = forfeit;
    }

    private void HandleDisconnectForfeitTimers()
    {
        // Called every server frame. Example: Red drops at t = 100 s, so its deadline is 115 s; if
        // Blue is still connected at 115 s, Blue wins by forfeit. If Red reconnects first, team
        // assignment clears the deadline.
        if (!_entriesCollected || _winnerSettled || !gameStarted || isGameEnded)
            return;

        float now = Time.realtimeSinceStartup;

        if (!_redConnected && _blueConnected && _redForfeitDeadline > 0f && now >= _redForfeitDeadline)
        {
            Logger.Log("Dedicated match: red forfeit grace expired — blue wins");
            EndMatch(Team.Blue, forfeit: true);
            return;
        }

        if (!_blueConnected && _redConnected && _blueForfeitDeadline > 0f && now >= _blueForfeitDeadline)
        {
            Logger.Log("Dedicated match: blue forfeit grace expired — red wins");
            EndMatch(Team.Red, forfeit: true);
            return;
        }

        // This branch applies only when both sides are gone and both deadlines have passed. The
        // last side to disconnect wins.
        if (!_redConnected && !_blueConnected && _redForfeitDeadline > 0f && now >= _redForfeitDeadline
            && _blueForfeitDeadline > 0f && now >= _blueForfeitDeadline && _disconnectOrder.Count > 0)
        {
            Team last = _disconnectOrder[_disconnectOrder.Count - 1];
            Logger.Log($"Dedicated match: both forfeit graces expired — last disconnect wins: {last}");
            EndMatch(last, forfeit: true);
        }
    }

    /// <summary>
    /// A side that is still connected wins. When neither or both are connected, the most recent
    /// disconnect wins, and with no history Red wins.
    /// </summary>
    private Team ResolveForfeitWinnerForShutdown()
    {
        if (_redConnected && !_blueConnected)
            return Team.Red;
        if (_blueConnected && !_redConnected)
            return Team.Blue;
        if (_disconnectOrder.Count > 0)
            return _disconnectOrder[_disconnectOrder.Count - 1];

        Logger.Log("Dedicated match: shutdown settle with no disconnect order — defaulting to red");
        return Team.Red;
    }

    /// <summary>
    /// Runs at most once, because _winnerSettled is set before any request. It needs collected fees
    /// and a configured match id.
    /// </summary>
    private void SettleWinnerIfNeededBeforeShutdownInstance()
    {
        if (!_entriesCollected || _winnerSettled)
            return;
        if (DedicatedMatchId <= 0 || string.IsNullOrEmpty(DedicatedMatchSecret))
            return;

        Team winner = ResolveForfeitWinnerForShutdown();
        bool redConnected = IsSideConnectedForParticipation(Team.Red);
        bool blueConnected = IsSideConnectedForParticipation(Team.Blue);
        // The state and the outcome flags are set before the blocking requests, so a second call
        // while shutting down finds the match already settled.
        _winnerSettled = true;
        NetworkisGameEnded = true;
        ApplyParticipationCcFlags(redConnected, blueConnected, winner, forfeit: true);

        Logger.Log($"Dedicated match: blocking winner settle before shutdown → {winner} red_connected={redConnected} blue_connected={blueConnected} red_score={redScore} blue_score={blueScore} forfeit=true");

        // Sends status 3 and then the forfeit winner, each waiting in a 16 ms sleep loop, because
        // coroutines may not get to run while the process is stopping.
        using (UnityWebRequest req = DedicatedMatchInternalApi.BuildRequest(DedicatedInternalApiBase, DedicatedMatchId, DedicatedMatchSecret, "{\"status\":3}"))
        {
            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            while (!op.isDone)
                System.Threading.Thread.Sleep(16);
            DedicatedMatchInternalApi.LogIfFailed(req);
        }

        string json = DedicatedMatchInternalApi.BuildWinnerPatchJson(
            winner == Team.Red ? "red" : "blue",
            redConnected,
            blueConnected,
            redScore,
            blueScore,
            forfeit: true);
        using (UnityWebRequest req = DedicatedMatchInternalApi.BuildWinnerRequest(DedicatedInternalApiBase, DedicatedMatchId, DedicatedMatchSecret, json))
        {
            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            while (!op.isDone)
                System.Threading.Thread.Sleep(16);
            DedicatedMatchInternalApi.LogWinnerPatchResult(req);
        }
    }

    void Start()
    {
        // Clears any selection listeners at start. The server runs at 30 FPS and clients at 100.
        GameEvents.OnSelectedPuckChanged?.Invoke(null);
        Application.targetFrameRate = isServer ? 30 : 100;
    }


    /// <summary>
    /// Pucks add themselves here. This list drives mass, drag, collision locking, movement
    /// detection, in-goal reset cancelling and field resets.
    /// </summary>
    public void RegisterPuck(Puck puck)
    {
        pucks.Add(puck);
    }

    public void DisposePuck(Puck puck)
    {
        pucks.Remove(puck);
    }

    /// <summary>
    /// If true, dynamic vs dynamic pair solids are disabled so arena + in-goal reset coroutines can move pucks / ball without fighting solver pushes. Ref-counted (kickoff can stack with post-goal).
    /// </summary>
    public bool AreResetCollisionsDisabled => resetCollisionLockCount > 0;

    private int resetCollisionLockCount;

    /// <summary>
    /// Only the change from 0 to 1 turns collisions off. Example: the kickoff lock makes the count
    /// 1, a goal lock makes it 2, and the first pop leaves it at 1 with collisions still off.
    /// </summary>
    public void PushResetCollisionLock()
    {
        resetCollisionLockCount++;
        if (resetCollisionLockCount == 1)
            SetPlayCollisionsEnabled(false);
    }

    public void PopResetCollisionLock()
    {
        // The count is clamped at 0, so an extra pop cannot make it negative, and every pop that
        // lands on 0 turns collisions back on.
        resetCollisionLockCount = Mathf.Max(0, resetCollisionLockCount - 1);
        if (resetCollisionLockCount == 0)
            SetPlayCollisionsEnabled(true);
    }

    /// <summary>
    /// Null entries in the puck list are skipped. The ball is changed only if it has a Ball
    /// component.
    /// </summary>
    private void SetPlayCollisionsEnabled(bool enabled)
    {
        foreach (var puck in pucks)
        {
            if (puck != null) puck.SetCollisionsEnabled(enabled);
        }

        if (ball != null)
        {
            var b = ball.GetComponent<Ball>();
            if (b != null) b.SetCollisionsEnabled(enabled);
        }
    }

    private void OnSelectedPuckChanged(Puck oldPuck, Puck newPuck)
    {
        GameEvents.OnSelectedPuckChanged?.Invoke(newPuck);

        // When the selection clears, the client's camera lets go of its drag stretch.
        if (newPuck == null && isClient && CameraEffects.instance != null)
            CameraEffects.instance.ReleaseStretchFactor();
    }
    [SyncVar(hook = nameof(OnSelectedPuckChanged))]
    [SerializeField]
    private Puck selectedPuck;
    public Puck NetworkselectedPuck { get => selectedPuck; set => SetSyncVar(ref selectedPuck, value, OnSelectedPuckChanged); }

    /// <summary>
    /// The currently selected puck (where applicable).
    /// </summary>
    public static Puck SelectedPuck
    {
        // Returns null when there is no instance, and the setter does nothing in that case.
        get
        {
            if (instance != null)
            {
                return instance.NetworkselectedPuck;
            }

            return null;
        }
        set
        {
            if (instance != null)
            {
                instance.SetSelectedPuck(value);
            }
        }
    }

    /// <summary>
    /// Set the selected puck on the server (this should only be ran on the server).
    /// Generally use SelectedPuck =.
    /// </summary>
    /// <param name="puck">The new selected puck.</param>
    void SetSelectedPuck(Puck puck)
    {
        // Raises the selection event directly as well as through the SyncVar hook, so local
        // listeners hear about it right away.
        NetworkselectedPuck = puck;
        GameEvents.OnSelectedPuckChanged?.Invoke(puck);
    }

    /// <summary>
    /// Get the closest puck to the given position.
    /// </summary>
    /// <param name="position">The position to check.</param>
    public Puck GetClosestPuck(Vector2 position)
    {
        // Nothing can be picked while anything is moving or input is frozen after a goal.
        if (IsMoving())
            return null;
        
        // Searches every Puck in the scene, not only the registered list, and skips destroyed
        // ones.
        Puck[] pucks = FindObjectsOfType<Puck>();
        float closestDistance = Mathf.Infinity;
        Puck closestPuck = null;

        foreach (Puck puck in pucks)
        {
            if (puck == null)
            {
                continue;
            }

            // Only pucks of the team whose turn it is can be picked.
            if (puck.team != SelectedTeam)
            {
                continue;
            }

            // The distance is measured in XY. Example with a maximum of 4: pucks at distances 1
            // and 5 give the one at 1; a single puck at 5 gives null.
            float distance = Vector2.Distance(position, puck.transform.position);
            if (distance < closestDistance)
            {
                // Skip pucks too far from the given position.
                if (distance > puckSelectMaxDistance)
                    continue;
                closestDistance = distance;
                closestPuck = puck;
            }
        }

        return closestPuck;
    }

    private Coroutine coroutinePostLaunch;

    /// <summary>
    /// Callback for the player releasing their finger/mouse when a puck is selected.
    /// </summary>
    /// <param name="direction">The drag vector; the puck is launched opposite to it.</param>
    public void OnPointerUp(Vector2 direction)
    {
        if (NetworkselectedPuck == null)
            return;

        // A drag shorter than puckDragMinClamp clears the selection and returns without a launch
        // or a turn change.
        if ((direction.magnitude) < puckDragMinClamp)
        {
            NetworkselectedPuck = null;
            GameEvents.OnSelectedPuckChanged?.Invoke(null);
            return;
        }

        // Restarts the ball's damping ramp, so a new shot does not overlap the previous one.
        if (coroutinePostLaunch != null) StopCoroutine(coroutinePostLaunch);
        coroutinePostLaunch = StartCoroutine(CoroutinePostLaunch());

        curPuckPullForce = direction.magnitude;
        float forceAmount = puckForce * puckForceCurve.Evaluate(curPuckPullForce);

        Logger.Log($"force = {puckForce} * {puckForceCurve.Evaluate(curPuckPullForce)} = {forceAmount}");
        Logger.Log($"launching puck at {direction} with {(forceAmount * -direction)} force");

        // The impulse goes opposite to the drag, like pulling back a slingshot.
        NetworkselectedPuck.GetComponent<Rigidbody2D>().AddForce(-direction * forceAmount, ForceMode2D.Impulse);
        // OnGoal treats a goal while hitCounter is 1 as a kickoff goal, so this count is what
        // tells the two cases apart.
        NetworkhitCounter = hitCounter + 1;
        NetworkselectedPuck = null;
        GameEvents.OnSelectedPuckChanged?.Invoke(null);


        // A real shot clears the shooting team's skip count and hides the warning that showed it
        // was at risk.
        if (isServer)
        {
            bool wasAtRisk = GetConsecutiveSkips(SelectedTeam) > 0;
            ClearConsecutiveSkips(SelectedTeam);
            if (wasAtRisk)
                RpcHideSkipForfeitWarning(SelectedTeam);
        }

        // Runs on the server only. On a client the call is logged and skipped.
        SwitchTeams();
    }

    /// <summary>
    /// Switch the selected team to the opposite team.
    /// </summary>
    public void SwitchTeams()
    {
        // ensure this is executed on the server
        if (!isServer)
        {
            Debug.LogWarning($"SwitchTeams called on client, skipping");
            return;
        }

        StartCoroutine(CoroutineSwitchTeams());
    }

    /// <summary>
    /// Pauses the turn timer while a turn handover is waiting for motion to stop.
    /// </summary>
    bool switchingTeams = false;
    /// <summary>
    /// Changed only on the server, either directly or through the tutorial-only command.
    /// </summary>
    bool turnTimerPaused = false;

    IEnumerator CoroutineSwitchTeams()
    {
        // Waits three frames so physics can start moving, then waits until the server sees nothing
        // moving. Only after that does it reset the timer, clear the selection, flip the team and
        // raise any skip warning.
        switchingTeams = true;
        // give it a couple of frames to ensure no more movement
        for (int i = 0; i < 3; i++)
        {
            yield return null;
        }

        while (m_isMoving)
        {
            yield return null;
        }

        NetworkturnTimerCounter = 0;
        if (NetworkselectedPuck != null)
            SetSelectedPuck(null);
        NetworkSelectedTeam = SelectedTeam == Team.Red ? Team.Blue : Team.Red;
        OnTeamChanged?.Invoke(SelectedTeam);
        MaybeWarnIfAtRiskOfSkipForfeit(SelectedTeam);
        switchingTeams = false;
    }

    IEnumerator CoroutinePostLaunch()
    {
        // t reaches 1 after ballMoveTime seconds, and damping stays at 10 afterwards. Example:
        // with a time of 3 s, the damping is 5 after 1.5 s.
        float t = 0;
        while (t < 1)
        {
            t += Time.deltaTime / ballMoveTime;
            ball.linearDamping = Mathf.Lerp(0, 10, t);
            yield return null;
        }
    }

    /// <summary>
    /// The team whose turn it is. Selection, beeps, timer colour and skip counting all follow it.
    /// </summary>
    [SyncVar(hook = nameof(OnSelectedTeamChanged))]
    public Team SelectedTeam = Team.Red;
    public Team NetworkSelectedTeam { get => SelectedTeam; set => SetSyncVar(ref SelectedTeam, value, OnSelectedTeamChanged); }

    /// <summary>
    /// Seconds used so far in the current turn. It is reset to 0 on expiry, on a team switch and on
    /// kickoff.
    /// </summary>
    [SyncVar]
    public float turnTimerCounter = 0;
    public float NetworkturnTimerCounter { get => turnTimerCounter; set => SetSyncVar(ref turnTimerCounter, value); }

    public Rigidbody2D ball;

 	/// <summary>
 	/// Set once a third player is seen, so the leave check does not run again.
 	/// </summary>
 	private bool _thirdPlayerLeaveTriggered;

    /// <summary>
    /// Makes Leave act only once.
    /// </summary>
    private bool _leaveRequested;

    /// <summary>
    /// Set by OnGoal and cleared at the end of CoroutineReset. While it is set, IsMoving reports
    /// movement and CanProcessGoal is false, which blocks selection, the timer and a second goal.
    /// </summary>
    private bool freezeInput = false;

    [SyncVar(hook = nameof(OnScoreChanged))]
    public int redScore = 0;
    public int NetworkredScore { get => redScore; set => SetSyncVar(ref redScore, value, OnScoreChanged); }

    [SyncVar(hook = nameof(OnScoreChanged))]
    public int blueScore = 0;
    public int NetworkblueScore { get => blueScore; set => SetSyncVar(ref blueScore, value, OnScoreChanged); }

    /// <summary>
    /// Shots taken since the last goal. OnGoal resets it to 0.
    /// </summary>
    [SyncVar]
    public int hitCounter = 0;
    public int NetworkhitCounter { get => hitCounter; set => SetSyncVar(ref hitCounter, value); }

    [Header("Effects")]
    public ParticleSystem[] redGoalEffects;
    public ParticleSystem[] blueGoalEffects;

    private bool IsMoving()
    {
        // A freeze after a goal counts as motion. Otherwise any registered puck or the ball moving
        // faster than 0.01 units per second counts.
        if (freezeInput)
            return true;

        float threshold = 0.01f;

        foreach (var p in pucks)
        {
            if (p.rb.linearVelocity.magnitude > threshold)
            {
                return true;
            }
        }

        if (ball.linearVelocity.magnitude > threshold)
        {
            return true;
        }

        return false;
    }

    [Header("UI")]
    public TMP_Text redScoreText;
    public TMP_Text blueScoreText;
    public CanvasGroupUtils blueTimerGroup;
    [FormerlySerializedAs("timerGroup")] public CanvasGroupUtils redTimerGroup;

    private float flashPhase = 0f;
    private float lastUpdateTime = 0f;

    public float curPuckPullForce;

    void Update()
    {
        if (isServer)
        {
            // The movement flag and the turn timer are worked out only on the server.
            Networkm_isMoving = IsMoving();
            HandleTurnTimer();

            // Start game if both players are in the game
            if (!gameStarted)
            {
                // Tutorial mode starts the game at once, with no opponent.
                if (GameTutorialManager.tutorialModeEnabled)
                {
                    NetworkgameStarted = true;
                    GameCanvas.instance.HideWaitingForOpponentPanel();
                    Logger.Log($"Game started On localhost, tutorial mode enabled");
                }

                // Kickoff needs exactly two NetPlayer objects in the scene.
                if (FindObjectsOfType<NetPlayer>().Length == 2)
                {
                    // Dedicated: wait until the entry fees are collected before kickoff.
                    if (DedicatedMatchId > 0)
                    {
                        // A dedicated match also needs the fees collected and no failed
                        // collection. Until then it logs its progress every 300 frames, which is
                        // about every 10 s at the server's 30 FPS.
                        if (_entriesCollected && !_collectFailed)
                        {
                            NetworkgameStarted = true;
                            GameCanvas.instance.HideWaitingForOpponentPanel();
                            Logger.Log($"Game started On Server (entries collected)");
                        }
                        else if (Time.frameCount % 300 == 0)
                        {
                            Logger.Log($"Dedicated kickoff waiting: players=2 collected={_entriesCollected} collectFailed={_collectFailed} redJoin={_dedicatedReportedRedJoin} blueJoin={_dedicatedReportedBlueJoin} matchId={DedicatedMatchId}");
                        }
                    }
                    else
                    {
                        NetworkgameStarted = true;
                        GameCanvas.instance.HideWaitingForOpponentPanel();
                        Logger.Log($"Game started On Server");
                    }
                }
            }

            // Checks the forfeit grace deadlines every frame.
            HandleDisconnectForfeitTimers();

            // Recording starts once after kickoff. It is tried again each frame until
            // StartRecording returns true.
            if (gameStarted && !_replayRecordingStarted && NetworkServer.active)
            {
                if (ReplayRecorder.StartRecording(DedicatedMatchId, this))
                    _replayRecordingStarted = true;
            }
        }

        // The beep and the timer colour run on every peer, using the synced values.
        UpdateLocalTurnTimerBeep();
        UpdateTimerColor();
    }

    /// <summary>
    /// Turn-timer tick audio: only runs on the client on the team whose turn timer is active.
    /// </summary>
    private void UpdateLocalTurnTimerBeep()
    {
        // Example with a 10 s turn: at a counter of 3.2 the floor is 6. When the counter passes
        // 4.0 the floor becomes 5, which is lower than 6, so one beep plays. The first floor seen
        // after a reset is only stored.
        if (!isClient || NetPlayer.localPlayer == null)
            return;
        if (!gameStarted || SelectedTeam != NetPlayer.localPlayer.myTeam)
        {
            // Going back to -1 when it is not the local team's turn stops a beep from playing on
            // the first frame of that team's next turn.
            _lastTurnTimerBeepFloor = -1;
            return;
        }
        if (m_isMoving || turnTimerCounter >= turnTimer)
            return;

        int floor = Mathf.FloorToInt(turnTimer - turnTimerCounter);
        if (floor != _lastTurnTimerBeepFloor)
        {
            if (_lastTurnTimerBeepFloor >= 0 && floor < _lastTurnTimerBeepFloor && AudioManager.instance != null)
                AudioManager.instance.PlayTimerBeep();
            _lastTurnTimerBeepFloor = floor;
        }
    }

    /// <summary>
    /// Call this to pause the turn timer
    /// </summary>
    /// <param name="paused">true to pause, false to unpause</param>
    public void SetTurnTimerPaused(bool paused)
    {
        // A client asks the server through a command. The server sets the flag directly.
        if (!isServer)
        {
            // Call command on server
            CmdSetTurnTimerPaused(paused);
        }
        else
        {
            turnTimerPaused = paused;
        }
    }

    [Command(requiresAuthority = false)]
    void CmdSetTurnTimerPaused(bool paused)
    {
        // Only the tutorial's prompts pause the timer; a match's clients may not stop it.
        if (!GameTutorialManager.tutorialModeEnabled)
            return;
        turnTimerPaused = paused;
    }

    private void HandleTurnTimer()
    {
        // Paused or finished matches do nothing. The counter also stops while anything moves,
        // during a team switch and before kickoff.
        if (turnTimerPaused || isGameEnded)
        {
            return;
        }
        
        if (turnTimerCounter < turnTimer)
        {
            if (isMoving || switchingTeams || !gameStarted) return;
            NetworkturnTimerCounter = turnTimerCounter + Time.deltaTime;
        }
        else
        {
            // Handles the expiry and then zeroes the counter, so the next turn starts from 0 even
            // before the switch coroutine runs.
            OnTurnTimerExpired();
            NetworkturnTimerCounter = 0;
        }
    }

    /// <summary>
    /// Server-only. Called when the current team's turn timer expires.
    /// Counts a consecutive skip for that team; gives the opponent a free "kick" (turn swap)
    /// on the first skip, ends the match on the second consecutive skip.
    /// Tutorial mode bypasses this entirely and just loops turns.
    /// </summary>
    private void OnTurnTimerExpired()
    {
        // Example: Red lets its timer run out, its count becomes 1 and the turn passes to Blue. If
        // Red runs out again on its next turn, the count becomes 2 and Blue wins by forfeit. A Red
        // shot in between resets the count to 0.
        if (!isServer || !gameStarted || isGameEnded)
            return;

        if (GameTutorialManager.tutorialModeEnabled)
        {
            SwitchTeams();
            return;
        }

        Team skippedTeam = SelectedTeam;
        int skips = IncrementConsecutiveSkips(skippedTeam);
        Logger.Log($"Match: {skippedTeam} skipped turn ({skips}/{ConsecutiveSkipsToForfeit})");

        // The warning is hidden before the match ends, so it is not still showing on the game-over
        // screen.
        if (skips >= ConsecutiveSkipsToForfeit)
        {
            Team winner = GetOpposingTeam(skippedTeam);
            Logger.Log($"Match: {skippedTeam} forfeited for skipping two consecutive turns — {winner} wins");
            RpcHideSkipForfeitWarning(skippedTeam);
            EndMatch(winner, forfeit: true);
        }
        else
        {
            SwitchTeams();
        }
    }

    private int GetConsecutiveSkips(Team team)
    {
        return team == Team.Red ? _consecutiveSkipsRed : _consecutiveSkipsBlue;
    }

    /// <summary>
    /// Returns the count after the increment, so the caller can compare it with
    /// ConsecutiveSkipsToForfeit straight away.
    /// </summary>
    private int IncrementConsecutiveSkips(Team team)
    {
        if (team == Team.Red)
        {
            _consecutiveSkipsRed++;
            return _consecutiveSkipsRed;
        }
        else
        {
            _consecutiveSkipsBlue++;
            return _consecutiveSkipsBlue;
        }
    }

    private void ClearConsecutiveSkips(Team team)
    {
        if (team == Team.Red)
            _consecutiveSkipsRed = 0;
        else
            _consecutiveSkipsBlue = 0;
    }

    /// <summary>
    /// Server-only. Whenever it becomes a team's turn while they're carrying one consecutive
    /// skip, tell both clients to show the kick warning. It is hidden as soon as that team
    /// plays a real shot (which resets their skip count).
    /// No-op in tutorial mode.
    /// </summary>
    private void MaybeWarnIfAtRiskOfSkipForfeit(Team team)
    {
        if (!isServer || !gameStarted || isGameEnded)
            return;
        if (GameTutorialManager.tutorialModeEnabled)
            return;
        // The warning appears only for a team that already has at least one skip in a row.
        if (GetConsecutiveSkips(team) <= 0)
            return;
        RpcShowSkipForfeitWarning(team);
    }

    [ClientRpc]
    private void RpcShowSkipForfeitWarning(Team team)
    {
        ShowSkipForfeitWarning(team);
    }

    [ClientRpc]
    private void RpcHideSkipForfeitWarning(Team team)
    {
        HideSkipForfeitWarning(team);
    }

    public void ShowSkipForfeitWarning(Team team)
    {
        // Only the client of the warned team shows it. When there is no local player, the check is
        // skipped.
        if (NetPlayer.localPlayer != null && NetPlayer.localPlayer.myTeam != team)
            return;
        if (GameCanvas.instance == null)
            return;
        GameCanvas.instance.ShowKickWarning();
    }

    public void HideSkipForfeitWarning(Team team)
    {
        if (NetPlayer.localPlayer != null && NetPlayer.localPlayer.myTeam != team)
            return;
        if (GameCanvas.instance == null)
            return;
        GameCanvas.instance.HideKickWarning();
    }

    private void UpdateTimerColor()
    {
        // For example, with a 10 s turn and 7.5 s used, 2.5 s remain.
        float remainingTime = turnTimer - turnTimerCounter;

        // Reset flash when timer resets (when remaining time jumps from low to high)
        // Timer resets when remainingTime increases significantly (e.g., from 2 to 10)
        if (remainingTime > lastRemainingTime + 2f)
        {
            // Timer has reset, reset flash state
            flashPhase = 0f;
            lastUpdateTime = 0f;
        }
        lastRemainingTime = remainingTime;

        // Select the appropriate timer group based on the selected team
        CanvasGroupUtils timerGroup = SelectedTeam == Team.Red ? redTimerGroup : blueTimerGroup;
        CanvasGroupUtils otherTimerGroup = SelectedTeam == Team.Red ? blueTimerGroup : redTimerGroup;

        // Always ensure other team's timer is white
        if (otherTimerGroup != null)
        {
            // The timer of the team that is not playing is always plain white.
            otherTimerGroup.overrideColor = Color.white;
        }

        // If timer group is null, only reset the flash state
        if (timerGroup == null)
        {
            if (remainingTime >= 5f || !gameStarted)
            {
                flashPhase = 0f;
                lastUpdateTime = 0f;
            }
            return;
        }

        // Check if we should flash red
        if (remainingTime < 5f && gameStarted)
        {
            // Example with the defaults at 2.5 s left: normalized is 0.5, the speed is 15, and the
            // intensity swings between 0.15 and 0.5 toward red as the sine pulses.
            float normalizedRemaining = 1f - (remainingTime / 5f); // 0 to 1, where 1 is when timer hits 0
            
            // Interpolate flash speed based on remaining time
            // At 5 seconds: minFlashSpeed, at 0 seconds: maxFlashSpeed
            float targetFlashSpeed = Mathf.Lerp(minFlashSpeed, maxFlashSpeed, normalizedRemaining);
            
            // Increment phase based on actual time elapsed and flash speed
            // This ensures smooth animation regardless of frame rate
            if (lastUpdateTime > 0f)
            {
                // The phase moves forward by elapsed time rather than by frame, so the pulse rate
                // does not depend on frame rate.
                float deltaTime = Time.time - lastUpdateTime;
                flashPhase += targetFlashSpeed * deltaTime;
            }
            else
            {
                // First frame, initialize
                flashPhase = 0f;
            }
            lastUpdateTime = Time.time;
            
            // Create smooth pulsing between white and red
            float pulseValue = (Mathf.Sin(flashPhase) + 1f) * 0.5f; // 0 to 1
            
            // Interpolate intensity based on how close to 0 (more urgent as we get closer to 0)
            // This makes the flash more intense and visible as time runs out
            float intensity = normalizedRemaining * (0.3f + pulseValue * 0.7f);
            
            // Apply color override to selected team's timer
            Color whiteColor = Color.white;
            Color flashColor = Color.red;
            Color resultColor = Color.Lerp(whiteColor, flashColor, intensity);
            timerGroup.overrideColor = resultColor;
        }
        else
        {
            // Clear override when not flashing (use base white color)
            flashPhase = 0f;
            lastUpdateTime = 0f;
            timerGroup.overrideColor = Color.white;
        }
    }

    private Team GetOpposingTeam(Team team)
    {
        return team == Team.Red ? Team.Blue : Team.Red;
    }

    /// <summary>
    /// Gives the next turn to the given team with a fresh timer, and warns that team if it carries
    /// a skip.
    /// </summary>
    private void SetKickoffTeam(Team kickoffTeam)
    {
        NetworkturnTimerCounter = 0;
        NetworkSelectedTeam = kickoffTeam;
        OnTeamChanged?.Invoke(SelectedTeam);
        MaybeWarnIfAtRiskOfSkipForfeit(SelectedTeam);
    }

    public void OnGoal(Team team)
    {
        if (!isServer)
        {
            Debug.LogWarning($"OnGoal called on client, skipping");
            return;
        }

        // Needs the server, no freeze and a running match, so one goal is handled per freeze.
        if (!CanProcessGoal)
            return;

        RpcPlayGoalScoredSfx();

        // Input stays frozen until CoroutineReset ends, and in-goal puck resets are cancelled so
        // they do not fight the field reset.
        freezeInput = true;
        CancelInGoalPuckResets();

        // A goal from the first shot since the last reset does not count. The turn is given to the
        // passed team and the field is reset.
        if (hitCounter == 1)
        {
            Logger.Log($"Kickoff goal");
            ReplayRecorder.RecordGoal(team, redScore, blueScore, true);
            SetKickoffTeam(team);
            StartCoroutine(CoroutineOnGoal(team, kickoff: true));
            NetworkhitCounter = 0;
            return;
        }

        if (team == Team.Blue)
        {
            NetworkblueScore = blueScore + 1;
            // The server's own label is set here as well as by the score hook.
            blueScoreText.text = blueScore.ToString();
            PlayGoalEffects(Team.Blue);
            Logger.Log($"Blue goal scored, blue score is now {blueScore}");
        }
        else
        {
            NetworkredScore = redScore + 1;
            redScoreText.text = redScore.ToString();
            PlayGoalEffects(Team.Red);
            Logger.Log($"Red goal scored, red score is now {redScore}");
        }

        ReplayRecorder.RecordGoal(team, redScore, blueScore, false);
        SetKickoffTeam(team);

        // The first side to reach 3 goals wins. Otherwise the field is reset after the goal.
        if (blueScore >= 3)
        {
            EndMatch(Team.Blue, forfeit: false);
        }
        else if (redScore >= 3)
        {
            EndMatch(Team.Red, forfeit: false);
        }
        else
        {
            StartCoroutine(CoroutineOnGoal(team));
        }

        // Both a counted goal and a kickoff goal bring the shot count back to 0.
        NetworkhitCounter = 0;
    }

	private void PlayGoalEffects(Team team)
	{
		// The server plays the effects and also sends them to clients. A client asks the server
		// through a command.
		if (isServer)
		{
			m_PlayGoalEffects(team);
			RpcPlayGoalEffects(team);
		}
		else
		{
    		CmdPlayGoalEffects(team);
		}
	}

	[Command]
	private void CmdPlayGoalEffects(Team team)
	{
    	m_PlayGoalEffects(team);
    	RpcPlayGoalEffects(team);
	}

	[ClientRpc]
	private void RpcPlayGoalEffects(Team team)
	{
		m_PlayGoalEffects(team);
	}

	private void m_PlayGoalEffects(Team team)
	{
		// The blue team gets the blue systems and every other team gets the red ones.
		if (team == Team.Blue)
		{
			foreach (var item in blueGoalEffects)
			{
				item.Play();
			}

			return;
		}

		foreach (var item in redGoalEffects)
		{
			item.Play();
		}
	}

	[ClientRpc]
	private void RpcPlayGoalScoredSfx()
	{
		if (AudioManager.instance != null)
			AudioManager.instance.PlayGoalScoredSfxSequence();
	}

    [ClientRpc]
    private void RpcGameOver(Team team, bool redConnected, bool blueConnected, bool forfeit)
    {
        // EndMatch has done both on the server already, a host's own client included.
        if (isServer)
            return;
        // Clients store the same outcome the server stored before they run the game-over flow.
        ApplyParticipationCcFlags(redConnected, blueConnected, team, forfeit);
        gameOver(team);
    }

    void gameOver(Team team)
    {
        StartCoroutine(CoroutineGameOver(team));
    }

    /// <summary>
    /// Shows the post-game panel, or waits 2 s without a canvas, then loads L10 records. The scores
    /// are read only after that, when the game-over screen is built.
    /// </summary>
    IEnumerator CoroutineGameOver(Team team)
    {
        if (GameCanvas.instance != null)
            yield return GameCanvas.instance.ShowRandomPostGamePanelThenHide();
        else
            yield return new WaitForSeconds(2f);

        yield return CoroutineFetchBothPlayersL10();

        LevelLoadManager.instance.SetupGameOver(team, redScore, blueScore);
        GameOverCanvas.instance.Show(team, MyTeam, redScore, blueScore);
    }

    /// <summary>
    /// Called from <see cref="NetPlayer.OnStartClient"/> when player objects exist (clean lobby leave without host disconnect RPC).
    /// </summary>
    public void OnLocalPlayerJoinedMatch()
    {
        // Checks once per client, for 30 frames, for a third player object.
        if (!isClient || _thirdPlayerLeaveTriggered)
            return;

        StartCoroutine(CoLeaveIfThirdPlayer());
    }

    /// <summary>
    /// The leaving team comes from the sending connection that Mirror fills in, not from anything
    /// the client says.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdForfeit(NetworkConnectionToClient sender = null)
    {
        if (!TryResolveLeavingTeam(sender, out Team leavingTeam))
        {
            Logger.Log("Forfeit: could not resolve leaving team from sender");
            return;
        }
        ForfeitLeavingTeam(leavingTeam);
    }

    /// <summary>
    /// Tries, in order: the sender's NetPlayer, then a NetPlayer whose connection matches the
    /// sender, then, on a host, the local player's team or MyTeam.
    /// </summary>
    private bool TryResolveLeavingTeam(NetworkConnectionToClient sender, out Team leavingTeam)
    {
        leavingTeam = Team.Red;
        if (sender != null)
        {
            if (sender.identity != null)
            {
                NetPlayer netPlayer = sender.identity.GetComponent<NetPlayer>();
                if (netPlayer != null)
                {
                    leavingTeam = netPlayer.myTeam;
                    return true;
                }
            }
            foreach (NetPlayer p in FindObjectsByType<NetPlayer>(FindObjectsSortMode.None))
            {
                if (p != null && p.connectionToClient == sender)
                {
                    leavingTeam = p.myTeam;
                    return true;
                }
            }
        }
        if (isServer && isClient)
        {
            leavingTeam = ResolveLocalLeavingTeam();
            return leavingTeam == Team.Red || leavingTeam == Team.Blue;
        }
        return false;
    }

    private Team ResolveLocalLeavingTeam()
    {
        if (NetPlayer.localPlayer != null)
            return NetPlayer.localPlayer.myTeam;
        return MyTeam;
    }

    /// <summary>
    /// Does nothing before kickoff or after the end. The leaver is marked disconnected before
    /// EndMatch, so the participation flags count that side as not finished.
    /// </summary>
    private void ForfeitLeavingTeam(Team leavingTeam)
    {
        if (!isServer || isGameEnded)
            return;
        if (!gameStarted)
            return;
        if (leavingTeam != Team.Red && leavingTeam != Team.Blue)
            return;

        if (leavingTeam == Team.Red)
            _redConnected = false;
        else
            _blueConnected = false;

        Team winningTeam = GetOpposingTeam(leavingTeam);
        Logger.Log($"Match: {leavingTeam} forfeited by leave — {winningTeam} wins");
        EndMatch(winningTeam, forfeit: true);
    }

    /// <summary>
    /// Matchmaker pairs exactly 2 players per match. If a third NetPlayer ever appears, this client
    /// shows a message and leaves to the main menu.
    /// </summary>
    private IEnumerator CoLeaveIfThirdPlayer()
    {
        // Checks once a frame for 30 frames, so players that spawn slightly late are still
        // counted.
        for (int i = 0; i < 30; i++)
        {
            yield return null;
            if (FindObjectsByType<NetPlayer>(FindObjectsSortMode.None).Length >= 3)
            {
                _thirdPlayerLeaveTriggered = true;
                Logger.Log("Third player in a 2-player match (matchmaker bug); leaving to main menu.");
                NotifyAndLeaveMatch("Unable to join", "This match is already full.");
                yield break;
            }
        }
    }

    /// <summary>
    /// A leave in the middle of a match forfeits first. It then waits one frame and 0.1 s of real
    /// time before the scene change, so the forfeit command can be sent.
    /// </summary>
    public void Leave()
    {
        if (_leaveRequested)
            return;
        _leaveRequested = true;

        if (gameStarted && !isGameEnded)
        {
            if (isServer)
                ForfeitLeavingTeam(ResolveLocalLeavingTeam());
            else
                CmdForfeit(null);
            StartCoroutine(CoLeaveAfterForfeitSent());
            return;
        }

        DoLeaveToMenu();
    }

    private IEnumerator CoLeaveAfterForfeitSent()
    {
        yield return null;
        yield return new WaitForSecondsRealtime(0.1f);
        DoLeaveToMenu();
    }

    private void DoLeaveToMenu()
    {
        if (LevelLoadManager.instance != null)
            LevelLoadManager.instance.Leave("MainMenu");
    }

    public void StopClient()
    {
        try
        {
            // Any exception while networking stops is logged, and the scene change goes on.
            NetManager.StopNetworkingForSceneChange();
        }
        catch (Exception ex)
        {
            Logger.Log($"Error stopping client: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads L10 for both matchmade players from the internal match API base URL.
    /// </summary>
    private IEnumerator CoroutineFetchBothPlayersL10()
    {
        // Needs both player records and a base URL. The opponent is skipped when it has the same
        // user id, and the two requests run one after the other.
        MatchmadePlayer my = LevelLoadManager.myPlayer;
        MatchmadePlayer opp = LevelLoadManager.opponentPlayer;
        if (my == null || opp == null)
            yield break;

        string baseUrl = (DedicatedInternalApiBase ?? "").TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl))
            yield break;

        if (my.UserId > 0)
            yield return CoFetchPlayerL10Apply(baseUrl, my);

        if (opp.UserId > 0 && opp.UserId != my.UserId)
            yield return CoFetchPlayerL10Apply(baseUrl, opp);

        // Writes the updated records back into LevelLoadManager.
        LevelLoadManager.myPlayer = my;
        LevelLoadManager.opponentPlayer = opp;
    }

    private static IEnumerator CoFetchPlayerL10Apply(string baseUrl, MatchmadePlayer player)
    {
        // Requests base + /players/{id}/l10. On failure, or when ok is false, the player's
        // previous L10 values stay as they were.
        string url = baseUrl + "/players/" + player.UserId + "/l10";
        using (UnityWebRequest req = UnityWebRequest.Get(url))
        {
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Logger.Log("Player L10 fetch failed: " + req.error + " " + url);
                yield break;
            }

            string t = req.downloadHandler != null ? req.downloadHandler.text : "";
            PlayerL10Response parsed = LoginManager.ParseJsonOrNull<PlayerL10Response>(t);
            if (parsed != null && parsed.ok)
            {
                player.l10_wins = parsed.l10_wins;
                player.l10_losses = parsed.l10_losses;
            }
        }
    }

    /// <summary>
    /// A goal is processed only on the server, while input is not frozen and before the match has
    /// ended.
    /// </summary>
    public bool CanProcessGoal => isServer && !freezeInput && !isGameEnded;

    private void CancelInGoalPuckResets()
    {
        foreach (Puck puck in pucks)
        {
            if (puck != null)
                puck.CancelInGoalReset();
        }
    }

    IEnumerator CoroutineOnGoal(Team team, bool kickoff = false)
    {
        // Stops the post-launch ramp, so it cannot overwrite the braking damping below.
        if (coroutinePostLaunch != null) StopCoroutine(coroutinePostLaunch);

        float t = 0;
        while (t < 1)
        {
            // Raises the ball's damping from 0 to 100 over about 0.5 s, waits 2 s and then resets
            // the field.
            t += Time.deltaTime * 2;
            ball.linearDamping = Mathf.Lerp(0, 100, t);
            yield return null;
        }

        yield return new WaitForSeconds(2f);

        Reset(false);
    }

    /// <summary>
    /// Both labels are refreshed from the current fields, whichever score changed.
    /// </summary>
    private void OnScoreChanged(int oldScore, int newScore)
    {
        Logger.Log($"Score changed from {oldScore} to {newScore}");
        redScoreText.text = redScore.ToString();
        blueScoreText.text = blueScore.ToString();
    }

    public void Reset(bool kickoff = false)
    {
       StartCoroutine(CoroutineReset(kickoff));
    }

    /// <summary>
    /// Moves the ball, and the pucks unless this is a kickoff, back over 0.5 s. It waits the same
    /// time before unfreezing input.
    /// </summary>
    IEnumerator CoroutineReset(bool kickoff = false)
    {
        ReplayRecorder.RecordReset(kickoff);
        float smoothTime = 0.5f;
        ball.GetComponent<Ball>().Reset(smoothTime);

        if (!kickoff)
        {
            foreach (var puck in pucks)
            {
                puck.Reset(duration: smoothTime);
            }
        }
        
        yield return new WaitForSeconds(smoothTime);
        freezeInput = false;
    }

    /// <summary>
    /// Assigned in Awake and read by every static accessor.
    /// </summary>
    public static GameManager instance;

    /// <summary>
    /// The JSON shape of an L10 reply. Only ok, l10_wins and l10_losses are read.
    /// </summary>
    [Serializable]
    private class PlayerL10Response
    {
        public bool ok;
        public int player_id;
        public int l10_wins;
        public int l10_losses;
    }
}
