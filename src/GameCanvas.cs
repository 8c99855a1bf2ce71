/*
 * Runs the in-match screen of a two-team networked game: the turn timer, turn banner, emotes, the
 * leave flow, the kick warning and the post-game panels. Awake stores the canvas in the static
 * instance and opens the waiting-for-opponent panel, whose one-second coroutine counts up to a
 * timeout while only one NetPlayer exists. Each frame, Update reads turnTimer, turnTimerCounter
 * and SelectedTeam from GameManager to scale the timer bar, fill the active team's round image and
 * write its countdown. When the selected team changes, it retints the bar and retitles the banner.
 * Emote buttons send through the local NetPlayer, and ShowTextEmote and ShowEmojiEmote spawn
 * animated copies at a team's spawn point that grow, drift, shrink and are destroyed.
 */
using System.Collections;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Serialization;
using TMPro;
public class GameCanvas : MonoBehaviour
{

    /// <summary>
    /// Assigned in Awake; a GameCanvas that wakes later overwrites it.
    /// </summary>
    public static GameCanvas instance;


    public EventTrigger gameInputPanel;
    public Image turnTimerSliderTransform;
    public TMP_Text blueTurnTimer;
    [FormerlySerializedAs("txtTurnTimer")] public TMP_Text redTurnTimer;
    public TMP_Text redName;
    public TMP_Text blueName;
    public TMP_Text txtRcPrize;
    public TMP_Text txtWhosTurn;
    public Image blueTurnTimerRound;
    [FormerlySerializedAs("turnTimerRound")] public Image redTurnTimerRound;
    public Color redColor = Color.red;
    public Color blueColor = Color.blue;

    public GameObject waitingForOpponentPanel;
    public GameObject timeoutForOpponentPanel;
    public Button btnLeaveGame;
    /// <summary>
    /// Number of one-second ticks spent alone before the timeout panel appears.
    /// </summary>
    private const int OpponentWaitTimeoutSeconds = 15;
    /// <summary>
    /// Static and reused on every tick, so the wait loop does not allocate a new WaitForSeconds
    /// each second.
    /// </summary>
    private static readonly WaitForSeconds WaitOneSecond = new WaitForSeconds(1f);
    private int opponentWaitSecondsElapsed;
    private bool hasShownOpponentTimeout;
    /// <summary>
    /// Kept so a running wait loop can be stopped before another starts; two loops would each add
    /// to opponentWaitSecondsElapsed and reach the timeout twice as fast.
    /// </summary>
    private Coroutine opponentWaitRoutine;

    [Header("Emotes")]
    public Button btnEmote;
    public Transform emotesPanel;
    public Transform textEmotesParent;
    public Transform emojiEmotesParent;

    public GameObject textEmotePrefab;

    public Transform EmoteSpawnRed;
    public Transform EmoteSpawnBlue;

    /// <summary>
    /// Added to the emote's world position when the tween starts, so it is a world-space offset
    /// reached over textEmoteDuration.
    /// </summary>
    public Vector3 textEmoteMovement = new Vector3(0, 100, 0);
    public Vector3 emojiEmoteMovement = new Vector3(0, 100, 0);

    public float textEmoteDuration = 5f;
    public float emojiEmoteDuration = 5f;

    public RectTransform kickWarning;
    public GameObject[] postGamePanels;
    public TMP_Text txtMatchNumber;
    private const float PostGamePanelDuration = 3f;


    /// <summary>
    /// The team whose turn the UI last showed; UpdateTurnTimer compares it with SelectedTeam every
    /// frame to detect a turn change.
    /// </summary>
    private Team prevTeam;
    /// <summary>
    /// Forces one SwitchTeams call on the first frame with a local player, because prevTeam's
    /// default value may already equal the selected team and the change check would then never
    /// fire.
    /// </summary>
    private bool init = false;
    private void Awake()
    {
        instance = this;
        // The opponent wait starts counting when the canvas loads. ResetOpponentTimeoutState,
        // called inside it, uses timeoutForOpponentPanel, so both panels must be assigned before
        // Awake.
        ShowWaitingForOpponentPanel();
        
        // Tweens the scale to zero, then deactivates the panel, so it starts closed.
        HideEmotesPanel();
        HideAllPostGamePanels();
    }

