/*
 * Runs matchmaking for the signed-in user against the matchmaker's HTTP endpoints and then hands
 * the player to the Game scene's network client. Matchmake starts one coroutine that posts a queue
 * request, then polls once a second until the reply shows a ready match. On success it writes the
 * teams, players and prize into GameManager, LoginManager and Cupid, loads the Game scene, waits
 * for it, and starts the Mirror client toward the room's port. Cancel stops that coroutine and
 * posts a cancel. Every request goes through SendCoroutine, which adds the bearer token and
 * reports success and text through a callback. _matchmakeRoutine guards against a second run, and
 * _queuedUsername decides whether a cancel is sent.
 */
using System;
using System.Collections;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

/// <summary>
/// Matchmaking lobby kept across scenes: queues the signed-in user with the matchmaker, polls until
/// a match is ready, then shows the matched panel, loads the Game scene and connects to the room.
/// </summary>
public class CupidLobby : MonoBehaviour
{
    private const float PollIntervalSeconds = 1f;

    /// <summary>
    /// Set by the surviving copy in Awake and cleared in OnDestroy; LoginScene builds a new lobby
    /// only while this is null.
    /// </summary>
    public static CupidLobby instance;

    /// <summary>Name the current queue entry was made with; cleared on logout.</summary>
    private static string _queuedUsername;

    /// <summary>
    /// Non-null while a matchmaking run is active; every exit from MatchmakeCoroutine,
    /// FailMatchmaking and Cancel sets it back to null, so Matchmake can start again.
    /// </summary>
    private Coroutine _matchmakeRoutine;

    /// <summary>
    /// JsonUtility writes these field names as the JSON keys of the queue body, so renaming a field
    /// changes what is sent.
    /// </summary>
    [Serializable]
    private class CupidQueueRequest
    {
        public string username;
        public int entry_fee;
    }

    /// <summary>
    /// Shape of an error reply; FailMatchmaking reads only error from it.
    /// </summary>
    [Serializable]
    private class CupidErrorResponse
    {
        public bool ok;
        public string error;
    }

