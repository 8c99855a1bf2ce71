using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// MonoBehaviour for fetching player profiles from the API
/// </summary>
public class ProfileInfoFetcher : MonoBehaviour
{
	/// <summary>
	/// Fetch comprehensive player profile information by ID
	/// </summary>
	public void GetPlayerProfile(int playerId, Action<bool, string, PlayerProfileApiResponse> onComplete)
	{
		StartCoroutine(FetchPlayerProfileCoroutine(playerId, onComplete));
	}

	private IEnumerator FetchPlayerProfileCoroutine(int playerId, Action<bool, string, PlayerProfileApiResponse> onComplete)
	{
		string url = "https://api.example/players/" + playerId + "/profile";
		
		using (UnityWebRequest request = UnityWebRequest.Get(url))
		{
			request.downloadHandler = new DownloadHandlerBuffer();
			if (!string.IsNullOrEmpty(LoginManager.AuthToken))
			{
				request.SetRequestHeader("Authorization", "Bearer " + LoginManager.AuthToken);
			}
			yield return request.SendWebRequest();

			string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";

			// ProtocolError still carries a status code and body, so it falls through to the
			// status check below instead of being reported as a network failure.
			if (request.result != UnityWebRequest.Result.Success && request.result != UnityWebRequest.Result.ProtocolError)
			{
				onComplete?.Invoke(false, string.IsNullOrEmpty(request.error) ? "Network error" : request.error, null);
				yield break;
			}

			if (request.responseCode < 200 || request.responseCode >= 300)
			{
				// A non-2xx reply passes the server's body on as the message when there is one.
				onComplete?.Invoke(false, string.IsNullOrEmpty(responseText) ? $"Request failed ({request.responseCode})" : responseText, null);
				yield break;
			}

			if (string.IsNullOrEmpty(responseText))
			{
				onComplete?.Invoke(false, "Empty response from server", null);
				yield break;
			}

			// A body that parses but lacks the ok field leaves ok false, and a body that is not JSON
			// gives null, so both are reported as a failure.
			PlayerProfileApiResponse data = LoginManager.ParseJsonOrNull<PlayerProfileApiResponse>(responseText);
			
			if (data != null && data.ok)
			{
				onComplete?.Invoke(true, null, data);
			}
			else
			{
				// Any parsed or unparsed response that is not ok reaches the callback with a null
				// profile.
				string message = data != null && !string.IsNullOrEmpty(data.error)
					? data.error
					: "Request failed";
				onComplete?.Invoke(false, message, null);
			}
		}
	}
}
