using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Matchmaker client state: its address, the settings it publishes (entry fee, prize, reopen
/// password) and the port of the current match room.
/// </summary>
public static class Cupid
{
    public const string CupidURI = "https://cupid.gameserver.example";

    /// <summary>Last settings read from the matchmaker; null until loaded or after a failed refresh.</summary>
    public static CupidSettings Settings { get; private set; }

    /// <summary>Password for the matchmaker's room reopen request, from the settings reply.</summary>
    public static string SettingsPassword => Settings != null ? Settings.password : null;

    /// <summary>Port of the current match room; 0 when there is none.</summary>
    public static int RoomPort { get; set; }

    public static bool IsEndpointReady => !string.IsNullOrEmpty(CupidURI);

    /// <summary>
    /// GET /cupid/settings into <see cref="Settings"/>; any failure leaves it null.
    /// </summary>
    public static IEnumerator CoRefreshSettings()
    {
        string url = CupidURI + "/cupid/settings";
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            yield return request.SendWebRequest();

            string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";
            if (request.result != UnityWebRequest.Result.Success || string.IsNullOrEmpty(responseText))
            {
                Logger.Log("Cupid settings failed: " + request.responseCode + " " + request.error);
                Settings = null;
                yield break;
            }

            CupidSettings parsed = LoginManager.ParseJsonOrNull<CupidSettings>(responseText);
            Settings = parsed != null && parsed.ok ? parsed : null;
        }
    }

    /// <summary>Forgets the current match room (logout).</summary>
    public static void ClearSession()
    {
        RoomPort = 0;
    }
}