    private void OnDestroy()
    {
        StopOpponentWaitRoutine();
    }

    /// <summary>
    /// activeSelf stays true during the 0.25 s hide tween, so a press during that tween hides the
    /// panel again instead of reopening it.
    /// </summary>
    bool isShowingEmotes => emotesPanel.gameObject.activeSelf;
    private void Start()
    {
        if (btnLeaveGame != null)
        {
            btnLeaveGame.onClick.AddListener(OnLeaveGamePressed);
        }
        
        if (btnEmote != null)
        {
            btnEmote.onClick.AddListener(OnEmotePressed);
        }
        
        if (textEmotesParent != null)
        {
            for (int i = 0; i < textEmotesParent.childCount; i++)
            {
                // The label text read here is what gets sent, captured per iteration. Every child
                // needs a TMP_Text and a Button, or this line or the next throws.
                string txtName = textEmotesParent.GetChild(i).GetComponentInChildren<TMP_Text>().text;
                textEmotesParent.GetChild(i).GetComponent<Button>().onClick.AddListener(()=>OnEmoteTextPressed(txtName));
            }            
        }
        
        if (emojiEmotesParent != null)
        {
            for (int i = 0; i < emojiEmotesParent.childCount; i++)
            {
                // A per-iteration copy; a lambda capturing i itself would share one variable and
                // send childCount from every button.
                int index = i;
                emojiEmotesParent.GetChild(i).GetComponent<Button>().onClick.AddListener(()=>OnEmojiPressed(index));
            }            
        }
        
        
        // If reading either player throws, both labels may keep their authored text and only a log
        // line is written.
        try {
        
            redName.text = GameManager.RedPlayer.Name;
            blueName.text = GameManager.BluePlayer.Name;
        } catch {
            Logger.Log($"Failed to fetch red and blue names, isServer?");
        }

        if (txtRcPrize != null)
        {
            txtRcPrize.text = $"{CoinHelper.FormatString(GameManager.MatchRcPrizeCoins)} RC";
        }

        // Set only for a positive id, for example 42 gives "M42"; otherwise the label keeps its
        // authored text.
        if (txtMatchNumber != null && GameManager.DedicatedMatchId > 0)
        {
            txtMatchNumber.text = $"M{GameManager.DedicatedMatchId}";
        }

    }
    
    
    void OnEmoteTextPressed(string txtName)
    {
        Debug.Log($"OnEmoteTextPressed: {txtName}");
        // The local player must exist, or the next line throws after the panel has already started
        // closing.
        HideEmotesPanel();
        NetPlayer.localPlayer.SendTextEmote(txtName);
    }
    
    void OnEmojiPressed(int id)
    {
        Debug.Log($"OnEmojiPressed: {id.ToString()}");
        HideEmotesPanel();
        NetPlayer.localPlayer.SendEmojiEmote(id);
    }
    
    
    // show text emote by instantiating and animating from the instantiation position, smoothing to 0 scale at the end
    
    
    public void ShowTextEmote(string txtName, Team team)
    {
        Debug.Log($"Showing text emote: {txtName} from {team.ToString()}");
        
        // Only Team.Red uses the red spawn point; every other value falls to blue.
        var textEmote = Instantiate(textEmotePrefab, team == Team.Red?EmoteSpawnRed:EmoteSpawnBlue);
        
        var btn = textEmote.GetComponent<Button>();
        // Strips the cloned Button so the floating emote cannot be clicked.
        Destroy(btn);
        
        textEmote.transform.localPosition = Vector3.zero;
        
        var txt = textEmote.GetComponentInChildren<TMP_Text>();
        txt.text = txtName;
        
        // Zero scale lets the routine's DOScale grow it from nothing at the spawn point.
        textEmote.transform.localScale = new Vector3(0, 0, 0);

        StartCoroutine(TextEmoteRoutine(textEmote));
        
    }

