/*
 * Runs matchmaking and the online flow against the server at GAME_SERVER_URL. Tests mix UI clicks
 * with direct HTTP calls that act as a second player, and check Kit.State's request log and match
 * records. MatchThroughUi queues the UI user first, then registers and queues a second user so the
 * poll pairs them. Every test ends in Clean, which stops networking and clears GameManager,
 * LoginManager, Cupid and tutorial statics so one test's session does not carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class OnlineTests
{
    const string Modes = "Canvas/GameModesScreen/Carousel/";
    const string Panel = "LevelLoadManager/MatchmadeUI/";
    static readonly HttpClient Http = new HttpClient();

    /// <summary>
    /// Sends synchronously and returns the body text whatever the status. A token adds a Bearer
    /// header.
    /// </summary>
    static string Post(string path, string json, string token = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Environment.GetEnvironmentVariable("GAME_SERVER_URL") + path)
        { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return Http.Send(req).Content.ReadAsStringAsync().Result;
    }

    /// <summary>
    /// The token is read from the registration response. The same name also forms the email.
    /// </summary>
    static string Register(string name) =>
        (string)JsonNode.Parse(Post("/auth/register", $"{{\"username\":\"{name}\",\"email\":\"{name}@example.com\",\"password\":\"password123\"}}"))["token"];

    /// <summary>
    /// Counts log lines starting with the given prefix, under the Kit.State lock. A prefix without
    /// a status counts requests of any status.
    /// </summary>
    static int Count(string request) { lock (Kit.State) return Kit.State.RequestLog.Count(l => l.StartsWith(request)); }

    static void OpenGameModes()
    {
        Kit.Run("click Canvas/MainMenuScreen/PlayButton");
        // Waiting for the 2.5 RC fee means the card has loaded before Play is pressed.
        Assert.True(Kit.WaitFor("EntryFee: \"2.5 RC\""), Kit.Show());
    }

    // The UI user queues first and waits; a second user queued over HTTP pairs with it through the poll.
    static (string me, string other) MatchThroughUi()
    {
        // The queue is cleared first, so a leftover entry cannot pair with the UI user in place of
        // the second user.
        lock (Kit.State) Kit.State.Queue.Clear();
        Kit.Boot();
        string me = Kit.SignUp();
        OpenGameModes();
        Kit.Run("click " + Modes + "OnlineCard/PlayButton");
        Assert.True(Kit.WaitFor("Searching for opponent..."), Kit.Show());
        string other = Kit.NewName();
        Post("/cupid/queue", "{}", Register(other));
        Assert.True(Kit.WaitFor(Panel + "P2/Name: \"" + other + "\""), Kit.Show());
        return (me, other);
    }

    static void Clean()
    {
        // Networking is stopped only if a client or server is active. Then half a second passes
        // before the statics are cleared.
        if (NetworkClient.active || NetworkServer.active) NetManager.StopNetworkingForSceneChange();
        Player.Advance(0.5f);
        GameManager.ClearMatchSession();
        LoginManager.ClearMatchYourTeam();
        Cupid.ClearSession();
        GameTutorialManager.tutorialModeTrigger = GameTutorialManager.tutorialModeEnabled = false;
    }

    [Fact]
    public void PlayOnlinePairsTwoPlayersShowsMatchedPanelAndStartsClientTowardRoom()
    {
        try
        {
            var (me, other) = MatchThroughUi();
            Assert.True(Kit.WaitFor("group  LevelLoadManager: alpha 1.00", 1f));
            string shown = Kit.Show();
            Assert.Contains("group  LevelLoadManager: alpha 1.00", shown);
            Assert.Contains(Panel + "P1/Name: \"" + me + "\"", shown);
            Assert.Contains(Panel + "P1/L10: \"L10  0 -0\"", shown);
            Assert.Contains(Panel + "Middle: \"VS\"", shown);
            Assert.Contains(Panel + "RcPrize: \"4.5 RC\"", shown);
            var match = Kit.State.Matches.Last();
            // The UI user, queued first, is red in the match record, GameManager and LoginManager.
            // Cupid's room port equals the match's port.
            Assert.Equal(Kit.User(me).Id, match.RedId);
            Assert.Equal(Team.Red, GameManager.MyTeam);
            Assert.Equal(Team.Red, LoginManager.MatchYourTeam);
            Assert.Equal(other, GameManager.BluePlayer.Name);
            Assert.Equal(match.Port, Cupid.RoomPort);

            // Within 6 s the client is active in the Game scene, with the transport on the match's
            // port.
            Assert.True(Player.RunUntil(() => NetworkClient.active, 6f));
            Assert.Equal("Game", SceneManager.GetActiveScene().name);
            Assert.Equal(match.Port, Transport.active.port);
            Assert.Contains("RedSide/Name: \"" + me + "\"", Kit.Show());
        }
        finally { Clean(); }
    }

    [Fact]
    public void NotEnoughRcStopsPlayAtTheMatchmakerAndBeforeQueueing()
    {
        try
        {
            Kit.Boot();
            string me = Kit.SignUp();
            OpenGameModes();
            // The client still believes it has enough: the matchmaker's refusal is shown.
            Kit.User(me).Rc = 0;
            Kit.Run("click " + Modes + "OnlineCard/PlayButton");
            Assert.True(Kit.WaitFor("Message: \"Not enough RC\""), Kit.Show());
            Assert.Contains("Title: \"Matchmaking\"", Kit.Show());
            // The count is taken after the refusal, so the second attempt must add no queue
            // request.
            int queued = Count("POST /cupid/queue");

            // Once the menu knows the balance, Play says so and queues nothing.
            Kit.Run("click MessageBoxDialog/MessageBox/OkButton", "click Canvas/GameModesScreen/BackButton",
                "click Canvas/MainMenuScreen/SettingsButton", "click Canvas/SettingsScreen/ReloadButton");
            Player.Advance(0.5f);
            // After the reload the menu knows the balance is 0. Play is refused locally with "You
            // need 2.5 RC", no queue request is sent, and the scene stays MainMenu.
            OpenGameModes();
            Kit.Run("click " + Modes + "OnlineCard/PlayButton");
            Assert.True(Kit.WaitFor("You need 2.5 RC to play."), Kit.Show());
            Assert.Contains("Title: \"Not enough RC\"", Kit.Show());
            Assert.Equal(queued, Count("POST /cupid/queue"));
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        }
        finally { Clean(); }
    }

    [Fact]
    public void LostRoomShowsReconnectPanelRetriesAndAsksReopenOnceAfter15s()
    {
        var log = new List<string>();
        Application.LogCallback onLog = (m, s, t) => log.Add(m);
        try
        {
            MatchThroughUi();
            Assert.True(Player.RunUntil(() => NetworkClient.active, 6f));
            Application.logMessageReceived += onLog;
            // reopens counts only lines logged with 200. The later count without a status matches
            // any reopen request, so equality shows none was sent during the first 4 s.
            int reopens = Count("GET /internal/admin/reopen -> 200");
            Assert.True(Kit.WaitFor("group  ReconnectCanvas: alpha 1.00", 3f), Kit.Show());
            Player.Advance(4f);
            Assert.Contains(log, l => l.Contains("Reconnect: attempting StartClient"));
            Assert.Equal(reopens, Count("GET /internal/admin/reopen"));
            // About 15 s later exactly one more reopen has returned 200. After 16 s more there is
            // still only that one, of any status, and at least three StartClient attempts have
            // been logged.
            Player.Advance(15f);
            Assert.Equal(reopens + 1, Count("GET /internal/admin/reopen -> 200"));
            Player.Advance(16f);
            Assert.Equal(reopens + 1, Count("GET /internal/admin/reopen"));
            Assert.True(log.Count(l => l.Contains("attempting StartClient")) >= 3);

            // Leaving on purpose ends the retries and hides the panel.
            Kit.Run("click GameCanvas/LeaveButton");
            Kit.Run("click MessageBoxDialog/MessageBox/YesButton");
            Assert.True(Kit.WaitFor("MainMenuScreen/PlayButton"), Kit.Show());
            // The attempt count taken at the menu must not change over 20 s, and the reconnect
            // canvas stays at alpha 0.
            int attempts = log.Count(l => l.Contains("attempting StartClient"));
            Player.Advance(20f);
            Assert.Equal(attempts, log.Count(l => l.Contains("attempting StartClient")));
            Assert.Contains("group  ReconnectCanvas: alpha 0.00", Kit.Show());
        }
        finally { Application.logMessageReceived -= onLog; Clean(); }
    }

    /// <summary>
    /// The overlay is the CanvasGroup on LevelLoadManager. Its alpha and blocksRaycasts are what
    /// these checks read.
    /// </summary>
    static CanvasGroup Overlay => LevelLoadManager.instance.GetComponent<CanvasGroup>();

    [Fact]
    public void OverlayCoversSceneLoadsWithMatchedPanelThenShowsGameOverResult()
    {
        try
        {
            Kit.Boot();
            string me = Kit.SignUp();
            OpenGameModes();
            Kit.Run("click " + Modes + "TutorialCard/TutorialButton");
            // Fully shown before the scene switches, held with the matched panel, hidden after.
            Assert.True(Player.RunUntil(() => Overlay.alpha == 1f, 2f));
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.True(Overlay.blocksRaycasts);
            Assert.Contains(Panel + "P1/Name: \"" + me + "\"", Kit.Show());
            // Another 2.5 s later the scene is still MainMenu, so the matched panel is held. The
            // Game scene follows within 2 s, and the overlay then hides and stops blocking input.
            Player.Advance(2.5f);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.True(Player.RunUntil(() => SceneManager.GetActiveScene().name == "Game", 2f));
            Assert.True(Player.RunUntil(() => Overlay.alpha == 0f, 2f));
            Assert.False(Overlay.blocksRaycasts);

            // Local red lost 1-3: own score first, the opponent's row marked winner.
            LevelLoadManager.instance.SetupGameOver(Team.Blue, 1, 3);
            GameManager.instance.Leave();
            Assert.True(Player.RunUntil(() => Overlay.alpha == 1f, 2f));
            string shown = Kit.Show();
            Assert.Contains(Panel + "Middle: \"1 FINAL 3\"", shown);
            Assert.Contains(Panel + "P2/Winner: \"WINNER\"", shown);
            Assert.DoesNotContain(Panel + "P1/Winner", shown);
            // Back at the menu within 8 s, the overlay hides and no MatchmadeUI remains.
            Assert.True(Kit.WaitFor("MainMenuScreen/PlayButton", 8f), Kit.Show());
            Assert.True(Player.RunUntil(() => Overlay.alpha == 0f, 2f));
            Assert.DoesNotContain("MatchmadeUI", Kit.Show());
        }
        finally { Clean(); }
    }

    [Fact]
    public void TextEmoteShowsAndGoesAndRematchSetsPrize()
    {
        try
        {
            Kit.Boot();
            Kit.SignUp();
            OpenGameModes();
            Kit.Run("click " + Modes + "TutorialCard/TutorialButton");
            Assert.True(Player.RunUntil(() => SceneManager.GetActiveScene().name == "Game" && NetworkServer.active, 8f));
            // The text is sent as given. Its rich-text tags appear unchanged in the label, and the
            // emote is gone 6 s later.
            NetEmotes.instance.SendTextEmote("<b>gg</b>");
            Assert.True(Kit.WaitFor("NetEmotesParent/", 1f), Kit.Show());
            Assert.Contains(": \"<b>gg</b>\"", Kit.Show());
            Player.Advance(6f);
            Assert.DoesNotContain("NetEmotesParent/", Kit.Show());

            // A prize of 40 shows as 10.0 RC, on the same quarter scale as 18 showing as 4.5.
            LevelLoadManager.instance.SetupRematch(40, 7790, 3);
            Assert.Contains(Panel + "RcPrize: \"10.0 RC\"", Kit.Show());
        }
        finally { Clean(); }
    }

    [Fact]
    public void SceneHelperReloadsMenuAndQuits()
    {
        try
        {
            Kit.Boot();
            Kit.SignUp();
            var menu = MainMenuManager.instance;
            Kit.Run("click Canvas/MainMenuScreen/SettingsButton", "click Canvas/SettingsScreen/ReloadButton");
            // A single Player.Step is enough for the reload to replace MainMenuManager.instance.
            Player.Step();
            Assert.NotSame(menu, MainMenuManager.instance);
            Assert.True(Kit.WaitFor("MainMenuScreen/PlayButton"), Kit.Show());
            Assert.False(Player.QuitRequested);
            // QuitRequested is false until Quit is clicked and true right after.
            Kit.Run("click Canvas/MainMenuScreen/QuitButton");
            Assert.True(Player.QuitRequested);
        }
        finally { Clean(); }
    }
}
