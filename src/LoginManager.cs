/*
 * Handles sign-in for a Unity client. A single persistent object runs a server settings gate at
 * startup, then resumes or creates a session by bearer token, caches the signed-in user's profile,
 * and keeps the session alive with periodic pings. At startup, a token saved in PlayerPrefs is
 * checked by fetching the profile before the main menu loads. The login and register buttons post
 * credentials, store the returned token and follow the same profile path. The token and cached
 * profile are static, so other scenes read them after this object survives scene loads, and every
 * authenticated call sends the token as a Bearer header. A keepalive 401, a failed resume or an
 * explicit logout clears this shared state.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Kept alive across scene loads as a single instance. Most session state is static, so callers can
/// read the token and profile without holding a reference.
/// </summary>
public class LoginManager : MonoBehaviour
{
    /// <summary>
    /// Base address for every endpoint in this class. Each request appends a path such as
    /// /auth/login or /table_settings to it.
    /// </summary>
    public const string AuthBaseUrl = "https://api.gameserver.example";

    // Auth token will be set on login / register, and can be used for authenticated requests in other parts of the app
    public static string AuthToken { get; private set; }

    /// <summary>
    /// PlayerPrefs key that holds the token between launches. Awake reads it, a successful login or
    /// register writes it, and InvalidateStoredSession deletes only this key.
    /// </summary>
    private const string PlayerPrefsAuthKey = "WalkInvest.AuthToken";
    /// <summary>
    /// Length limits are inclusive and count string characters. A 3-character username passes and a
    /// 2- or 17-character one is rejected; passwords must be 8 to 20 characters.
    /// </summary>
    private const int MIN_USERNAME_LENGTH = 3;
    private const int MAX_USERNAME_LENGTH = 16;
    private const int MIN_PASSWORD_LENGTH = 8;
    private const int MAX_PASSWORD_LENGTH = 20;
    /// <summary>
    /// Messages up to this length become the dialog title on their own. "Please fill in all fields"
    /// (25 characters) qualifies, while "Session expired. Please sign in again." (38) goes under an
    /// "Error" title.
    /// </summary>
    private const int ShortAuthMessageMaxLength = 36;

    [Header("Login")]
    [SerializeField] private TMP_InputField usernameInputLogin;
    [SerializeField] private TMP_InputField passwordInputLogin;
    [SerializeField] private Button btnLogin;

    [Header("Register")]
    [SerializeField] private TMP_InputField usernameInputRegister;
    [SerializeField] private TMP_InputField emailInputRegister;
    [SerializeField] private TMP_InputField passwordInputRegister;
    [SerializeField] private Button btnRegister;

    [Header("Server messages (GET /table_settings, no auth)")]
    [Header("Update")]
    [SerializeField] private GameObject serverUpdatePanel;
    [Tooltip("Opened when the user taps Update on the forced-update panel (e.g. Telegram channel).")]
    public string telegramUpdateChannelUrl = "";
    [SerializeField] private Button btnServerUpdate;

    [Header("Error")]
    [SerializeField] private GameObject errorPanel;
    [SerializeField] private TMP_Text serverErrorMessageTxt;
    [SerializeField] private Button btnErrorClose;

    [Header("Warning")]
    [SerializeField] private GameObject warningPanel;
    [SerializeField] private TMP_Text serverWarningMessageTxt;
    [SerializeField] private Button btnWarningClose;

    /// <summary>
    /// Seconds between keepalive ping POSTs.
    /// </summary>
    private const float KeepaliveIntervalSeconds = 10f;

    /// <summary>
    /// True while startup or an auth request runs. Login and register clicks are ignored until
    /// SetBusy(false) clears it.
    /// </summary>
    private bool _authInProgress;
    /// <summary>
    /// Non-null while the keepalive loop runs. The login and register handlers also read it to
    /// ignore clicks while a live session exists.
    /// </summary>
    private Coroutine _keepaliveRoutine;
    /// <summary>Unity <see cref="OnApplicationPause"/>; used to pause keepalive in background.</summary>
    private bool _appPaused;
    /// <summary>Whether the app window has focus (editor / desktop); combined with pause for mobile.</summary>
    private bool _appFocused = true;
    /// <summary>
    /// Set on the first 401, so a second one before logout finishes does not repeat the message and
    /// logout. StartKeepalive resets it for the next session.
    /// </summary>
    private bool _handlingKeepaliveUnauthorized;
    /// <summary>Short auth messages shown when <see cref="MessageBoxDialog.instance"/> is not ready yet (e.g. first frame).</summary>
    private string _pendingAuthMessage;

    /// <summary>
    /// Fired after <see cref="CurrentUser"/> is updated from the server (login, register, or explicit refresh).
    /// </summary>
    public static System.Action<UserData> OnUserDataUpdated;

    /// <summary>
    /// Backing store for CurrentUser. It is null until a profile fetch succeeds and is cleared
    /// whenever a session starts, resumes or ends.
    /// </summary>
    private static UserData _currentUser;
    /// <summary>
    /// Set while a refresh triggered by a read is in flight, so many reads of CurrentUser in a row
    /// start one request rather than one each.
    /// </summary>
    private bool _userDataReadRefreshPending;

    /// <summary>
    /// Cached profile from the last successful <c>GET /auth/user</c> (login, register, or refresh via <see cref="GetUserData"/>).
    /// Reads also queue a debounced background refresh when authenticated; <see cref="OnUserDataUpdated"/> fires when new data arrives.
    /// </summary>
    public static UserData CurrentUser
    {
        // Returns the cached value at once, possibly null. Fresher data arrives later through
        // OnUserDataUpdated, not through this return value.
        get
        {
            if (instance != null)
                instance.ScheduleUserDataRefreshOnRead();
            return _currentUser;
        }
    }

    /// <summary>
    /// Points to the live instance. Awake replaces an older one, and OnDestroy clears it only if it
    /// still points to itself.
    /// </summary>
    public static LoginManager instance;

    private void Awake()
    {
        // Panels are hidden first so none is visible until the settings gate turns one on.
        HideServerMessagePanels();
        if (instance != null && instance != this)
        {
            // A message still waiting for the dialog is shown by this instance instead.
            _pendingAuthMessage = instance._pendingAuthMessage;
            // Avoid duplicate handlers if the old instance survives a scene unload.
            instance.StopKeepalive();
            SceneManager.sceneLoaded -= instance.OnSceneLoaded;
            Destroy(instance.gameObject);
        }

        instance = this;
        // Keeps this object and its coroutines, keepalive included, running when MainMenu loads.
        DontDestroyOnLoad(gameObject);
        // OnSceneLoaded shows an auth message that was queued while no dialog existed.
        SceneManager.sceneLoaded += OnSceneLoaded;

        // A missing key yields an empty string, which the rest of the class treats as signed out.
        AuthToken = PlayerPrefs.GetString(PlayerPrefsAuthKey, "");
        if (string.IsNullOrEmpty(AuthToken))
        {
            ClearLocalUserProfile();
            return;
        }

        // If session exists, start keep-alive loop.
        StartKeepalive();
    }

    /// <summary>
    /// Set matchmaker Red/Blue for the next match (e.g. from TCP matchmaker). Stored in a static until cleared.
    /// </summary>
    public static void SetMatchYourTeam(string matchmakerYourTeam)
    {
        // Matching is trimmed and case-insensitive, so " RED " gives Team.Red. Any other text,
        // such as "green", gives null and so also clears a previously set team.
        MatchYourTeam = ParseMatchmakerTeam(matchmakerYourTeam);
    }

    private static Team? ParseMatchmakerTeam(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        switch (s.Trim().ToLowerInvariant())
        {
            case "red":
                return Team.Red;
            case "blue":
                return Team.Blue;
            default:
                return null;
        }
    }

    public static void ClearMatchYourTeam()
    {
        MatchYourTeam = null;
    }

    /// <summary>
    /// Other code reads this for the next match. InvalidateStoredSession and Logout both reset it
    /// to null.
    /// </summary>
    public static Team? MatchYourTeam { get; private set; }

    private void Start()
    {
        btnLogin.onClick.AddListener(OnLogin);
        btnRegister.onClick.AddListener(OnRegister);
        if (btnServerUpdate != null)
            btnServerUpdate.onClick.AddListener(OnServerUpdateClick);
        if (btnErrorClose != null)
            btnErrorClose.onClick.AddListener(OnServerErrorCloseClick);

        // Buttons stay disabled until the startup sequence finishes, so a click cannot start a
        // login while the session resume runs.
        SetBusy(true);
        StartCoroutine(StartupSequenceCoroutine());
    }

    /// <summary>
    /// Runs table_settings gate first (version / error / warning), then resume session or leave login UI.
    /// </summary>
    private IEnumerator StartupSequenceCoroutine()
    {
        bool mayContinue = false;
        // The gate reports through a callback because a coroutine cannot return a value.
        // mayContinue stays false unless the gate invokes it with true.
        yield return StartCoroutine(CoApplyTableSettingsGate(r => mayContinue = r));

        if (!mayContinue)
        {
            // Still keep the session alive when the gate blocks.
            if (!string.IsNullOrEmpty(AuthToken))
                StartKeepalive();
            // Login and register are re-enabled here even though the gate blocked.
            SetBusy(false);
            yield break;
        }

        if (!string.IsNullOrEmpty(AuthToken))
        {
            StartKeepalive();
            // Buttons stay disabled through the resume; ResumeSessionCoroutine calls
            // SetBusy(false) itself when it ends.
            yield return StartCoroutine(ResumeSessionCoroutine());
        }
        else
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Validates the stored JWT with the server before loading Main Menu.
    /// If invalid or expired, clears the token and stays on login.
    /// </summary>
    private IEnumerator ResumeSessionCoroutine()
    {
        // The old profile is cleared so nothing reads a stale user while the token is checked.
        ClearLocalUserProfile();
        bool ok = false;
        string errMsg = null;
        // Only the result and error text are kept. Because applyToStatic is true, a success has
        // already stored the profile and fired OnUserDataUpdated before ProceedToMainMenu runs.
        yield return StartCoroutine(FetchUserDataCoroutine((success, err, _) =>
        {
            ok = success;
            errMsg = err;
        }, applyToStatic: true));

        if (ok)
        {
            ProceedToMainMenu();
        }
        else
        {
            // Any failure here, a network error included, wipes the saved token, so the next
            // launch starts at the login form.
            InvalidateStoredSession();
            ShowAuthMessage(string.IsNullOrEmpty(errMsg) ? "Session expired. Please sign in again." : errMsg);
        }

        SetBusy(false);
    }

    /// <summary>Clears cached static user data.</summary>
    private static void ClearLocalUserProfile()
    {
        _currentUser = null;
    }

    /// <summary>Wipes saved JWT and cached profile (401, expired session, or explicit logout).</summary>
    private static void InvalidateStoredSession()
    {
        if (instance != null)
            instance.StopKeepalive();
        // Set to empty rather than null. Every check in this class uses IsNullOrEmpty, so both
        // mean signed out.
        AuthToken = "";
        ClearLocalUserProfile();
        ClearMatchYourTeam();
        // Only the token key is removed here. Other PlayerPrefs entries and OnUserDataUpdated
        // subscribers survive, unlike in Logout.
        PlayerPrefs.DeleteKey(PlayerPrefsAuthKey);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Clears the saved auth token and cached profile. Does not change scenes.
    /// </summary>
    public static void Logout()
    {
        if (instance != null)
            instance.StopKeepalive();
        AuthToken = "";
        ClearLocalUserProfile();
        ClearMatchYourTeam();
        // Drops every subscriber, so screens must subscribe again after the next sign-in.
        OnUserDataUpdated = null;
        Cupid.ClearSession();
        CupidLobby.ClearUsername();
        GameManager.ClearMatchSession();
        NetPlayer.RedPlayer = null;
        NetPlayer.BluePlayer = null;
        // Removes every PlayerPrefs key, not only the token, so any other saved preference is
        // erased too.
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Logs out and loads scene 0 (login).
    /// </summary>
    public static void LogoutAndReturnToLogin()
    {
        Logout();
        // Scene index 0 is loaded directly, without going through LevelLoadManager.
        SceneManager.LoadScene(0);
    }

    /// <summary>
    /// Loads the MainMenu scene via <see cref="LevelLoadManager"/> when it exists, otherwise via LoadScene.
    /// </summary>
    private static void ProceedToMainMenu()
    {
        if (LevelLoadManager.instance != null)
            LevelLoadManager.LoadLevel("MainMenu");
        else
            SceneManager.LoadScene("MainMenu");
    }

    private void SetBusy(bool busy)
    {
        _authInProgress = busy;
        if (btnLogin != null) btnLogin.interactable = !busy;
        if (btnRegister != null) btnRegister.interactable = !busy;
    }

    /// <summary>
    /// Shows auth errors / session messages via <see cref="MessageBoxDialog"/>.
    /// Short strings are shown as the dialog title; long ones use title <c>"Error"</c> + full text.
    /// </summary>
    private void ShowAuthMessage(string message)
    {
        // Null or empty messages are dropped without any output.
        if (string.IsNullOrEmpty(message))
            return;

        // With no dialog yet, only the latest message is kept; a second call before the dialog
        // appears overwrites the first.
        if (MessageBoxDialog.instance == null)
        {
            _pendingAuthMessage = message;
            return;
        }

        _pendingAuthMessage = null;

        // For example, "Please fill in all fields" (25 characters) becomes the title alone, while
        // a 60-character server error is shown as body text under "Error".
        if (message.Length <= ShortAuthMessageMaxLength)
            MessageBoxDialog.instance.ShowMessageBox(message);
        else
            MessageBoxDialog.instance.ShowMessageBox("Error", message);
    }

    private void HideAuthMessage()
    {
        if (MessageBoxDialog.instance != null)
            MessageBoxDialog.instance.HideMessageBox();
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Returns until a scene containing the dialog loads; until then the message stays pending.
        if (string.IsNullOrEmpty(_pendingAuthMessage) || MessageBoxDialog.instance == null)
            return;

        string copy = _pendingAuthMessage;
        _pendingAuthMessage = null;
        ShowAuthMessage(copy);
    }

    private void OnLogin()
    {
        if (_authInProgress)
            return;
        // Ignore the click when already authenticated and the session is live.
        if (_keepaliveRoutine != null && !string.IsNullOrEmpty(AuthToken))
            return;

        // Text is sent as typed, without trimming, and the length checks count any spaces too.
        string username = usernameInputLogin.text;
        string password = passwordInputLogin.text;

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            ShowAuthMessage("Please fill in all fields");
            return;
        }

        if (username.Length < MIN_USERNAME_LENGTH || username.Length > MAX_USERNAME_LENGTH)
        {
            ShowAuthMessage("Username must be between " + MIN_USERNAME_LENGTH + " and " + MAX_USERNAME_LENGTH + " characters");
            return;
        }

        if (password.Length < MIN_PASSWORD_LENGTH || password.Length > MAX_PASSWORD_LENGTH)
        {
            ShowAuthMessage("Password must be between " + MIN_PASSWORD_LENGTH + " and " + MAX_PASSWORD_LENGTH + " characters");
            return;
        }

        // Each value passes through EscapeJsonString before it is placed between quotes in the
        // hand-built body.
        string jsonBody = "{\"username\":\"" + EscapeJsonString(username) + "\",\"password\":\"" + EscapeJsonString(password) + "\"}";
        StartCoroutine(AuthPostCoroutine(AuthBaseUrl + "/auth/login", jsonBody, "Signed in."));
    }

    private void OnRegister()
    {
        if (_authInProgress)
            return;
        // Ignore the click when already authenticated and the session is live.
        if (_keepaliveRoutine != null && !string.IsNullOrEmpty(AuthToken))
            return;

        string username = usernameInputRegister.text;
        // A missing email field reads as empty, which fails the fill-in check below.
        string email = emailInputRegister != null ? emailInputRegister.text : "";
        string password = passwordInputRegister.text;

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowAuthMessage("Please fill in all fields");
            return;
        }

        email = email.Trim().ToLowerInvariant();
        // Register checks the email format before the lengths, so an invalid email is reported
        // first.
        if (!IsValidEmailFormat(email))
        {
            ShowAuthMessage("Please enter a valid email address");
            return;
        }

        if (username.Length < MIN_USERNAME_LENGTH || username.Length > MAX_USERNAME_LENGTH)
        {
            ShowAuthMessage("Username must be between " + MIN_USERNAME_LENGTH + " and " + MAX_USERNAME_LENGTH + " characters");
            return;
        }

        if (password.Length < MIN_PASSWORD_LENGTH || password.Length > MAX_PASSWORD_LENGTH)
        {
            ShowAuthMessage("Password must be between " + MIN_PASSWORD_LENGTH + " and " + MAX_PASSWORD_LENGTH + " characters");
            return;
        }

        string jsonBody = "{\"username\":\"" + EscapeJsonString(username) + "\",\"email\":\"" + EscapeJsonString(email) + "\",\"password\":\"" + EscapeJsonString(password) + "\"}";
        StartCoroutine(AuthPostCoroutine(AuthBaseUrl + "/auth/register", jsonBody, "Account created."));
    }

    /// <summary>
    /// Basic structural check: one <c>@</c>, dot in domain, no whitespace.
    /// </summary>
    private static bool IsValidEmailFormat(string email)
    {
        if (string.IsNullOrEmpty(email))
            return false;
        int at = email.IndexOf('@');
        // at <= 0 rejects both a missing @ (index -1) and one at the start, as in "@x.com".
        if (at <= 0)
            return false;
        if (email.IndexOf('@', at + 1) >= 0)
            return false;
        string domain = email.Substring(at + 1);
        int lastDot = domain.LastIndexOf('.');
        if (lastDot <= 0 || lastDot >= domain.Length - 1)
            return false;
        for (int i = 0; i < email.Length; i++)
        {
            if (char.IsWhiteSpace(email[i]))
                return false;
        }

        return true;
    }

    private static string EscapeJsonString(string s)
    {
        // Null and empty strings are returned unchanged.
        if (string.IsNullOrEmpty(s))
            return s;
        // Backslashes are doubled before quotes are escaped. In the reverse order, the backslash
        // added for a quote would itself be doubled, so a"b would end up as a\\"b instead of a\"b.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Null when the body is not JSON, such as a gateway's error page, so the caller's failure
    /// path runs instead of the coroutine stopping on the exception.
    /// </summary>
    internal static T ParseJsonOrNull<T>(string json) where T : class
    {
        try
        {
            // JsonUtility.FromJson throws on malformed JSON, which is caught below. Well-formed
            // JSON with missing fields still returns an object with default field values, so
            // callers also check ok and the fields they need.
            return JsonUtility.FromJson<T>(json);
        }
        catch (Exception e)
        {
            Logger.Log("JSON error: " + e.Message + " body=" + json);
            return null;
        }
    }

    private IEnumerator AuthPostCoroutine(string url, string jsonBody, string successMessage)
    {
        // Busy is set before the request, so a second click cannot start a parallel one.
        SetBusy(true);
        HideAuthMessage();
        ClearLocalUserProfile();

        // The using block disposes the request when it exits, including through the early yield
        // breaks.
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");

            yield return request.SendWebRequest();

            string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";

            // ProtocolError means an HTTP error status came back with a reply, so it is let
            // through and the body is still read. Only connection-level failures stop here with
            // the network message.
            if (request.result != UnityWebRequest.Result.Success &&
                request.result != UnityWebRequest.Result.ProtocolError)
            {
                ShowAuthMessage("Network Error, Please try again.");
                SetBusy(false);
                yield break;
            }

            if (string.IsNullOrEmpty(responseText))
            {
                ShowAuthMessage("Empty response from server");
                SetBusy(false);
                yield break;
            }

            AuthApiResponse response = ParseJsonOrNull<AuthApiResponse>(responseText);

            // Both ok and a non-empty token are required. Any other reply, a body that is not JSON
            // too, shows the same generic failure, whatever the server's error text says.
            if (response != null && response.ok && !string.IsNullOrEmpty(response.token))
            {
                // The token is stored before the profile fetch because FetchUserDataCoroutine
                // reads AuthToken for its header and reports "Not signed in" when it is empty.
                AuthToken = response.token;
                PlayerPrefs.SetString(PlayerPrefsAuthKey, response.token);
                PlayerPrefs.Save();
                // Keepalive starts at once; StartKeepalive does nothing if a loop is already
                // running.
                StartKeepalive();
                bool profileOk = false;
                string profileErr = null;
                yield return StartCoroutine(FetchUserDataCoroutine((success, err, _) =>
                {
                    profileOk = success;
                    profileErr = err;
                }, applyToStatic: true));
                // If the profile fetch fails, the token stays saved and keepalive keeps running,
                // but the user stays on the login screen with the error shown.
                if (profileOk)
                    ProceedToMainMenu();
                else
                    ShowAuthMessage(string.IsNullOrEmpty(profileErr) ? "Signed in but could not load your profile. Check your connection and try again." : profileErr);
            }
            else
            {
                ShowAuthMessage("Login failed. Please try again.");
            }
        }

        // Reached after the using block on both branches of the token check; the early exits above
        // call SetBusy(false) themselves.
        SetBusy(false);
    }

    private void HideServerMessagePanels()
    {
        if (serverUpdatePanel != null)
            serverUpdatePanel.SetActive(false);
        if (errorPanel != null)
            errorPanel.SetActive(false);
        if (warningPanel != null)
            warningPanel.SetActive(false);
    }

    private void OnServerUpdateClick()
    {
        if (!string.IsNullOrWhiteSpace(telegramUpdateChannelUrl))
            Application.OpenURL(telegramUpdateChannelUrl.Trim());
    }

    private void OnServerErrorCloseClick()
    {
        // Application.Quit ends the player; it has no effect when running in the editor.
        Application.Quit();
    }

    /// <summary>
    /// Gate from <c>GET /table_settings</c>: minimum app version (clickable Update URL),
    /// blocking error text + Close, optional warning text until dismissed.
    /// </summary>
    private IEnumerator CoApplyTableSettingsGate(Action<bool> onComplete)
    {
        CupidTableSettings table = null;
        yield return StartCoroutine(FetchTableSettingsCoroutine(t => table = t));

        // Fails open: if the settings cannot be fetched or parsed, startup continues as if no gate
        // applied.
        if (table == null)
        {
            onComplete?.Invoke(true);
            yield break;
        }

        // Checks run in a fixed order (update, then error, then warning), and the first blocking
        // one ends the gate. A warning never blocks; it only waits for dismissal.
        if (IsClientBelowRequiredVersion(table.version))
        {
            if (serverUpdatePanel != null)
                serverUpdatePanel.SetActive(true);
            // The update panel stays open; nothing in this class closes it.
            onComplete?.Invoke(false);
            yield break;
        }

        if (!string.IsNullOrWhiteSpace(table.error_msg))
        {
            if (serverErrorMessageTxt != null)
                serverErrorMessageTxt.text = table.error_msg.Trim();
            if (errorPanel != null)
                errorPanel.SetActive(true);
            onComplete?.Invoke(false);
            yield break;
        }

        if (!string.IsNullOrWhiteSpace(table.warning_msg))
            yield return CoWaitForWarningDismiss(table.warning_msg.Trim());

        onComplete?.Invoke(true);
    }

    private IEnumerator FetchTableSettingsCoroutine(Action<CupidTableSettings> onResult)
    {
        string url = AuthBaseUrl + "/table_settings";
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            yield return request.SendWebRequest();

            string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";

            if (request.result != UnityWebRequest.Result.Success &&
                request.result != UnityWebRequest.Result.ProtocolError)
            {
                onResult?.Invoke(null);
                yield break;
            }

            // Even with a valid network result, a non-2xx code or a blank body gives null, which
            // the gate treats as a pass.
            if (request.responseCode < 200 || request.responseCode >= 300 || string.IsNullOrWhiteSpace(responseText))
            {
                onResult?.Invoke(null);
                yield break;
            }

            try
            {
                var table = JsonUtility.FromJson<CupidTableSettings>(responseText);
                onResult?.Invoke(table);
            }
            catch (Exception e)
            {
                Logger.Log("table_settings JSON error: " + e.Message + " body=" + responseText);
                onResult?.Invoke(null);
            }
        }
    }

    /// <summary>
    /// A version that cannot be parsed as a single number, on either side, counts as not below, so
    /// the client is let through; "1.2.3" fails float parsing. Example: required "1.5" and app
    /// "1.2" give 1.2 &lt; 1.5, so the update panel opens.
    /// </summary>
    private static bool IsClientBelowRequiredVersion(string requiredVersion)
    {
        if (string.IsNullOrWhiteSpace(requiredVersion))
            return false;
        if (!TryParseVersionFloat(requiredVersion, out float required))
            return false;
        if (!TryParseVersionFloat(Application.version, out float current))
            return false;
        return current < required;
    }

    private static bool TryParseVersionFloat(string version, out float value)
    {
        value = 0f;
        if (string.IsNullOrWhiteSpace(version))
            return false;
        // The invariant culture makes "1.5" parse as one and a half even on devices whose locale
        // uses a comma as the decimal separator.
        return float.TryParse(version.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private IEnumerator CoWaitForWarningDismiss(string message)
    {
        if (serverWarningMessageTxt != null)
            serverWarningMessageTxt.text = message;
        if (warningPanel != null)
            warningPanel.SetActive(true);

        // The local OnClick captures dismissed, sets it and hides the panel; WaitUntil checks it
        // every frame.
        bool dismissed = false;
        if (btnWarningClose != null)
        {
            btnWarningClose.onClick.RemoveListener(OnClick);
            btnWarningClose.onClick.AddListener(OnClick);
        }

        yield return new WaitUntil(() => dismissed);
        // The listener is removed after dismissal so later clicks do not run this closure.
        if (btnWarningClose != null)
            btnWarningClose.onClick.RemoveListener(OnClick);

        void OnClick()
        {
            dismissed = true;
            if (warningPanel != null)
                warningPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Subscribers run synchronously inside whichever fetch stored the data.
    /// </summary>
    private static void ApplyUserData(UserData u)
    {
        _currentUser = u;
        OnUserDataUpdated?.Invoke(u);
    }

    /// <summary>
    /// Called from <see cref="CurrentUser"/> whenever the profile might be stale or empty.
    /// </summary>
    private void ScheduleUserDataRefreshOnRead()
    {
        // Reads while signed out schedule nothing and just return the cached value.
        if (string.IsNullOrEmpty(AuthToken))
            return;
        if (_userDataReadRefreshPending)
            return;
        _userDataReadRefreshPending = true;
        StartCoroutine(UserDataReadRefreshCoroutine());
    }

    private IEnumerator UserDataReadRefreshCoroutine()
    {
        try
        {
            // No callback is passed, so the only effect is ApplyUserData. OnUserDataUpdated
            // handlers that read CurrentUser during this refresh do not start another one, because
            // the flag is still set until the fetch ends.
            yield return StartCoroutine(FetchUserDataCoroutine(null, applyToStatic: true));
        }
        finally
        {
            // Clears the flag once the fetch coroutine has finished, whatever its result, so the
            // next read can schedule again.
            _userDataReadRefreshPending = false;
        }
    }

    /// <summary>
    /// Fetches the current profile from the server.
    /// On success, updates <see cref="CurrentUser"/> and fires <see cref="OnUserDataUpdated"/>.
    /// </summary>
    public void GetUserData(Action<bool, string, UserData> onComplete)
    {
        // The callback receives success, the error text on failure, and the user on success.
        StartCoroutine(FetchUserDataCoroutine(onComplete, applyToStatic: true));
    }

    /// <summary>
    /// GET /auth/rc-packs. Returns server JSON string on success.
    /// </summary>
    public void GetRcPacks(Action<bool, string, string> onComplete)
    {
        StartCoroutine(GetRcPacksCoroutine(onComplete));
    }

    private IEnumerator GetRcPacksCoroutine(Action<bool, string, string> onComplete)
    {
        string url = AuthBaseUrl + "/auth/rc-packs";
        // No Authorization header is sent, and the body is passed back unparsed.
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            yield return request.SendWebRequest();

            string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";

            if (request.result != UnityWebRequest.Result.Success &&
                request.result != UnityWebRequest.Result.ProtocolError)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(request.error) ? "Network error" : request.error, null);
                yield break;
            }

            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                onComplete?.Invoke(false,
                    string.IsNullOrEmpty(responseText) ? ("Request failed (" + request.responseCode + ")") : responseText,
                    null);
                yield break;
            }

            // A 2xx reply with an empty body still reports success, with an empty string.
            onComplete?.Invoke(true, null, responseText);
        }
    }

    /// <summary>
    /// POST /auth/purchase-rc with JSON <c>{"pack":"usd_5"}</c>.
    /// On success, the profile is refreshed via <see cref="GetUserData"/>'s request before reporting.
    /// </summary>
    public void PurchaseRcPack(string packId, Action<bool, string> onComplete)
    {
        StartCoroutine(PurchaseRcCoroutine(packId, onComplete));
    }

    private IEnumerator PurchaseRcCoroutine(string packId, Action<bool, string> onComplete)
    {
        if (string.IsNullOrEmpty(AuthToken))
        {
            onComplete?.Invoke(false, "Not signed in");
            yield break;
        }
        // RcPack.IsValid is checked before any request, so an id it rejects never reaches the
        // server.
        if (!RcPack.IsValid(packId))
        {
            onComplete?.Invoke(false, "Invalid pack (use usd_5, usd_20, or usd_50)");
            yield break;
        }

        string body = "{\"pack\":\"" + EscapeJsonString(packId) + "\"}";
        string url = AuthBaseUrl + "/auth/purchase-rc";
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(body);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + AuthToken);

            yield return request.SendWebRequest();

            string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";

            if (request.result != UnityWebRequest.Result.Success &&
                request.result != UnityWebRequest.Result.ProtocolError)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(request.error) ? "Network error" : request.error);
                yield break;
            }

            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                onComplete?.Invoke(false,
                    string.IsNullOrEmpty(responseText) ? ("Request failed (" + request.responseCode + ")") : responseText);
                yield break;
            }

            if (string.IsNullOrEmpty(responseText))
            {
                onComplete?.Invoke(false, "Empty response from server");
                yield break;
            }

            PurchaseRcApiResponse response = ParseJsonOrNull<PurchaseRcApiResponse>(responseText);
            if (response != null && response.ok)
            {
                // After a successful purchase the profile is refetched, and the callback waits for
                // it. Success is reported only if both steps succeed, so a purchase the server
                // accepted can still report false with the refresh error.
                bool refreshOk = false;
                string refreshErr = null;
                yield return StartCoroutine(FetchUserDataCoroutine((ok, err, u) =>
                {
                    refreshOk = ok;
                    refreshErr = err;
                }, applyToStatic: true));
                if (refreshOk)
                    onComplete?.Invoke(true, null);
                else
                    onComplete?.Invoke(false, string.IsNullOrEmpty(refreshErr) ? "Purchase ok but profile refresh failed" : refreshErr);
            }
            else
            {
                // The server's error text is used when present, otherwise a generic message.
                string err = response != null && !string.IsNullOrEmpty(response.error) ? response.error : "Purchase failed";
                onComplete?.Invoke(false, err);
            }
        }
    }

    /// <summary>
    /// POST /auth/ping-report with JWT, JSON <c>{"match_id":int,"ping":int}</c>.
    /// On success, returns the server's <c>report</c>.
    /// </summary>
    public void ReportPing(int matchId, int ping, Action<bool, string, PingReportData> onComplete)
    {
        StartCoroutine(ReportPingCoroutine(matchId, ping, onComplete));
    }

    private IEnumerator ReportPingCoroutine(int matchId, int ping, Action<bool, string, PingReportData> onComplete)
    {
        if (string.IsNullOrEmpty(AuthToken))
        {
            onComplete?.Invoke(false, "Not signed in", null);
            yield break;
        }

        // Both values are ints written straight into the body, so no escaping is needed: matchId
        // 12 and ping 80 give {"match_id":12,"ping":80}.
        string body = "{\"match_id\":" + matchId + ",\"ping\":" + ping + "}";
        string url = AuthBaseUrl + "/auth/ping-report";
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(body);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + AuthToken);

            yield return request.SendWebRequest();

            string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";

            if (request.result != UnityWebRequest.Result.Success &&
                request.result != UnityWebRequest.Result.ProtocolError)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(request.error) ? "Network error" : request.error, null);
                yield break;
            }

            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                onComplete?.Invoke(false,
                    string.IsNullOrEmpty(responseText) ? ("Request failed (" + request.responseCode + ")") : responseText,
                    null);
                yield break;
            }

            if (string.IsNullOrEmpty(responseText))
            {
                onComplete?.Invoke(false, "Empty response from server", null);
                yield break;
            }

            PingReportApiResponse response = ParseJsonOrNull<PingReportApiResponse>(responseText);
            // Success also requires a report object, so ok without a report counts as a failure.
            if (response != null && response.ok && response.report != null)
                onComplete?.Invoke(true, null, response.report);
            else
            {
                string err = response != null && !string.IsNullOrEmpty(response.error) ? response.error : "Ping report failed";
                onComplete?.Invoke(false, err, null);
            }
        }
    }

    private IEnumerator FetchUserDataCoroutine(Action<bool, string, UserData> onComplete, bool applyToStatic)
    {
        // Without a token the call fails at once with "Not signed in" and sends no request.
        if (string.IsNullOrEmpty(AuthToken))
        {
            onComplete?.Invoke(false, "Not signed in", null);
            yield break;
        }

        string url = AuthBaseUrl + "/auth/user";
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Authorization", "Bearer " + AuthToken);
            yield return request.SendWebRequest();

            string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";

            if (request.result != UnityWebRequest.Result.Success &&
                request.result != UnityWebRequest.Result.ProtocolError)
            {
                onComplete?.Invoke(false, string.IsNullOrEmpty(request.error) ? "Network error" : request.error, null);
                yield break;
            }

            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                // A non-2xx reply passes its body on as the error text. For example, a 500 with an
                // empty body gives "Request failed (500)".
                onComplete?.Invoke(false,
                    string.IsNullOrEmpty(responseText) ? ("Request failed (" + request.responseCode + ")") : responseText,
                    null);
                yield break;
            }

            if (string.IsNullOrEmpty(responseText))
            {
                onComplete?.Invoke(false, "Empty response from server", null);
                yield break;
            }

            AuthUserApiResponse response = ParseJsonOrNull<AuthUserApiResponse>(responseText);
            // The reply must parse, have ok set and contain a user. Otherwise the server's error
            // field or "Request failed" is reported.
            if (response != null && response.ok && response.user != null)
            {
                // The static profile and the event update before the callback runs, so callbacks
                // already see the new CurrentUser.
                if (applyToStatic)
                    ApplyUserData(response.user);
                onComplete?.Invoke(true, null, response.user);
            }
            else
            {
                string err = response != null && !string.IsNullOrEmpty(response.error) ? response.error : "Request failed";
                onComplete?.Invoke(false, err, null);
            }
        }
    }

    /// <summary>
    /// Both must hold: a paused mobile app or an unfocused desktop window counts as background.
    /// </summary>
    private bool IsAppInForeground => !_appPaused && _appFocused;

    private void OnApplicationPause(bool paused)
    {
        _appPaused = paused;
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        _appFocused = hasFocus;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        StopKeepalive();
        // A replaced instance leaves the newer instance's reference alone.
        if (instance == this)
            instance = null;
    }

    private void StartKeepalive()
    {
        // Does nothing while signed out or when a loop already runs, so Awake, startup and login
        // can all call it.
        if (string.IsNullOrEmpty(AuthToken)) return;
        if (_keepaliveRoutine != null) return;
        _handlingKeepaliveUnauthorized = false;
        _keepaliveRoutine = StartCoroutine(KeepaliveLoopCoroutine());
    }

    private void StopKeepalive()
    {
        if (_keepaliveRoutine == null)
            return;
        StopCoroutine(_keepaliveRoutine);
        _keepaliveRoutine = null;
    }

    /// <summary>
    /// Keepalive loop: waits until the app is foreground (focused and not paused), pings once, then waits
    /// <see cref="KeepaliveIntervalSeconds"/> of <b>unscaled</b> time <i>while focused</i> before pinging again.
    /// </summary>
    private IEnumerator KeepaliveLoopCoroutine()
    {
        // The token is rechecked after every wait and ping, so clearing it from anywhere ends the
        // loop within a frame or one request.
        while (!string.IsNullOrEmpty(AuthToken))
        {
            // No time is counted in the background; even the first ping waits for the foreground.
            while (!IsAppInForeground && !string.IsNullOrEmpty(AuthToken))
                yield return null;

            if (string.IsNullOrEmpty(AuthToken))
                break;

            yield return KeepalivePingCoroutine();

            if (string.IsNullOrEmpty(AuthToken))
                break;

            // Only this waits 10s; it does not start until OnApplicationFocus and OnApplicationPause are back to normal.
            float elapsed = 0f;
            // Unscaled time keeps Time.timeScale changes from stretching or freezing the interval.
            // At 60 foreground frames per second, about 600 frames pass before the next ping.
            while (elapsed < KeepaliveIntervalSeconds && !string.IsNullOrEmpty(AuthToken))
            {
                // Losing the foreground abandons the interval. After returning, the outer loop
                // pings right away instead of finishing the remaining seconds.
                if (!IsAppInForeground)
                {
                    while (!IsAppInForeground && !string.IsNullOrEmpty(AuthToken))
                        yield return null;
                    break;
                }

                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        // Clearing the handle here lets StartKeepalive start a fresh loop once a token exists
        // again.
        _keepaliveRoutine = null;
    }

    private IEnumerator KeepalivePingCoroutine()
    {
        if (string.IsNullOrEmpty(AuthToken))
            yield break;

        string url = AuthBaseUrl + "/auth/keepalive";
        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            // The POST carries an empty body; only the Bearer header matters for the check.
            request.uploadHandler = new UploadHandlerRaw(new byte[] { });
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + AuthToken);

            yield return request.SendWebRequest();

            // 401 is tested before the result check because a 401 arrives as ProtocolError and
            // would otherwise only be logged like any other HTTP failure.
            if (request.responseCode == 401)
            {
                string responseText = request.downloadHandler != null ? request.downloadHandler.text : "";
                string message = "Session expired. Please sign in again.";

                if (!string.IsNullOrEmpty(responseText))
                {
                    AuthApiResponse response = ParseJsonOrNull<AuthApiResponse>(responseText);
                    // The server's error field replaces the default message when the body parses.
                    if (response != null && !string.IsNullOrEmpty(response.error))
                        message = response.error;
                }

                HandleKeepaliveUnauthorized(message);
                yield break;
            }

            // Network failures and other non-2xx codes are only logged; the loop tries again after
            // the interval.
            if (request.result != UnityWebRequest.Result.Success &&
                request.result != UnityWebRequest.Result.ProtocolError)
            {
                Logger.Log("auth/keepalive network error: " + (string.IsNullOrEmpty(request.error) ? "Network error" : request.error));
                yield break;
            }

            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                Logger.Log("auth/keepalive failed: HTTP " + request.responseCode);
            }
        }
    }

    private void HandleKeepaliveUnauthorized(string message)
    {
        if (_handlingKeepaliveUnauthorized)
            return;

        _handlingKeepaliveUnauthorized = true;
        // Busy is cleared so the login form is usable after the return to scene 0.
        SetBusy(false);
        // If no dialog exists yet, the message is queued in this instance and shown by
        // OnSceneLoaded once a scene with a dialog loads.
        ShowAuthMessage(string.IsNullOrEmpty(message) ? "Session expired. Please sign in again." : message);
        // Stops the keepalive loop and clears all session data and PlayerPrefs before loading
        // scene 0.
        LogoutAndReturnToLogin();
    }

}