    IEnumerator TextEmoteRoutine(GameObject textEmote)
    {
        textEmote.transform.DOScale(1, 0.5f).SetEase(Ease.OutBack);
        // The 0.5 s scale-in runs alongside this move. The emote lives textEmoteDuration plus 0.5
        // s in total, so 5.5 s with the default values.
        textEmote.transform.DOMove(textEmote.transform.position + textEmoteMovement, textEmoteDuration).SetEase(Ease.OutBack);

        yield return new WaitForSeconds(textEmoteDuration);
        textEmote.transform.DOScale(0f, 0.5f).SetEase(Ease.InBack);
        yield return new WaitForSeconds(0.5f);
        Destroy(textEmote);
    }
    
    
    
    
    public void ShowEmojiEmote(int id, Team team)
    {
        Debug.Log($"Showing emoji emote: {id.ToString()}");

        // Clones the id-th child of emojiEmotesParent, the same order Start used to number the
        // buttons. id must lie in 0 to childCount-1, or GetChild throws.
        var emojiEmote = Instantiate(emojiEmotesParent.GetChild(id).gameObject, team == Team.Red?EmoteSpawnRed:EmoteSpawnBlue);

        var btn = emojiEmote.GetComponent<Button>();
        Destroy(btn);
        
        emojiEmote.transform.localPosition = Vector3.zero;
        
        emojiEmote.transform.localScale = new Vector3(0, 0, 0);
        StartCoroutine(EmojiEmoteRoutine(emojiEmote));
    }

    IEnumerator EmojiEmoteRoutine(GameObject emojiEmote)
    {
        emojiEmote.transform.DOScale(1, 0.5f).SetEase(Ease.OutBack);
        // The same timing as the text emote: it grows over 0.5 s, drifts for emojiEmoteDuration,
        // then shrinks for 0.5 s before being destroyed.
        emojiEmote.transform.DOMove(emojiEmote.transform.position + emojiEmoteMovement, emojiEmoteDuration).SetEase(Ease.OutBack);

        yield return new WaitForSeconds(emojiEmoteDuration);
        
        emojiEmote.transform.DOScale(0f, 0.5f).SetEase(Ease.InBack);
        yield return new WaitForSeconds(0.5f);
        Destroy(emojiEmote);
    }
    
    
    void OnEmotePressed()
    {
        if (isShowingEmotes == true)
        {
            HideEmotesPanel();
            return;
        }
        
        ShowEmotesPanel();
    }

    public void ShowEmotesPanel()
    {
        emotesPanel.gameObject.SetActive(true);
        // Resetting to zero makes every open animate from nothing, even if a hide tween left the
        // panel part-way shrunk.
        emotesPanel.localScale = new Vector3(0, 0, 0);
        emotesPanel.DOScale(1, 0.2f).SetEase(Ease.OutBack);
    }

    public void HideEmotesPanel()
    {
        emotesPanel.DOScale(0, 0.25f).SetEase(Ease.InBack).OnComplete(() =>
        {
            emotesPanel.gameObject.SetActive(false);
        });
    }

    void OnLeaveGamePressed()
    {
        // With a dialog, leaving happens later and only on confirmation; without one, it happens
        // at once.
        if (MessageBoxDialog.IsAvailable)
        {
            MessageBoxDialog.Show(
                "Forfeit match?",
                "Leaving will result in a loss, making opponent the winner. Are you sure?",
                confirmed =>
                {
                    if (confirmed)
                    {
                        ConfirmLeaveMatch();
                    }
                });
            return;
        }

        ConfirmLeaveMatch();
    }

    void ConfirmLeaveMatch()
    {
        // The lobby is cancelled and the stored team cleared before leaving, whichever exit path
        // follows.
        if (CupidLobby.instance != null)
        {
            CupidLobby.instance.Cancel();
        }
        
        LoginManager.ClearMatchYourTeam();
        
        if (GameManager.instance != null)
        {
            GameManager.instance.Leave();
            return;
        }

        // If GameManager is unavailable, still end transport locally to prevent fallback network calls.
        NetManager.StopNetworkingForSceneChange();
        LevelLoadManager.LoadLevel("MainMenu");
    }
    