    private void Awake()
    {
        // The first instance stays; a copy that comes in with a reloaded main menu removes itself.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Only the registered copy clears the field, so a duplicate destroyed in Awake leaves the live
    /// lobby's reference in place.
    /// </summary>
    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// With the name cleared, a later Cancel still stops polling but sends no cancel request.
    /// </summary>
    public static void ClearUsername()
    {
        _queuedUsername = null;
    }

    /// <summary>Queues the signed-in user; a second call while matchmaking runs does nothing.</summary>
    public void Matchmake()
    {
        if (_matchmakeRoutine != null)
            return;
        // The handle is kept so Cancel can stop this exact coroutine.
        _matchmakeRoutine = StartCoroutine(MatchmakeCoroutine());
    }

    /// <summary>Stops polling and leaves the matchmaker's queue.</summary>
    public void Cancel()
    {
        if (_matchmakeRoutine != null)
        {
            StopCoroutine(_matchmakeRoutine);
            _matchmakeRoutine = null;
        }

        // Nothing was queued, or there is no token to send, so there is nothing to leave; a failed
        // cancel is only logged.
        if (string.IsNullOrEmpty(_queuedUsername) || string.IsNullOrEmpty(LoginManager.AuthToken))
            return;
        StartCoroutine(SendCoroutine("POST", "/cupid/cancel", "{}", (ok, text) =>
        {
            if (!ok)
                Logger.Log("Cupid cancel failed: " + text);
        }));
    }

    private IEnumerator MatchmakeCoroutine()
    {
        UserData user = LoginManager.CurrentUser;
        if (user == null || string.IsNullOrEmpty(LoginManager.AuthToken))
        {
            Logger.Log("Cupid: matchmaking needs a signed-in user");
            // Cleared on this early exit too, or the guard in Matchmake would block every later
            // attempt.
            _matchmakeRoutine = null;
            yield break;
        }

        // With no settings loaded, the fee sent is 0.
        int entryFee = Cupid.Settings != null ? Cupid.Settings.entry_fee : 0;
        // Recorded before the queue request, so a Cancel made while that request is in flight
        // still sends the cancel.
        _queuedUsername = user.username;
        string body = JsonUtility.ToJson(new CupidQueueRequest { username = user.username, entry_fee = entryFee });

        bool ok = false;
        string text = null;
        // Yielding the nested enumerator runs SendCoroutine to the end before the next line, and
        // the lambda copies its result into these locals.
        yield return SendCoroutine("POST", "/cupid/queue", body, (o, t) => { ok = o; text = t; });
        Logger.Log("Cupid queue: " + text);
        if (ok)
            MessageBoxDialog.ShowBasic("Searching for opponent...");

        // A failed send or an unreadable body gives null here, which skips the loop and goes
        // straight to FailMatchmaking.
        MatchmadeResponse response = ok ? LoginManager.ParseJsonOrNull<MatchmadeResponse>(text) : null;
        // Polls until both teams carry the same room; any failed reply ends matchmaking.
        while (ok && response != null && response.ok && !MatchmadeResponse.IsMatchReady(response))
        {
            // Real-time seconds, so polling keeps its pace even with Time.timeScale at zero.
            yield return new WaitForSecondsRealtime(PollIntervalSeconds);
            yield return SendCoroutine("GET", "/cupid/poll", null, (o, t) => { ok = o; text = t; });
            response = ok ? LoginManager.ParseJsonOrNull<MatchmadeResponse>(text) : null;
        }

        // text holds the last reply or error, e.g. "Network error", and becomes the message shown.
        if (response == null || !response.ok)
        {
            FailMatchmaking(text);
            yield break;
        }

        MatchmadeTeamPayload branch = MatchmadeResponse.SelectTeamPayload(response, user.id);
        if (!MatchmadeResponse.TryResolveMyAndOpponent(response, branch, user.id, out MatchmadePlayer myPlayer, out MatchmadePlayer opponentPlayer))
        {
            FailMatchmaking("Could not read the match");
            yield break;
        }

        // Blue only when the chosen payload is the very object in for_blue; any other payload
        // counts as red.
        Team myTeam = ReferenceEquals(branch, response.for_blue) ? Team.Blue : Team.Red;
        // The payload's prize wins when positive: branch 150 gives 150; branch 0 with response 200
        // gives 200.
        int prize = branch.rc_prize > 0 ? branch.rc_prize : response.rc_prize;
        Logger.Log("Cupid: matched as " + myTeam + " vs " + opponentPlayer.Name + " match " + branch.match_id + " port " + branch.Port);

        // The old session is cleared before the new match's fields are written over it.
        GameManager.ClearMatchSession();
        LoginManager.SetMatchYourTeam(myTeam == Team.Blue ? "blue" : "red");
        GameManager.MyTeam = myTeam;
        // Seen from red, red is me and blue the opponent; from blue, the other way round.
        GameManager.RedPlayer = myTeam == Team.Red ? myPlayer : opponentPlayer;
        GameManager.BluePlayer = myTeam == Team.Red ? opponentPlayer : myPlayer;
        GameManager.MatchRcPrizeCoins = prize;
        Cupid.RoomPort = branch.Port;

        // Hides the "Searching for opponent..." box shown after queueing.
        if (MessageBoxDialog.instance != null)
            MessageBoxDialog.instance.HideMessageBox();
        LevelLoadManager.instance.SetupMatchMade(myTeam, myPlayer, opponentPlayer, CoinHelper.FormatString(prize) + " RC");
        LevelLoadManager.LoadLevel(GameTutorialManager.DefaultGameSceneName);

        // The room connection starts once the Game scene is up and its objects have started.
        while (SceneManager.GetActiveScene().name != GameTutorialManager.DefaultGameSceneName)
            yield return null;
        yield return null;

        // Cleared before the network step, so a missing NetworkManager still leaves matchmaking
        // free to run again.
        _matchmakeRoutine = null;
        NetworkManager manager = NetworkManager.singleton;
        if (manager == null)
        {
            Logger.Log("Cupid: no NetworkManager in the Game scene");
            yield break;
        }

        manager.networkAddress = "localhost";
        // The room port is only applied when a transport is active.
        if (Transport.active != null)
            Transport.active.port = Cupid.RoomPort;
        Logger.Log("Cupid: starting client toward port " + Cupid.RoomPort);
        manager.StartClient();
    }

    /// <summary>
    /// Picks the message: a JSON reply gives its error field, other text is shown as is, and empty
    /// text keeps the default. {"ok":false,"error":"queue full"} shows "queue full"; "Request
    /// failed (500)" shows as written.
    /// </summary>
    private void FailMatchmaking(string text)
    {
        _matchmakeRoutine = null;
        string message = "Matchmaking failed";
        if (!string.IsNullOrEmpty(text) && text.TrimStart().StartsWith("{"))
        {
            CupidErrorResponse error = JsonUtility.FromJson<CupidErrorResponse>(text);
            if (error != null && !string.IsNullOrEmpty(error.error))
                message = error.error;
        }
        else if (!string.IsNullOrEmpty(text))
        {
            message = text;
        }

        Logger.Log("Cupid: " + message);
        if (MessageBoxDialog.IsAvailable)
            MessageBoxDialog.Show("Matchmaking", message);
    }

    /// <summary>
    /// Sends a matchmaker request with the signed-in user's token; reports success (2xx) and the body
    /// or the error text.
    /// </summary>
    private IEnumerator SendCoroutine(string method, string path, string jsonBody, Action<bool, string> onDone)
    {
        using (UnityWebRequest request = new UnityWebRequest(Cupid.CupidURI + path, method))
        {
            // Poll requests pass null, so they carry neither a body nor a content type.
            if (jsonBody != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Authorization", "Bearer " + LoginManager.AuthToken);

            yield return request.SendWebRequest();

            string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";
            // Only transport failures stop here; HTTP error statuses fall through so their body,
            // which may carry the server's error, reaches the caller.
            if (request.result != UnityWebRequest.Result.Success &&
                request.result != UnityWebRequest.Result.ProtocolError)
            {
                onDone?.Invoke(false, string.IsNullOrEmpty(request.error) ? "Network error" : request.error);
                yield break;
            }

            // Success needs a 2xx status and a non-empty body: 204 with no body reports false with
            // "Request failed (204)", and 400 with a JSON body reports false with that body.
            bool success = request.responseCode >= 200 && request.responseCode < 300 && !string.IsNullOrEmpty(responseText);
            onDone?.Invoke(success, string.IsNullOrEmpty(responseText) ? "Request failed (" + request.responseCode + ")" : responseText);
        }
    }
}
