/*
 * Builds unsent UnityWebRequests for an internal HTTP API: PATCH requests for a match and for its
 * winner, and a POST for a rematch. Each request carries a raw UTF-8 JSON body and the
 * X-Dedicated-Server-Secret header. The winner body comes from BuildWinnerPatchJson. After a
 * request completes, LogIfFailed or LogWinnerPatchResult reads it, and a winner response that
 * holds an economy block updates GameManager.MatchRcPrizeCoins. The serializable classes below
 * give the JSON shapes that JsonUtility reads and writes by field name.
 */
using System;
using UnityEngine.Networking;

/// <summary>
/// Calls from the headless server to POST/PATCH /internal/... with X-Dedicated-Server-Secret.
/// </summary>
internal static class DedicatedMatchInternalApi
{
    public static UnityWebRequest BuildRequest(string baseUrl, int matchId, string secret, string jsonBody)
    {
        // TrimEnd('/') stops a double slash: a base of "api/" and a base of "api" both give
        // "api/internal/match/7" for match 7.
        string url = baseUrl.TrimEnd('/') + "/internal/match/" + matchId;
        return BuildPatchJson(url, secret, jsonBody);
    }

    public static UnityWebRequest BuildWinnerRequest(string baseUrl, int matchId, string secret, string jsonBody)
    {
        string url = baseUrl.TrimEnd('/') + "/internal/match/" + matchId + "/winner";
        return BuildPatchJson(url, secret, jsonBody);
    }

    /// <summary>
    /// Body for PATCH .../internal/match/{id}/winner with the winner, the connection state of both sides,
    /// both scores and the forfeit flag.
    /// </summary>
    public static string BuildWinnerPatchJson(
        string winnerLower,
        bool redConnected,
        bool blueConnected,
        int redScore,
        int blueScore,
        bool forfeit)
    {
        var body = new DedicatedWinnerPatchRequest
        {
            winner = winnerLower,
            red_connected = redConnected,
            blue_connected = blueConnected,
            red_score = redScore,
            blue_score = blueScore,
            forfeit = forfeit
        };
        // JsonUtility writes public fields under their own names, so the keys are winner,
        // red_connected, blue_connected, red_score, blue_score and forfeit.
        return UnityEngine.JsonUtility.ToJson(body);
    }