    public void ShowWaitingForOpponentPanel()
    {
        waitingForOpponentPanel.SetActive(true);
        ResetOpponentTimeoutState();
        // Stops any running loop before starting a fresh one, so only one counter runs; the reset
        // above also hides the timeout panel.
        StopOpponentWaitRoutine();
        opponentWaitRoutine = StartCoroutine(OpponentWaitingTimeoutRoutine());
    }

    public void HideWaitingForOpponentPanel()
    {
        // Stopping first keeps the loop from showing the timeout panel again between the hides
        // below.
        StopOpponentWaitRoutine();
        waitingForOpponentPanel.SetActive(false);
        timeoutForOpponentPanel.SetActive(false);
        ResetOpponentTimeoutState();
    }

    private void StopOpponentWaitRoutine()
    {
        if (opponentWaitRoutine != null)
        {
            StopCoroutine(opponentWaitRoutine);
            opponentWaitRoutine = null;
        }
    }

    private void Update()
    {
        UpdateTurnTimer();
    }

    private void UpdateTurnTimer()
    {
        // Nothing updates until a local player exists; from then on, GameManager.instance must be
        // non-null.
        if (NetPlayer.localPlayer == null)
            return;

        if (init == false)
        {
            init = true;
            SwitchTeams();
        }

        // The fraction of the turn left. For example, turnTimer 30 and counter 12 give 1 - 0.4 =
        // 0.6, which falls to 0 as the counter reaches turnTimer.
        float ratio = 1f - (GameManager.instance.turnTimerCounter / GameManager.instance.turnTimer);

        if (prevTeam != GameManager.instance.SelectedTeam)
        {
            SwitchTeams();
            prevTeam = GameManager.instance.SelectedTeam;
        }
        
        turnTimerSliderTransform.transform.localScale = new Vector3(ratio, 1, 1);
        // Remaining seconds rounded to whole numbers, so 17.6 shows as "18". Only the active
        // team's label gets the text with a colon prefix; the other is cleared.
        string turnTimerText = $"{(GameManager.instance.turnTimer - GameManager.instance.turnTimerCounter):F0}";

        if (GameManager.instance.SelectedTeam == Team.Red)
        {
            if (redTurnTimer != null)
            {
                redTurnTimer.text = $":{turnTimerText}";
            }

            if (blueTurnTimer != null)
            {
                blueTurnTimer.text = string.Empty;
            }
        }
        else
        {
            if (blueTurnTimer != null)
            {
                blueTurnTimer.text =  $":{turnTimerText}";
            }

            if (redTurnTimer != null)
            {
                redTurnTimer.text = string.Empty;
            }
        }


        // The active team's round image mirrors ratio, and the other is emptied.
        if (GameManager.instance.SelectedTeam == Team.Red)
        {
            if (redTurnTimerRound != null)
            {
                redTurnTimerRound.fillAmount = ratio;
            }

            if (blueTurnTimerRound != null)
            {
                blueTurnTimerRound.fillAmount = 0f;
            }
        }
        else
        {
            if (blueTurnTimerRound != null)
            {
                blueTurnTimerRound.fillAmount = ratio;
            }

            if (redTurnTimerRound != null)
            {
                redTurnTimerRound.fillAmount = 0f;
            }
        }

    }

    void SwitchTeams()
    {
        // Worked out before the fade, so the banner shows the state at switch time. The text
        // changes after a 0.25 s fade-out, then fades back in over 0.25 s.
        bool isMyTurn = GameManager.instance.SelectedTeam == NetPlayer.localPlayer.myTeam;

        Color teamColor = GameManager.instance.SelectedTeam == Team.Red ? redColor : blueColor;

        DOTweenModuleUI.DOColor(turnTimerSliderTransform, teamColor, 0.5f);
        
        if (txtWhosTurn != null)
        {
            txtWhosTurn.DOFade(0, 0.25f).OnComplete(() =>
            {
                txtWhosTurn.text = (isMyTurn) ? "Your Turn" : "Opponent's Turn";
                txtWhosTurn.DOFade(1, 0.25f);
            });
        }

    }

