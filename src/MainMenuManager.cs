/*
 * Drives the main menu scene: it loads the signed-in user's balances, switches between five
 * screens, and routes Play, Tutorial, RC pack purchase, withdrawal checks, audio toggles and
 * logout to LoginManager, CupidLobby, GameTutorialManager, LevelLoadManager and AudioManager.
 * Start subscribes to user-data updates, fills the UI once LoginManager returns the user, and
 * wires the buttons. A coroutine waits for the Cupid matchmaker endpoint, then reads the entry fee
 * and prize that OnPlay checks against. _matchEntryFeeCoins and isCoinBuyInProgress are the state
 * shared between these flows, and OnUserUpdated is the single place that writes the balance labels
 * and re-enables Play.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MainMenuManager : MonoBehaviour {

    public const string MainMenuSceneName = "MainMenu";

    private const string CryptoAddressPrefsKey = "MainMenu.CryptoAddress";
    /// <summary>
    /// Withdrawal fee in CC; OnWithdrawalPressed refuses when the user's cc is below this.
    /// </summary>
    private const int WithdrawalFeeCc = 500;
    /// <summary>
    /// Smallest RC balance OnWithdrawalPressed lets through.
    /// </summary>
    private const int MinimumWithdrawalRcCoins = 80;

    [Header("Stats")]
    [SerializeField] private GameObject statsPanel;
    [SerializeField] private TMP_Text usernameText;
    [SerializeField] private TMP_Text ccText;
    [SerializeField] private TMP_Text rcText;

    [Header("Screens")]
    public GameObject mainMenuScreen;
    public GameObject gameModesScreen;
    public GameObject dummyBuyScreen;
    public GameObject withdrawalScreen;
    public GameObject settingsScreen;

    [Header("Play")]
    public Button btnPlay;
    public Button btnTutorial;
    public TMP_Text rcPlayText;
    public TMP_Text entryFeeTxt;
    public TMP_Text rcPrizeTxt;
    [SerializeField] private string tutorialGameScene = "Game";

    [Header("Dummy Buy")]
    public Button btnBuyUsd5;
    public Button btnBuyUsd20;
    public Button btnBuyUsd50;

    [Header("Withdrawal")]
    public Button btnWithdrawal;
    public Button btnPaste;
    public TMP_InputField inputCryptoAddress;
    public TMP_Text txtWithdrawStatus;
    /// <summary>
    /// True from the moment a pack purchase is sent until its callback runs; OnBuy ignores clicks
    /// while it is set.
    /// </summary>
    private bool isCoinBuyInProgress;

    [Header("Settings")]
    public ProfileInfoFetcher profileInfoFetcher;
    public TMP_Text txtUsername;
    public TMP_Text txtEmail;
    public TMP_Text txtAge;
    public TMP_Text txtMatches;
    public TMP_Text txtWinRatio;
    public TMP_Text txtId;
    public Button btnLogout;

    [Header("Audio")]
    public ToggleButton toggleSfx;
    public ToggleButton toggleMusic;

    const int FallbackEntryFeeCoins = 21;
    /// <summary>
    /// Fee OnPlay compares with the user's RC; it stays at the fallback until ApplyMatchmakerFeeUi
    /// reads a positive entry_fee from the matchmaker settings.
    /// </summary>
    int _matchEntryFeeCoins = FallbackEntryFeeCoins;

    /// <summary>
    /// Set in every Awake, including when Awake sends the player back to scene 0.
    /// </summary>
    public static MainMenuManager instance;

    void Awake() {
        if (LoginManager.instance == null) {
            SceneManager.LoadScene(0);
            // Start needs LoginManager, so it must not run before the load.
            enabled = false;
        }

        instance = this;
    }


    void Start() {
        LoginManager.OnUserDataUpdated += OnUserUpdated;

        // Reset UI while waiting for the user data.
        usernameText.text = "";
        ccText.text = "";
        rcText.text = "";
        LoginManager.instance.GetUserData((success, error, user) => {
            if (success) {
                OnUserUpdated(user);
                // Called here and again right after GetUserData; it returns early while
                // LoginManager.CurrentUser is null, so whichever call sees a user starts the
                // profile fetch.
                RefreshSettingsProfile();
            } else {
                if (btnPlay != null)
                    btnPlay.interactable = false;
                if (rcPlayText != null)
                    rcPlayText.text = string.IsNullOrEmpty(error) ? "Could not load profile. Try again." : error;
            }
        });

        RefreshSettingsProfile();

        btnBuyUsd5.onClick.AddListener(() => OnBuy("usd_5"));
        btnBuyUsd20.onClick.AddListener(() => OnBuy("usd_20"));
        btnBuyUsd50.onClick.AddListener(() => OnBuy("usd_50"));

        if (inputCryptoAddress != null) {
            // The saved address is loaded before the listener is attached, so filling the field
            // does not write the same value straight back to PlayerPrefs.
            inputCryptoAddress.text = PlayerPrefs.GetString(CryptoAddressPrefsKey, string.Empty);
            inputCryptoAddress.onValueChanged.AddListener(OnCryptoAddressChanged);
        }

        if (txtWithdrawStatus != null) {
            txtWithdrawStatus.gameObject.SetActive(false);
        }

        if (btnWithdrawal != null) {
            btnWithdrawal.onClick.AddListener(OnWithdrawalPressed);
        }

        if (btnPaste != null) {
            btnPaste.onClick.AddListener(OnPasteFromClipboard);
        }

        btnPlay.onClick.AddListener(OnPlay);
        // Skipped when both fields point at one button, so a single click never starts matchmaking
        // and the tutorial together.
        if (btnTutorial != null && btnTutorial != btnPlay)
            btnTutorial.onClick.AddListener(OnPlayTutorial);
        toggleSfx.onToggleValueChanged.AddListener(OnToggleSfx);
        toggleMusic.onToggleValueChanged.AddListener(OnToggleMusic);

        toggleSfx.SetIsOn(AudioManager.instance.IsSFXOn());
        toggleMusic.SetIsOn(AudioManager.instance.IsMusicOn());
        if (btnLogout != null) {
            btnLogout.onClick.AddListener(OnLogout);
        }
        // When LevelLoadManager blocks this path, the settings are applied through
        // FinishLoadingScreenAndApplySettings instead.
        if (!LevelLoadManager.BlocksMainMenuSettingsBootstrap) {
            StartCoroutine(CoBootstrapSettingsWithoutLoader());
        }
    }

    void OnDestroy() {
        LoginManager.OnUserDataUpdated -= OnUserUpdated;
        toggleSfx.onToggleValueChanged.RemoveListener(OnToggleSfx);
        toggleMusic.onToggleValueChanged.RemoveListener(OnToggleMusic);
        if (btnTutorial != null && btnTutorial != btnPlay)
            btnTutorial.onClick.RemoveListener(OnPlayTutorial);
        if (btnLogout != null) {
            btnLogout.onClick.RemoveListener(OnLogout);
        }
        if (btnWithdrawal != null) {
            btnWithdrawal.onClick.RemoveListener(OnWithdrawalPressed);
        }
    }

    void OnLogout() {
        // Asks for confirmation when a dialog is available; without one, logout happens at once.
        if (MessageBoxDialog.IsAvailable) {
            MessageBoxDialog.Show(
                "Log out?",
                "You will need to sign in again to play.",
                confirmed => {
                    if (confirmed) ConfirmLogout();
                });
        } else {
            ConfirmLogout();
        }
    }

    void ConfirmLogout() {
        LoginManager.LogoutAndReturnToLogin();
    }

    void OnToggleSfx(bool isOn) {
        // The toggle only switches between full volume (1) and silence (0).
        AudioManager.instance.SetSfxVolume(isOn ? 1 : 0);
    }

    void OnToggleMusic(bool isOn)
    {
        AudioManager.instance.SetMusicVolume(isOn ? 1 : 0);
    }

    void OnPlay()
    {
        // Checks run in order: profile loaded, enough RC for the entry fee, lobby present. For
        // example, with a fee of 21 and an rc of 20 the player gets the "Not enough RC" dialog and
        // matchmaking is not started.
        if (LoginManager.CurrentUser == null) {
            Debug.LogError("Play blocked: user profile not loaded.");
            return;
        }

        if (LoginManager.CurrentUser.rc < _matchEntryFeeCoins) {
            string need = CoinHelper.FormatString(_matchEntryFeeCoins) + " RC";
            if (MessageBoxDialog.IsAvailable) {
                MessageBoxDialog.Show(
                    "Not enough RC",
                    $"You need {need} to play. Buy more RC and try again.",
                    null);
            } else {
                Debug.LogError("Not enough RC to play");
            }
            return;
        }

        if (CupidLobby.instance == null) {
            Debug.LogError("Play blocked: CupidLobby is missing from this scene.");
            return;
        }

        CupidLobby.instance.Matchmake();
    }

    /// <summary>Main menu TUTORIAL button — fixed CPU opponent and safe tutorial defaults.</summary>
    public void OnPlayTutorial()
    {
        if (LoginManager.CurrentUser == null) {
            Debug.LogError("Tutorial blocked: user profile not loaded.");
            return;
        }

        if (LevelLoadManager.instance == null) {
            Debug.LogError("Tutorial blocked: LevelLoadManager is missing.");
            return;
        }

        // Runs as a coroutine on this component, so it stops if the menu object is destroyed
        // before the scene load is issued.
        StartCoroutine(CoLaunchTutorial());
    }

    private IEnumerator CoLaunchTutorial()
    {
        MatchmadePlayer myPlayer = GameTutorialManager.CreateMyPlayerFromUser(LoginManager.CurrentUser);
        MatchmadePlayer cpuPlayer = GameTutorialManager.CreateCpuOpponent();

        // Waits for this fetch to finish before preparing the launch and loading
        // tutorialGameScene, which is "Game" unless set otherwise in the Inspector.
        yield return GameTutorialManager.CoFetchPlayerL10(myPlayer);

        GameTutorialManager.PrepareLaunch(myPlayer, cpuPlayer, Team.Red);
        LevelLoadManager.LoadLevel(tutorialGameScene);
    }

    void OnCryptoAddressChanged(string value) {
        // Saved on every change, so a typed or pasted address survives a restart; a null value is
        // stored as an empty string.
        PlayerPrefs.SetString(CryptoAddressPrefsKey, value ?? string.Empty);
        PlayerPrefs.Save();
    }

    void OnWithdrawalPressed() {
        UserData user = LoginManager.CurrentUser;
        if (user == null) {
            ShowWithdrawalMessage("Could not load your profile. Try again.", false);
            return;
        }

        // Check if address is empty
        if (inputCryptoAddress != null && string.IsNullOrWhiteSpace(inputCryptoAddress.text)) {
            ShowWithdrawalMessage("Enter a valid wallet address to withdraw safely.", true);
            return;
        }

        // Check RC balance
        if (user.rc < MinimumWithdrawalRcCoins) {
            ShowWithdrawalMessage(
                $"Your RC balance is below the minimum withdrawal amount ($20 USD / 20.0 RC).",
                false);
            return;
        }

        // Check CC balance
        if (user.cc < WithdrawalFeeCc) {
            ShowWithdrawalMessage(
                "Withdrawal costs 500 CC. Your CC balance is below 500 CC.",
                false);
            return;
        }
    }

    /// <summary>
    /// basic selects the untitled ShowBasic dialog, otherwise a dialog titled "Can't withdraw" is
    /// used. With no dialog available, the text goes to txtWithdrawStatus, and if that is also
    /// missing the message is not shown.
    /// </summary>
    void ShowWithdrawalMessage(string message, bool basic) {
        if (MessageBoxDialog.IsAvailable) {
            if (basic) {
                MessageBoxDialog.ShowBasic(message);
            } else {
                MessageBoxDialog.Show("Can't withdraw", message, null);
            }
            return;
        }

        if (txtWithdrawStatus != null) {
            txtWithdrawStatus.gameObject.SetActive(true);
            txtWithdrawStatus.text = message;
        }
    }

    void OnPasteFromClipboard() {
        if (inputCryptoAddress == null) {
            return;
        }

        string text = GUIUtility.systemCopyBuffer;
        // An empty clipboard leaves the field as it is; setting the text raises onValueChanged,
        // which also saves the address.
        if (!string.IsNullOrEmpty(text)) {
            inputCryptoAddress.text = text;
        }
    }

    void OnBuy(string packId) {
        // The flag and the disabled buy buttons together keep a second purchase from being sent
        // while one is pending.
        if (isCoinBuyInProgress) {
            return;
        }

        isCoinBuyInProgress = true;
        SetCoinBuyButtonsInteractable(false);

        LoginManager.instance.PurchaseRcPack(packId, (success, error) => {
            if (success) {
                // On success the labels are redrawn from LoginManager.CurrentUser and a coin sound
                // plays; on failure only the flag and the buttons are reset.
                OnUserUpdated(LoginManager.CurrentUser);
                AudioManager.instance.PlayCoinsSfx();
            }

            isCoinBuyInProgress = false;
            SetCoinBuyButtonsInteractable(true);
        });
    }

    void SetCoinBuyButtonsInteractable(bool interactable) {
        if (btnBuyUsd5 != null) {
            btnBuyUsd5.interactable = interactable;
        }

        if (btnBuyUsd20 != null) {
            btnBuyUsd20.interactable = interactable;
        }

        if (btnBuyUsd50 != null) {
            btnBuyUsd50.interactable = interactable;
        }
    }


    void Update() {
    }

    /// <summary>
    /// Shared by the first profile load, successful purchases and the settings coroutine. Besides
    /// writing the labels, it clears rcPlayText and re-enables Play, which undoes the disabled
    /// state set when the profile failed to load. cc uses "N0", so 12345 becomes "12,345 CC" with
    /// the current culture's group separator.
    /// </summary>
    void OnUserUpdated(UserData user)
    {
        usernameText.text = user.username;
        ccText.text = user.cc.ToString("N0") + " CC";
        rcText.text = CoinHelper.FormatString(user.rc) + " RC";
        if (rcPlayText != null) {
            rcPlayText.text = "";
        }
        if (btnPlay != null) {
            btnPlay.interactable = true;
        }
    }

    /// <summary>
    /// Main menu entry: waits until the matchmaker is ready, then applies its settings.
    /// </summary>
    public IEnumerator FinishLoadingScreenAndApplySettings()
    {
        // Same wait-and-apply path as the Start bootstrap, but without the one-frame delay.
        yield return CoReadyMatchmakerSettingsThenApply();
    }

    /// <summary>Direct Start entry when LevelLoadManager is not used.</summary>
    IEnumerator CoBootstrapSettingsWithoutLoader()
    {
        // Waits one frame so the rest of Start, and other objects' Start methods, run before the
        // matchmaker wait begins.
        yield return null;
        yield return CoReadyMatchmakerSettingsThenApply();
    }

    IEnumerator CoReadyMatchmakerSettingsThenApply()
    {
        // Waits at most 30 seconds of real time, so time scale does not stretch the wait; settings
        // are refreshed even if the endpoint is still not ready after that.
        float deadline = Time.realtimeSinceStartup + 30f;
        while (!Cupid.IsEndpointReady && Time.realtimeSinceStartup < deadline)
            yield return null;

        yield return Cupid.CoRefreshSettings();
        ApplyMatchmakerFeeUi();

        // Redraws the balances after the fee changes, which also re-enables Play and clears
        // rcPlayText.
        if (LoginManager.CurrentUser != null)
            OnUserUpdated(LoginManager.CurrentUser);
    }

    void ApplyMatchmakerFeeUi()
    {
        // Without settings, the fee falls back to 21 and both labels show a dash.
        if (Cupid.Settings == null)
        {
            _matchEntryFeeCoins = FallbackEntryFeeCoins;
            if (entryFeeTxt != null)
                entryFeeTxt.text = "—";
            if (rcPrizeTxt != null)
                rcPrizeTxt.text = "—";
            return;
        }

        CupidSettings settings = Cupid.Settings;
        // A non-positive fee is not trusted: with entry_fee 0 the check uses 21 and the label
        // shows "—", while with entry_fee 30 both use 30.
        _matchEntryFeeCoins = settings.entry_fee > 0 ? settings.entry_fee : FallbackEntryFeeCoins;

        if (entryFeeTxt != null)
            entryFeeTxt.text = settings.entry_fee > 0 ? CoinHelper.FormatString(settings.entry_fee) + " RC" : "—";
        if (rcPrizeTxt != null)
            rcPrizeTxt.text = settings.rc_prize > 0 ? CoinHelper.FormatString(settings.rc_prize) + " RC" : "—";
    }

    /// <summary>
    /// The stats panel is shown on the main and game-mode screens and hidden on the buy, withdrawal
    /// and settings screens.
    /// </summary>
    void SetStatsPanelVisible(bool visible)
    {
        if (statsPanel == null)
        {
            return;
        }

        statsPanel.SetActive(visible);

        // The parent wrapper of the stats panel is toggled along with it.
        Transform topInfo = statsPanel.transform.parent;
        if (topInfo != null)
        {
            topInfo.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Each Show method turns on exactly one of the five screens and turns off the other four.
    /// </summary>
    public void ShowMainMenuScreen()
    {
        SetStatsPanelVisible(true);
        mainMenuScreen.SetActive(true);
        gameModesScreen.SetActive(false);
        dummyBuyScreen.SetActive(false);
        withdrawalScreen.SetActive(false);
        settingsScreen.SetActive(false);
    }

    public void ShowGameModesScreen()
    {
        SetStatsPanelVisible(true);
        mainMenuScreen.SetActive(false);
        gameModesScreen.SetActive(true);
        dummyBuyScreen.SetActive(false);
        withdrawalScreen.SetActive(false);
        settingsScreen.SetActive(false);
    }

    public void ShowDummyBuyScreen()
    {
        SetStatsPanelVisible(false);
        mainMenuScreen.SetActive(false);
        gameModesScreen.SetActive(false);
        dummyBuyScreen.SetActive(true);
        withdrawalScreen.SetActive(false);
        settingsScreen.SetActive(false);
    }

    public void ShowWithdrawalScreen()
    {
        SetStatsPanelVisible(false);
        mainMenuScreen.SetActive(false);
        gameModesScreen.SetActive(false);
        dummyBuyScreen.SetActive(false);
        withdrawalScreen.SetActive(true);
        settingsScreen.SetActive(false);
    }

    public void ShowSettingsScreen()
    {
        SetStatsPanelVisible(false);
        mainMenuScreen.SetActive(false);
        gameModesScreen.SetActive(false);
        dummyBuyScreen.SetActive(false);
        withdrawalScreen.SetActive(false);
        settingsScreen.SetActive(true);
        // Fetched again on each visit, so the figures shown match the latest data from the server.
        RefreshSettingsProfile();
    }

    private void RefreshSettingsProfile()
    {
        // Does nothing without a fetcher or a signed-in user; a failed fetch only logs a warning
        // and leaves the previous values in place.
        if (profileInfoFetcher == null) return;
        UserData user = LoginManager.CurrentUser;
        if (user == null) return;

        profileInfoFetcher.GetPlayerProfile(user.id, (success, error, profile) => {
            if (!success || profile == null) {
                Debug.LogWarning("Settings profile fetch failed: " + (error ?? "unknown"));
                return;
            }
            ApplySettingsProfile(profile);
        });
    }

    private void ApplySettingsProfile(PlayerProfileApiResponse profile)
    {
        // Null strings are shown as empty, and days_since_registration fills the age field.
        if (txtUsername != null)
            txtUsername.text = profile.username ?? "";
        if (txtEmail != null)
            txtEmail.text = profile.email ?? "";
        if (txtId != null)
            txtId.text = profile.player_id.ToString();
        if (txtAge != null)
            txtAge.text = profile.days_since_registration.ToString();
        if (txtMatches != null)
            txtMatches.text = profile.matches_played.ToString();
        if (txtWinRatio != null)
            txtWinRatio.text = (profile.win_ratio * 100f).ToString("0.#") + "%";
    }

}
