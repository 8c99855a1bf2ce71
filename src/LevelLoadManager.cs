/*
 * Runs one persistent loading overlay that fades and wipes in, loads a scene asynchronously, then
 * fades back out. The overlay also carries a versus panel. SetupMatchMade fills it before a match,
 * SetupGameOver rewrites it with the final score and winner, and the next Hide switches it off.
 * LoadLevel and Leave are the entry points. Leave first asks the network layer to stop and waits
 * for Mirror's client and server to go inactive before loading.
 */
using System.Collections;
using Mirror;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LevelLoadManager : MonoBehaviour
{
    public static LevelLoadManager instance;

    public Image contentImage;

    [Header("Matchmade UI")]
    public GameObject matchmadeUI;

    public GameObject p1_red;
    public GameObject p2_red;

    public GameObject p1_blue;
    public GameObject p2_blue;

    public Image p1_icon;
    public Image p2_icon;

    public TMP_Text p1_name;
    public TMP_Text p2_name;

    public TMP_Text p1_l10;
    public TMP_Text p2_l10;
    
    public Sprite redIcon;
    public Sprite blueIcon;

    public TMP_Text txtMiddle;
    public TMP_Text txtRcPrize;

    public float transitionDuration = 0.5f;

    [Header("Game Over UI")]
    public GameObject p1_winner;
    public GameObject p2_winner;

    Team myTeam;
    /// <summary>
    /// Static, so they outlive scene loads and the overlay object itself.
    /// </summary>
    public static MatchmadePlayer myPlayer;
    public static MatchmadePlayer opponentPlayer;

    CanvasGroup canvasGroup;
    bool gameOver;

    /// <summary>
    /// True only when alpha is exactly 1, so it stays false while a fade-in is still running.
    /// </summary>
    public bool isShowing => canvasGroup.alpha == 1;

    void Awake()
    {
        // Any later copy destroys itself and returns before touching instance, so the first one
        // keeps serving the static calls.
        if (instance != null)
        {
            Destroy(gameObject);
            return;
        }
        canvasGroup = GetComponent<CanvasGroup>();

        instance = this;
        DontDestroyOnLoad(gameObject);
        Hide();

        matchmadeUI.SetActive(false);
    }

    public static void LoadLevel(string levelName)
    {
        instance.loadLevel(levelName);
    }

    void loadLevel(string levelName)
    {
        StartCoroutine(CoroutineLoadLevel(levelName));
    }

    /// <summary>
    /// Set true before MainMenu starts loading and cleared in the finally block, whether or not a
    /// MainMenuManager is found.
    /// </summary>
    public static bool BlocksMainMenuSettingsBootstrap { get; private set; }

    IEnumerator CoroutineLoadLevel(string levelName)
    {
        instance.Show();
        // Waits for the fade-in so the scene swap happens behind a fully covered screen.
        yield return new WaitForSeconds(transitionDuration);

        // Holds the versus panel on screen for three more seconds whenever it is active.
        if (matchmadeUI.activeSelf)
            yield return new WaitForSeconds(3f);

        bool mainMenuDestination = levelName == "MainMenu";
        if (mainMenuDestination)
            BlocksMainMenuSettingsBootstrap = true;

        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(levelName);
        yield return asyncLoad;

        if (mainMenuDestination)
        {
            try
            {
                MainMenuManager mainMenu = FindObjectOfType<MainMenuManager>();
                if (mainMenu != null)
                    yield return mainMenu.FinishLoadingScreenAndApplySettings();
            }
            finally
            {
                BlocksMainMenuSettingsBootstrap = false;
            }
        }

        instance.Hide();
    }

    public void Show()
    {
        if (isShowing)
            return;

        canvasGroup.blocksRaycasts = true;
        canvasGroup.interactable = true;
        // Show grows the fill from the bottom. Hide moves the origin to the top, so the shrinking
        // fill recedes upward and continues the same wipe direction.
        contentImage.fillOrigin = (int)Image.OriginVertical.Bottom;
        canvasGroup.DOFade(1, transitionDuration).SetEase(Ease.OutSine);
        contentImage.DOFillAmount(1, transitionDuration).SetEase(Ease.OutSine);
    }

    public void Hide()
    {
        canvasGroup.blocksRaycasts = false;
        canvasGroup.interactable = false;
        contentImage.fillOrigin = (int)Image.OriginVertical.Top;
        canvasGroup.DOFade(0, transitionDuration).SetEase(Ease.InSine);
        // The versus panel is switched off only after a game over was shown and the fade-out has
        // finished, so the final score stays visible through the transition.
        contentImage.DOFillAmount(0, transitionDuration).SetEase(Ease.InSine).OnComplete(() => {
            if (gameOver)
            {
                gameOver = false;
                matchmadeUI.SetActive(false);
            }
        });
    }

    public void SetupRematch(int rc_prize, int port, int gameId)
    {
        txtRcPrize.text = CoinHelper.FormatString(rc_prize) + " RC";
    }

    /// <summary>
    /// Player 1 is always the local player and player 2 the opponent. myTeam only decides which
    /// side gets the red or blue badge and icon.
    /// </summary>
    public void SetupMatchMade(Team myTeam_, string myName, string opponentName, string myL10, string opponentL10, string rcPrize)
    {
        myTeam = myTeam_;
        matchmadeUI.SetActive(true);

        p1_winner.SetActive(false);
        p2_winner.SetActive(false);

        txtMiddle.text = "VS";

        if (myTeam == Team.Red)
        {
            p1_red.SetActive(true);
            p1_blue.SetActive(false);
            p2_red.SetActive(false);
            p2_blue.SetActive(true);

            p1_icon.sprite = redIcon;
            p2_icon.sprite = blueIcon;
        }
        else
        {
            p1_red.SetActive(false);
            p1_blue.SetActive(true);
            p2_red.SetActive(true);
            p2_blue.SetActive(false);

            p1_icon.sprite = blueIcon;
            p2_icon.sprite = redIcon;
        }

        p1_name.text = myName;
        p2_name.text = opponentName;

        p1_l10.text = myL10;
        p2_l10.text = opponentL10;
        txtRcPrize.text = rcPrize;
    }

    /// <summary>
    /// Also stores both players in the statics that SetupGameOver dereferences, so this overload
    /// must run before a game over is shown.
    /// </summary>
    public void SetupMatchMade(Team myTeam_, MatchmadePlayer myPlayer_, MatchmadePlayer opponentPlayer_, string rcPrize)
    {
        myTeam = myTeam_;
        myPlayer = myPlayer_;
        opponentPlayer = opponentPlayer_;

        string opponentName = opponentPlayer_.Name;
        string myName = myPlayer_.Name;

        string myL10 = $"L10  {myPlayer.l10_wins} -{myPlayer.l10_losses}";
        string opponentL10 = $"L10  {opponentPlayer.l10_wins} -{opponentPlayer.l10_losses}";

        SetupMatchMade(myTeam, myName, opponentName, myL10, opponentL10, rcPrize);
    }

    public void SetupGameOver(Team winningTeam, int redScore, int blueScore)
    {
        gameOver = true;

        // The local score always comes first: with myTeam Blue, red 3 and blue 5 show as "5 FINAL
        // 3".
        txtMiddle.text = myTeam == Team.Red ? $"{redScore} FINAL {blueScore}" : $"{blueScore} FINAL {redScore}";

        if (myTeam == winningTeam)
        {
            p1_winner.SetActive(true);
            p2_winner.SetActive(false);
        }
        else
        {
            p1_winner.SetActive(false);
            p2_winner.SetActive(true);
        }

        p1_l10.text = $"L10  {myPlayer.l10_wins}-{myPlayer.l10_losses}";
        p2_l10.text = $"L10  {opponentPlayer.l10_wins}-{opponentPlayer.l10_losses}";
    }

    public void Leave(string levelName = "MainMenu")
    {
        NetManager.StopNetworkingForSceneChange();
        StartCoroutine(CoroutineWaitTillDisconnection(levelName));
    }

    IEnumerator CoroutineWaitTillDisconnection(string levelName)
    {
        Show();
        const float maxWaitSeconds = 5f;
        float elapsed = 0f;
        // Polls once per frame for up to five seconds of unscaled time, so a zero timeScale cannot
        // stretch the cap. It stops early once Mirror reports client and server both inactive.
        while ((NetworkClient.isConnected || NetworkClient.active || NetworkServer.active) && elapsed < maxWaitSeconds)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        // A brief extra pause in scaled time after disconnection, before the normal load path
        // runs.
        yield return new WaitForSeconds(0.25f);
        LoadLevel(levelName);
    }
}