    /// <summary>
    /// Ticks once per second. It ends if either panel is gone or the waiting panel was hidden.
    /// While another NetPlayer exists the count resets, so an opponent who leaves restarts the full
    /// 15 s. After the panel is shown, counting stops until a reset.
    /// </summary>
    IEnumerator OpponentWaitingTimeoutRoutine()
    {
        while (true)
        {
            yield return WaitOneSecond;

            if (waitingForOpponentPanel == null || timeoutForOpponentPanel == null)
                yield break;

            if (!waitingForOpponentPanel.activeSelf)
            {
                timeoutForOpponentPanel.SetActive(false);
                ResetOpponentTimeoutState();
                yield break;
            }

            // Cheap fixed signal: more than one NetPlayer means an opponent joined.
            var players = FindObjectsByType<NetPlayer>(FindObjectsSortMode.None);
            // More than one NetPlayer object counts as an opponent being present.
            bool hasOpponent = players.Length > 1;
            if (hasOpponent)
            {
                timeoutForOpponentPanel.SetActive(false);
                ResetOpponentTimeoutState();
                continue;
            }

            if (hasShownOpponentTimeout)
                continue;

            opponentWaitSecondsElapsed += 1;
            if (opponentWaitSecondsElapsed >= OpponentWaitTimeoutSeconds)
            {
                // The Y scale starts at zero and springs to full height over 0.1 s.
                timeoutForOpponentPanel.transform.localScale = new Vector3(1, 0, 1);
                timeoutForOpponentPanel.transform.DOScaleY(1, 0.1f).SetEase(Ease.OutElastic);
                timeoutForOpponentPanel.SetActive(true);
                hasShownOpponentTimeout = true;
            }
        }
    }

    private void ResetOpponentTimeoutState()
    {
        opponentWaitSecondsElapsed = 0;
        hasShownOpponentTimeout = false;
        // Also hides the timeout panel, so every reset path clears it.
        timeoutForOpponentPanel.SetActive(false);
    }
    
    public void ShowKickWarning()
    {
        // Grows from zero over 0.2 s; HideKickWarning shrinks it and deactivates it only when the
        // tween completes.
        kickWarning.transform.localScale = new Vector3(0, 0, 0);

        kickWarning.transform.DOScale(1, 0.2f).SetEase(Ease.OutBack);
        kickWarning.gameObject.SetActive(true);
    }
    
    public void HideKickWarning()
    {
        kickWarning.transform.DOScale(0, 0.2f).SetEase(Ease.InBack).OnComplete(() =>
        {
            kickWarning.gameObject.SetActive(false);
        });
    }

    /// <summary>
    /// The caller must run this as a coroutine. It hides every panel first, then picks one at
    /// random; Random.Range with ints excludes the upper bound, so every index can come up. A null
    /// entry shows nothing; otherwise the chosen panel stays up for 3 s.
    /// </summary>
    public IEnumerator ShowRandomPostGamePanelThenHide()
    {
        HideAllPostGamePanels();

        if (postGamePanels == null || postGamePanels.Length == 0)
            yield break;

        GameObject chosen = postGamePanels[Random.Range(0, postGamePanels.Length)];
        if (chosen == null)
            yield break;

        chosen.SetActive(true);
        yield return new WaitForSeconds(PostGamePanelDuration);
        chosen.SetActive(false);
    }

    private void HideAllPostGamePanels()
    {
        // Null array entries are skipped, so gaps in the inspector list are allowed.
        if (postGamePanels == null)
            return;

        for (int i = 0; i < postGamePanels.Length; i++)
        {
            if (postGamePanels[i] != null)
                postGamePanels[i].SetActive(false);
        }
    }

}
