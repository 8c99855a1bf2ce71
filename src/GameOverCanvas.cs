using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game-over panel of the Game scene: result, final score, rewards and a Continue button that
/// leaves to the main menu.
/// </summary>
public class GameOverCanvas : MonoBehaviour
{
    public static GameOverCanvas instance;

    public GameObject panel;
    public TMP_Text txtTitle;
    public TMP_Text txtScore;
    public TMP_Text txtCcReward;
    public TMP_Text txtRcReward;
    public Button btnContinue;

    private void Awake()
    {
        instance = this;
        panel.SetActive(false);
        btnContinue.onClick.AddListener(OnContinue);
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// The local team's score comes first; the RC prize shows only for the winner.
    /// </summary>
    public void Show(Team winningTeam, Team myTeam, int redScore, int blueScore)
    {
        bool won = winningTeam == myTeam;
        txtTitle.text = won ? "YOU WIN!" : "YOU LOSE";
        txtScore.text = myTeam == Team.Red ? $"{redScore} - {blueScore}" : $"{blueScore} - {redScore}";
        int cc = GameManager.LocalPlayerEarnedParticipationCc ? GameManager.ParticipationCcAmount : 0;
        txtCcReward.text = $"+{cc} CC";
        txtRcReward.gameObject.SetActive(won);
        txtRcReward.text = $"+{CoinHelper.FormatString(GameManager.MatchRcPrizeCoins)} RC";
        panel.SetActive(true);
    }

    private void OnContinue()
    {
        panel.SetActive(false);
        GameManager.instance.Leave();
    }
}
