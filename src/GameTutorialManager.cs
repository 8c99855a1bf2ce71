/*
 * Runs a single-player tutorial match against a CPU bot inside the normal Game scene.
 * PrepareLaunch fills the shared GameManager and LevelLoadManager statics and raises a static
 * trigger, which the next Awake consumes. Start then restarts networking as a local host, hooks up
 * the intro buttons and starts two coroutines: one gives the AI the team opposite the player, the
 * other shows the shoot intro once the game and the local player exist. After the shoot intro is
 * dismissed, a team change to the player's team shows the goal intro, and each intro pauses the
 * turn timer while it is on screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

public class GameTutorialManager : MonoBehaviour
{
    /// <summary>
    /// Name that CreateCpuOpponent gives the bot's MatchmadePlayer.
    /// </summary>
    public const string CpuOpponentName = "CPU";
    public const string DefaultGameSceneName = "Game";

    /// <summary>
    /// Raised by PrepareLaunch before the scene loads and cleared by the next Awake, so it carries
    /// the tutorial request across exactly one load.
    /// </summary>
    public static bool tutorialModeTrigger;
    public bool isTutorial;

    /// <summary>
    /// Holds the consumed trigger for this scene instance; Start and OnTeamChanged check it, and
    /// OnDestroy clears it so a later scene does not inherit it.
    /// </summary>
    public static bool tutorialModeEnabled;

    /// <summary>
    /// Receives the CPU team in SetupAiWhenReady, where it is used without a null check, so it must
    /// be assigned.
    /// </summary>
    public AiBotController aiController;

    [Header("UI")]
    public CanvasGroup intro_shoot;
    public CanvasGroup intro_goal;

    /// <summary>
    /// Seconds for DismissIntro's fade: with 0.3 the alpha goes from 1 to 0 over 0.3 s before the
    /// object is deactivated.
    /// </summary>
    public float introFadeDuration = 0.3f;

    private Button _introShootButton;
    private Button _introGoalButton;
    /// <summary>
    /// Each intro counts as dismissed only once; these flags also gate OnTeamChanged to the window
    /// after the shoot intro and before the goal intro.
    /// </summary>
    private bool _shootIntroDismissed;
    private bool _goalIntroDismissed;
    /// <summary>
    /// True from ShowIntro until a dismiss fade completes, so no second intro is stacked over one
    /// that is still showing or fading.
    /// </summary>
    private bool _introVisible;

    private void Awake()
    {
        // Copy first, then clear; in the other order tutorial mode would never turn on.
        tutorialModeEnabled = tutorialModeTrigger;
        tutorialModeTrigger = false;
        HideIntroImmediate(intro_shoot);
        HideIntroImmediate(intro_goal);
        // On only when PrepareLaunch raised the trigger before this load. The trigger is taken
        // here once, so an ordinary Game scene load stays off and Start and the team-change hook
        // do not run there.
        enabled = tutorialModeEnabled;
    }

    private void OnEnable()
    {
        GameManager.OnTeamChanged += OnTeamChanged;
    }

    private void OnDisable()
    {
        // Removes the handler added in OnEnable so the static event does not call into a disabled
        // or destroyed instance.
        GameManager.OnTeamChanged -= OnTeamChanged;
    }

    private void OnDestroy()
    {
        if (tutorialModeEnabled)
            tutorialModeEnabled = false;
        // Stops a running fade so its completion callback does not act on a destroyed group.
        if (intro_shoot != null)
            intro_shoot.DOKill();
        if (intro_goal != null)
            intro_goal.DOKill();
    }

    private void Start()
    {
        if (!tutorialModeEnabled)
            return;

        // Drops the networking state left by the previous scene, then hosts on localhost so this
        // client is also the server that Goal's isServer checks rely on.
        NetManager.StopNetworkingForSceneChange();
        NetworkManager.singleton.networkAddress = "localhost";
        NetworkManager.singleton.StartHost();

        WireIntroButtons();
        HideIntroImmediate(intro_goal);
        HideIntroImmediate(intro_shoot);

        StartCoroutine(SetupAiWhenReady());

        StartCoroutine(ShowShootIntroWhenReady());
    }

    private void WireIntroButtons()
    {
        // includeInactive is needed because Awake has already deactivated both groups; without it
        // no button would be found.
        if (intro_shoot != null)
            _introShootButton = intro_shoot.GetComponentInChildren<Button>(includeInactive: true);
        if (intro_goal != null)
            _introGoalButton = intro_goal.GetComponentInChildren<Button>(includeInactive: true);

        if (_introShootButton != null)
            _introShootButton.onClick.AddListener(OnShootIntroDismissed);
        if (_introGoalButton != null)
            _introGoalButton.onClick.AddListener(OnGoalIntroDismissed);
    }

    private IEnumerator ShowShootIntroWhenReady()
    {
        // Polls every frame with no timeout: first until GameManager exists and reports
        // gameStarted, then until the local NetPlayer has spawned.
        while (GameManager.instance == null || !GameManager.instance.gameStarted)
            yield return null;
        while (NetPlayer.localPlayer == null)
            yield return null;

        ShowIntro(intro_shoot);
    }

    /// <summary>
    /// Example: after the shoot intro is dismissed, a change to the CPU's team returns at the team
    /// check; the next change to the player's team shows intro_goal; once that is dismissed, the
    /// flag check stops any further showing.
    /// </summary>
    private void OnTeamChanged(Team team)
    {
        if (!tutorialModeEnabled || _introVisible)
            return;

        Team myTeam = GetPlayerTeam();
        if (team != myTeam)
            return;

        if (!_shootIntroDismissed || _goalIntroDismissed)
            return;

        ShowIntro(intro_goal);
    }

    private void OnShootIntroDismissed()
    {
        if (_shootIntroDismissed)
            return;
        _shootIntroDismissed = true;
        DismissIntro(intro_shoot);
    }

    private void OnGoalIntroDismissed()
    {
        if (_goalIntroDismissed)
            return;
        _goalIntroDismissed = true;
        DismissIntro(intro_goal);
    }

    /// <summary>
    /// Shows instantly with no fade-in; the timer paused here is resumed only in DismissIntro's
    /// completion callback.
    /// </summary>
    private void ShowIntro(CanvasGroup group)
    {
        if (group == null)
            return;
        EnsureTutorialCanvasVisible(group);
        // A running fade-out must be killed first, or its completion would deactivate the group
        // just shown and resume the timer.
        group.DOKill();
        group.gameObject.SetActive(true);
        group.alpha = 1f;
        group.interactable = true;
        group.blocksRaycasts = true;
        _introVisible = true;

        if (GameManager.instance != null)
            GameManager.instance.SetTurnTimerPaused(true);
    }

    private void DismissIntro(CanvasGroup group)
    {
        if (group == null)
            return;

        // Input is cut off before the fade so the button cannot be clicked again during it.
        group.interactable = false;
        group.blocksRaycasts = false;
        group.DOKill();
        group.DOFade(0f, introFadeDuration).SetEase(Ease.InOutSine).OnComplete(() =>
        {
            group.gameObject.SetActive(false);
            _introVisible = false;
            if (GameManager.instance != null)
                GameManager.instance.SetTurnTimerPaused(false);
        });
    }

    private static void HideIntroImmediate(CanvasGroup group)
    {
        if (group == null)
            return;
        group.DOKill();
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;
        group.gameObject.SetActive(false);
    }

    private static void EnsureTutorialCanvasVisible(CanvasGroup group)
    {
        // A zero scale on the hierarchy's top transform hides everything under it, so only that
        // case is reset to one; any other scale is left as it is.
        Transform root = group.transform.root;
        if (root.localScale == Vector3.zero)
            root.localScale = Vector3.one;
    }

    private static Team GetPlayerTeam()
    {
        // The spawned player's team is preferred; otherwise the static team set by PrepareLaunch
        // is used.
        if (NetPlayer.localPlayer != null)
            return NetPlayer.localPlayer.myTeam;
        return GameManager.MyTeam;
    }

    /// <summary>
    /// Prepares a tutorial match: local player vs CPU, without match reporting.
    /// </summary>
    public static void PrepareLaunch(MatchmadePlayer myPlayer, MatchmadePlayer cpuPlayer, Team myTeam = Team.Red)
    {
        LoginManager.ClearMatchYourTeam();
        GameManager.MyTeam = myTeam;
        // Zero prize coins and a reporting setup of zero and nulls are applied before the players
        // are assigned.
        GameManager.MatchRcPrizeCoins = 0;
        GameManager.ConfigureDedicatedMatchReporting(0, null, null);

        // The player takes the slot for myTeam and the CPU the other; with the default Red the CPU
        // becomes BluePlayer.
        if (myTeam == Team.Red)
        {
            GameManager.RedPlayer = myPlayer;
            GameManager.BluePlayer = cpuPlayer;
        }
        else
        {
            GameManager.RedPlayer = cpuPlayer;
            GameManager.BluePlayer = myPlayer;
        }

        LevelLoadManager.myPlayer = myPlayer;
        LevelLoadManager.opponentPlayer = cpuPlayer;

        // The instance may not exist yet; the statics above still hold both players for the next
        // scene.
        if (LevelLoadManager.instance != null)
            LevelLoadManager.instance.SetupMatchMade(myTeam, myPlayer, cpuPlayer, "0 RC");

        // Raised last, after all match state is set; PrepareLaunch must be called before the Game
        // scene loads for Awake to see it.
        tutorialModeTrigger = true;
    }

    public static MatchmadePlayer CreateCpuOpponent()
    {
        // UserId is not set here; CoFetchPlayerL10 returns early for any UserId of zero or below,
        // so the CPU keeps this fixed 10–0 record.
        return new MatchmadePlayer
        {
            Name = CpuOpponentName,
            l10_wins = 10,
            l10_losses = 0,
        };
    }

    public static MatchmadePlayer CreateMyPlayerFromUser(UserData user)
    {
        // L10 fields are left at their defaults for CoFetchPlayerL10 to fill.
        return new MatchmadePlayer
        {
            Name = user.username,
            UserId = user.id,
            rc = user.rc,
        };
    }

    /// <summary>Fetches wins/losses (L10) from API. No-op for CPU (UserId 0).</summary>
    public static IEnumerator CoFetchPlayerL10(MatchmadePlayer player)
    {
        if (player == null || player.UserId <= 0)
            yield break;

        // Trailing slashes are trimmed so the join gives a single slash, for example a base ending
        // in "/" plus "/players/42/l10"; a base made only of slashes becomes empty and is caught
        // by the next check.
        string apiBase = (GameManager.DedicatedInternalApiBase ?? "https://api.game.example").TrimEnd('/');
        if (string.IsNullOrEmpty(apiBase))
            yield break;

        string url = apiBase + "/players/" + player.UserId + "/l10";
        using (UnityWebRequest req = UnityWebRequest.Get(url))
        {
            yield return req.SendWebRequest();
            // On any failure the error is logged and the player's L10 values stay as they were.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Logger.Log("Tutorial L10 fetch failed: " + req.error + " " + url);
                yield break;
            }

            PlayerL10Response resp = LoginManager.ParseJsonOrNull<PlayerL10Response>(req.downloadHandler.text);
            // Values are copied only when parsing succeeded and the response reports ok.
            if (resp != null && resp.ok)
            {
                player.l10_wins = resp.l10_wins;
                player.l10_losses = resp.l10_losses;
            }
        }
    }

    /// <summary>
    /// Serializable so the parsed JSON can fill these fields by name.
    /// </summary>
    [Serializable]
    private class PlayerL10Response
    {
        public bool ok;
        public int player_id;
        public int l10_wins;
        public int l10_losses;
    }

    private IEnumerator SetupAiWhenReady()
    {
        // Waits up to about 5 s of frame time for the local player, then continues anyway using
        // GameManager.MyTeam; for example, player Blue gives the CPU Red.
        float timeout = 5f;
        while (NetPlayer.localPlayer == null && timeout > 0f)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }

        Team playerTeam = (NetPlayer.localPlayer != null) ? NetPlayer.localPlayer.myTeam : GameManager.MyTeam;
        Team cpuTeam = (playerTeam == Team.Red) ? Team.Blue : Team.Red;

        // The GameManager's selected team is brought in line with the player's before the AI is
        // set up.
        if (GameManager.instance.SelectedTeam != playerTeam)
            GameManager.instance.SwitchTeams();

        aiController.Setup(cpuTeam);
    }
}