    public static UnityWebRequest BuildRematchRequest(string baseUrl, string secret, string jsonBody)
    {
        string url = baseUrl.TrimEnd('/') + "/internal/rematch";
        byte[] raw = System.Text.Encoding.UTF8.GetBytes(jsonBody);
        // This uses the same header pair and handler setup as BuildPatchJson, but with the POST
        // verb. UploadHandlerRaw sends the bytes of jsonBody exactly as given.
        var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST)
        {
            uploadHandler = new UploadHandlerRaw(raw),
            downloadHandler = new DownloadHandlerBuffer()
        };
        req.SetRequestHeader("Content-Type", "application/json");
        req.SetRequestHeader("X-Dedicated-Server-Secret", secret);
        return req;
    }

    private static UnityWebRequest BuildPatchJson(string url, string secret, string jsonBody)
    {
        byte[] raw = System.Text.Encoding.UTF8.GetBytes(jsonBody);
        // The verb is passed as the string "PATCH". The DownloadHandlerBuffer is what lets both
        // log methods read downloadHandler.text once the request completes.
        var req = new UnityWebRequest(url, "PATCH")
        {
            uploadHandler = new UploadHandlerRaw(raw),
            downloadHandler = new DownloadHandlerBuffer()
        };
        req.SetRequestHeader("Content-Type", "application/json");
        req.SetRequestHeader("X-Dedicated-Server-Secret", secret);
        return req;
    }

    public static void LogIfFailed(UnityWebRequest req)
    {
        // Unity reports HTTP error statuses such as 404 or 500 as ProtocolError rather than
        // Success, so those responses are logged by the failure branch.
        if (req.result == UnityWebRequest.Result.Success)
        {
            Logger.Log("Dedicated match PATCH success: " + req.responseCode + " " + (req.downloadHandler != null ? req.downloadHandler.text : ""));
        }
        else
        {
            Logger.Log("Dedicated match PATCH failed: " + req.responseCode + " " + req.error + " " + (req.downloadHandler != null ? req.downloadHandler.text : ""));
            Logger.Log("More details : " + req.url + " " + req.method + " " + req.uploadHandler.data?.ToString() + " " + req.downloadHandler.text);
        }
    }

    /// <summary>
    /// PATCH /internal/match/{id}/winner — parse optional economy block (rc_prize) and apply to
    /// <see cref="GameManager.MatchRcPrizeCoins"/>. 409 = already settled (idempotent).
    /// </summary>
    public static void LogWinnerPatchResult(UnityWebRequest req)
    {
        long code = req.responseCode;
        string raw = req.downloadHandler != null ? req.downloadHandler.text : "";
        // Both tests must pass. A 201 that arrives with a Success result skips this branch and the
        // 409 branch, and is logged as a failure.
        if (code == 200 && req.result == UnityWebRequest.Result.Success)
        {
            try
            {
                // If parsing throws, the catch logs the error and the success line below is still
                // written. MatchRcPrizeCoins keeps its earlier value in that case.
                var parsed = UnityEngine.JsonUtility.FromJson<DedicatedWinnerPatchResponse>(raw);
                // JsonUtility fills economy with zeros even when the block is absent, so only a
                // body that has the block sets MatchRcPrizeCoins; one without it keeps the value.
                if (parsed != null && parsed.ok && parsed.economy != null && raw.Contains("\"economy\""))
                {
                    GameManager.MatchRcPrizeCoins = parsed.economy.rc_prize;
                    Logger.Log(
                        "Dedicated winner PATCH economy: rc_prize=" + parsed.economy.rc_prize
                        + " participant_cc=" + parsed.economy.participant_cc
                        + " cc_awarded_red=" + parsed.economy.cc_awarded_red
                        + " cc_awarded_blue=" + parsed.economy.cc_awarded_blue
                        + " mmr_delta=" + parsed.mmr_delta
                        + " forfeit=" + parsed.forfeit
                        + " already_settled=" + parsed.already_settled);
                }
            }
            catch (Exception e)
            {
                Logger.Log("Dedicated winner PATCH: could not parse economy: " + e.Message + " body=" + raw);
            }

            Logger.Log("Dedicated match winner PATCH success: " + code + " " + raw);
        }
        else if (code == 409)
        {
            // A 409 normally arrives with a ProtocolError result, so it is matched on the status
            // code alone. MatchRcPrizeCoins is not touched here.
            Logger.Log("Dedicated match winner PATCH: winner already recorded (409 idempotent), no second payout. " + raw);
        }
        else
        {
            Logger.Log("Dedicated match winner PATCH failed: " + code + " " + req.error + " " + raw);
            Logger.Log("More details : " + req.url + " " + req.method + " " + raw);
        }
    }
}

/// <summary>
/// JsonUtility maps response keys onto these fields. Keys missing from the body leave their fields
/// at false or 0.
/// </summary>
[Serializable]
internal class DedicatedJoinPatchResponse
{
    public bool ok;
    public int id;
    public bool entries_collected;
    public bool already_collected;
    public int escrow_user_id;
}

[Serializable]
internal class DedicatedWinnerPatchRequest
{
    public string winner;
    public bool red_connected;
    public bool blue_connected;
    public int red_score;
    public int blue_score;
    public bool forfeit;
}

[Serializable]
internal class DedicatedWinnerPatchEconomy
{
    /// <summary>
    /// Of these fields, only rc_prize is copied into GameManager.MatchRcPrizeCoins. The others are
    /// only written to the log.
    /// </summary>
    public int entry_fee_rc;
    public int rc_prize;
    public int participant_cc;
    public bool cc_awarded_red;
    public bool cc_awarded_blue;
}

[Serializable]
internal class DedicatedWinnerPatchResponse
{
    public bool ok;
    public int id;
    /// <summary>
    /// Fields that the body omits parse as 0 or false, so a 0 here cannot be told apart from a
    /// missing key.
    /// </summary>
    public int winner_id;
    public bool already_settled;
    public DedicatedWinnerPatchEconomy economy;
    public int mmr_delta;
    public bool forfeit;
}

[Serializable]
internal class DedicatedRematchRequestBody
{
    /// <summary>
    /// Shape of a rematch request body. After JsonUtility serialization, the field names become the
    /// JSON keys.
    /// </summary>
    public int user_red_id;
    public int user_blue_id;
    public int entry_fee;
}

[Serializable]
internal class DedicatedRematchErrorEnvelope
{
    /// <summary>
    /// Shape of an error reply that carries an ok flag and an error string. JsonUtility leaves
    /// error null when the key is absent.
    /// </summary>
    public bool ok;
    public string error;
}
