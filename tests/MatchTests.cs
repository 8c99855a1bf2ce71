/*
 * Plays the Game scene in two ways: through the tutorial against the CPU, and through
 * dedicated-server boots. Tests steer the pitch with screen-space drags, taps and pointer events
 * and read state back from GameManager, Rigidbody2D bodies and Kit.Show's dump. StartTutorial is
 * the common entry: it signs up, opens the game modes and stops once the shoot prompt's OK button
 * can be pressed. DriveBallIntoTopGoal scores without a real shot by placing the ball and giving
 * it velocity once GameManager accepts goals. Tests that set a match session or a log callback
 * undo it in finally, because both live in statics that outlast the test.
 */
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class MatchTests
{
    const string Tutorial = "Canvas/GameModesScreen/Carousel/TutorialCard/TutorialButton";

    // Signs up, then the tutorial from the main menu, up to the shoot prompt.
    static string StartTutorial()
    {
        // The returned directory is the one Kit.Boot used. The replay test looks for its logs
        // folder under it.
        string dir = Kit.Boot();
        Kit.SignUp();
        Kit.Run("click Canvas/MainMenuScreen/PlayButton");
        Player.Advance(1f);
        // The click's own output goes into the failure message, so a click that hit the wrong
        // object shows what it hit.
        string clicked = Kit.Run("click " + Tutorial);
        Assert.True(Kit.WaitFor("IntroShoot/OkButton: interactable"), clicked + Kit.Show());
        Player.Advance(0.5f); // the emote panel's hide tween ends
        return dir;
    }

    /// <summary>
    /// Throws if the path is not found or the object has no Rigidbody2D.
    /// </summary>
    static Rigidbody2D Body(string path) => Player.Find(path).GetComponent<Rigidbody2D>();

    // The ball is sent into the goal through the physics: Goal trigger, then GameManager.OnGoal.
    static void DriveBallIntoTopGoal()
    {
        // Goals are processed only while CanProcessGoal is set and nothing is moving. Waiting up
        // to 10 s for both keeps the goal from landing during a reset. A ball at y 9 moving up at
        // 12 then reaches the goal trigger within the half second.
        Assert.True(Player.RunUntil(() => GameManager.instance.CanProcessGoal && !GameManager.isMoving, 10f));
        var ball = Body("Ball");
        ball.transform.position = new Vector3(0f, 9f, 0f);
        ball.linearVelocity = new Vector2(0f, 12f);
        ball.linearDamping = 0f; // left at 100 after a goal until the next launch
        Player.Advance(0.5f);
    }

    [Fact]
    public void TutorialAgainstCpuPlaysToGameOverAndBackToMenu()
    {
        StartTutorial();
        string show = Kit.Show();
        Assert.Contains("MatchmadeUI/P2/Name: \"CPU\"", show);
        Assert.Contains("BlueSide/Name: \"CPU\"", show);
        Player.Advance(3f);
        Assert.Contains("RedSide/Timer/Text: \":10\"", Kit.Show()); // the prompt pauses the timer

        // Drag back from the nearest own puck (RedPuck3 at 540,400) and let go: it shoots up.
        Assert.Contains("hit GameCanvas/InputPanel", Kit.Run("drag 560 420 540 200"));
        Player.Advance(0.3f);
        // RedPuck3 rests at y -7, as the reset check below shows. A launched shot must carry it
        // past -6.5 within 0.3 s, and hitCounter must count exactly that one shot.
        Assert.True(Body("Pucks/RedPuck3").transform.position.y > -6.5f, Kit.Show());
        Assert.Equal(1, GameManager.instance.hitCounter);
        Kit.Run("click TutorialCanvas/IntroShoot/OkButton");
        Assert.True(Kit.WaitFor("WhosTurnShadow: \"Opponent's Turn\""), Kit.Show()); // the shadow copies the label

        // The CPU previews its shot, then shoots one of its pucks.
        Assert.True(Player.RunUntil(() => Object.FindObjectsOfType<LineRenderer>()
            .Any(l => l.enabled && l.positionCount > 1 && l.GetComponentInParent<Puck>() == null), 6f));
        // BluePuck1 to 3 belong to the CPU. Any of them going faster than 0.5 means the CPU has
        // shot.
        var blue = new[] { 1, 2, 3 }.Select(i => Body("Pucks/BluePuck" + i)).ToArray();
        Assert.True(Player.RunUntil(() => blue.Any(b => b.linearVelocity.magnitude > 0.5f), 6f), Kit.Show());
        // The CPU's shot gets up to 15 s to finish before the turn comes back to red.
        Assert.True(Kit.WaitFor("WhosTurn: \"Your Turn\"", 15f), Kit.Show());
        Assert.True(Kit.WaitFor("IntroGoal/OkButton: interactable"), Kit.Show());
        Kit.Run("click TutorialCanvas/IntroGoal/OkButton");

        // Three goals end the match, with the score label reading 1, 2 and 3. Between goals the
        // test waits for the ball at the origin and RedPuck3 at (0, -7, 0), so the next drive
        // starts from the reset layout.
        for (int goal = 1; goal <= 3; goal++)
        {
            DriveBallIntoTopGoal();
            Assert.Contains("RedSide/Score: \"" + goal + "\"", Kit.Show());
            if (goal < 3)
            {   // pucks and ball go back to their spots
                Assert.True(Player.RunUntil(() => Body("Ball").transform.position == Vector3.zero
                    && Body("Pucks/RedPuck3").transform.position == new Vector3(0f, -7f, 0f), 5f), Kit.Show());
            }
        }
        Assert.True(Kit.WaitFor("PostGamePanel"), Kit.Show());
        var celebration = Player.Find("GameCanvas/PostGamePanel1/Celebration");
        // The frame check runs only when the celebration object is active. In that case its sprite
        // must change within 0.25 s.
        if (celebration.activeInHierarchy)
        {   // the animated post-game panel plays its frames
            var img = celebration.GetComponent<UnityEngine.UI.Image>();
            var first = img.sprite;
            Player.Advance(0.25f);
            Assert.NotSame(first, img.sprite);
        }
        Assert.True(Kit.WaitFor("ContinueButton: interactable", 10f), Kit.Show());
        Player.Advance(0.1f);
        // Hovering Continue scales it to 1.10 within 0.3 s. The score line starts with red's 3.
        Kit.Run("pointer enter GameOverCanvas/Panel/ContinueButton");
        Player.Advance(0.3f);
        Assert.Contains("ContinueButton: interactable [scale 1.10]", Kit.Show());
        show = Kit.Show();
        Assert.Contains("GameOverCanvas/Panel/Score: \"3", show);
        Kit.Run("click GameOverCanvas/Panel/ContinueButton");
        Assert.True(Kit.WaitFor("MainMenuScreen/PlayButton"), Kit.Show());
        // Returning to the menu clears the static tutorialModeEnabled flag, which would otherwise
        // carry into the next match.
        Assert.False(GameTutorialManager.tutorialModeEnabled);
    }

    [Fact]
    public void ShortDragDragOnCpuTurnAndKickoffGoalDoNothing()
    {
        StartTutorial();
        Kit.Run("drag 540 400 540 360"); // shorter than the launch min length: the puck is let go
        Player.Advance(0.5f);
        // The puck stays on its spot, no puck stays selected, and the turn is still red's.
        Assert.Equal(new Vector3(0f, -7f, 0f), Body("Pucks/RedPuck3").transform.position);
        Assert.Null(GameManager.SelectedPuck);
        Assert.Contains("WhosTurn: \"Your Turn\"", Kit.Show());

        // A 200-pixel drag shoots and passes the turn. During the CPU's turn, a drag from 340,640
        // (where RedPuck1 is hit in the hole test) leaves that puck where it was.
        Kit.Run("drag 540 400 540 200");
        Assert.True(Kit.WaitFor("WhosTurn: \"Opponent's Turn\""), Kit.Show());
        Vector3 red1 = Body("Pucks/RedPuck1").transform.position;
        Kit.Run("drag 340 640 340 440");
        Player.Advance(0.3f);
        Assert.Equal(red1, Body("Pucks/RedPuck1").transform.position);

        DriveBallIntoTopGoal(); // straight from the kickoff shot
        // A goal scored straight from the kickoff counts for nothing: the score stays 0 and
        // hitCounter is 0.
        Assert.Contains("RedSide/Score: \"0\"", Kit.Show());
        Assert.Equal(0, GameManager.instance.hitCounter);
    }

    // Job 25: the shoot prompt's cutout lets a drag in the hole reach the pitch, and stops taps elsewhere.
    [Fact]
    public void ShootPromptHoleLetsTouchesThroughOnlyInside()
    {
        StartTutorial();
        // A tap at 540,1500 lands on the overlay outside the hole. A drag from 340,640 reaches
        // InputPanel and moves RedPuck1 past y -3.9 within 0.3 s.
        Assert.Contains("hit TutorialCanvas/IntroShoot/Hole/Overlay", Kit.Run("tap 540 1500"));
        Assert.Contains("hit GameCanvas/InputPanel", Kit.Run("drag 340 640 340 440"));
        Player.Advance(0.3f);
        Assert.True(Body("Pucks/RedPuck1").transform.position.y > -3.9f, Kit.Show());
    }

    [Fact]
    public void InMatchEmotesZoomTimerFlashAndLeaveWithForfeit()
    {
        var logs = new System.Collections.Generic.List<string>();
        // Only the message text, the callback's first argument, is recorded. The list is locked on
        // every read and write.
        Application.LogCallback onLog = (c, s, t) => { lock (logs) logs.Add(c); };
        Application.logMessageReceived += onLog;
        try
        {
            StartTutorial();
            // The test dismisses the prompt, then opens the emote panel twice to pick a text emote
            // and an emoji. Each pick spawns a clone under red's emote spawn, carrying its label.
            Kit.Run("click TutorialCanvas/IntroShoot/OkButton", "click GameCanvas/EmoteButton");
            Player.Advance(0.5f);
            Kit.Run("click GameCanvas/EmotesPanel/TextEmotes/TextEmote2");
            Player.Advance(0.5f);
            Kit.Run("click GameCanvas/EmoteButton");
            Player.Advance(0.5f);
            Kit.Run("click GameCanvas/EmotesPanel/EmojiEmotes/Emoji4");
            Player.Advance(0.6f);
            string show = Kit.Show();
            Assert.Contains("Sides/EmoteSpawnRed/TextEmote(Clone)/Label: \"Nice shot!\"", show);
            Assert.Contains("Sides/EmoteSpawnRed/Emoji4(Clone)/Label: \"<3\"", show);

            // Aiming pulls the camera out; letting go bounces it back.
            Kit.Run("pointer down GameCanvas/InputPanel 340 640", "pointer drag GameCanvas/InputPanel 340 500", "pointer drag GameCanvas/InputPanel 340 300");
            Player.Advance(0.5f);
            Assert.True(Camera.main.orthographicSize > 12.5f, Camera.main.orthographicSize.ToString());
            Kit.Run("pointer up GameCanvas/InputPanel 340 640"); // released on the puck: too short to shoot
            Player.Advance(1f);
            // Once released, the camera size settles back to 12, compared to one decimal place.
            Assert.Equal(12f, Camera.main.orthographicSize, 1);

            // Under 5 s the timer flashes red and beeps each second.
            Assert.True(Player.RunUntil(() => GameManager.instance.turnTimerCounter > 7f, 10f));
            // By then the timer colour is no longer white, and at least five log messages mention
            // timerBeepClip.
            Assert.NotEqual(Color.white, GameManager.instance.redTimerGroup.overrideColor);
            lock (logs) Assert.True(logs.Count(l => l.Contains("timerBeepClip")) >= 5, string.Join("\n", logs));

            // Leaving asks first. No keeps the match running; Yes ends it as a forfeit won by Blue
            // and returns to the menu. GameManager may already be destroyed at that point, which
            // the null check allows.
            Kit.Run("click GameCanvas/LeaveButton");
            Assert.True(Kit.WaitFor("MessageBox/Title: \"Forfeit match?\""), Kit.Show());
            Kit.Run("click MessageBoxDialog/MessageBox/NoButton");
            Player.Advance(1f);
            Assert.False(GameManager.instance.isGameEnded);
            Kit.Run("click GameCanvas/LeaveButton");
            Player.Advance(0.5f);
            Kit.Run("click MessageBoxDialog/MessageBox/YesButton");
            Assert.True(Player.RunUntil(() => GameManager.instance == null || GameManager.instance.isGameEnded, 2f));
            Assert.Equal(Team.Blue, GameManager.MatchWinningTeam);
            Assert.True(GameManager.MatchEndedByForfeit);
            Assert.True(Kit.WaitFor("MainMenuScreen/PlayButton"), Kit.Show());
        }
        finally { Application.logMessageReceived -= onLog; }
    }

    [Fact]
    public void ThirdPlayerInTheMatchLeavesToMenu()
    {
        StartTutorial();
        // After two extra joins the player sees that the match is full, is sent back to the menu,
        // and the server is no longer active.
        Kit.Run("join", "join");
        Assert.True(Kit.WaitFor("MessageBox/Message: \"This match is already full.\""), Kit.Show());
        Assert.True(Kit.WaitFor("MainMenuScreen/PlayButton"), Kit.Show());
        Assert.False(NetworkServer.active);
    }

    [Fact]
    public void BlueSeesFlippedCameraAndSides()
    {
        Kit.Boot();
        Kit.SignUp();
        try
        {
            // PrepareLaunch sets the session statics with blue as the local team before LoadLevel
            // opens the Game scene.
            GameTutorialManager.PrepareLaunch(new MatchmadePlayer { Name = "me" }, GameTutorialManager.CreateCpuOpponent(), Team.Blue);
            LevelLoadManager.LoadLevel("Game");
            Assert.True(Kit.WaitFor("IntroShoot/OkButton: interactable"), Kit.Show());
            // Both Sides and BlueSide inside it have a negative y scale.
            Assert.True(Player.Find("GameCanvas/Sides").transform.localScale.y < 0f);
            Assert.True(Player.Find("GameCanvas/Sides/BlueSide").transform.localScale.y < 0f);
            Assert.Contains("BluePuck1: world (2.50, 4.00) screen (340, 640)", Kit.Show()); // blue's pucks at the bottom
        }
        finally { GameManager.ClearMatchSession(); }
    }

    // The opponent never comes, then both sides let their turns run out.
    [Fact]
    public void WaitingPanelTimeoutKickWarningAndSkipForfeit()
    {
        // The -batchmode boot runs as a dedicated server with reporting configured to 0. Red and
        // blue then join as remote clients.
        Kit.Boot(null, "-batchmode");
        GameManager.ConfigureDedicatedMatchReporting(0);
        Assert.True(Player.RunUntil(() => NetworkServer.active, 2f));
        Assert.Contains("WaitingForOpponentPanel/Text: \"Waiting for opponent", Kit.Show());
        Kit.Run("join red");
        // With only red joined, the timeout panel appears after 15.5 s. Once blue joins, no
        // ForOpponentPanel remains in the dump.
        Player.Advance(15.5f);
        Assert.Contains("TimeoutForOpponentPanel/Text", Kit.Show());
        Kit.Run("join blue");
        Player.Advance(1f);
        Assert.DoesNotContain("ForOpponentPanel", Kit.Show());
        Player.Advance(10.5f); // red skips: blue gets the turn
        Assert.Equal(Team.Blue, GameManager.instance.SelectedTeam);
        Assert.DoesNotContain("KickWarning", Kit.Show());
        Player.Advance(10.5f); // blue skips: red, one skip behind, is warned
        Assert.Contains("KickWarning/Text: \"Play your turn or you forfeit!\"", Kit.Show());
        var blink = Player.Find("GameCanvas/KickWarning").GetComponent<UnityEngine.UI.Image>();
        float a = blink.color.a;
        Player.Advance(0.25f);
        // The warning image's alpha must change within 0.25 s, compared to two decimal places.
        Assert.NotEqual(a, blink.color.a, 2);
        // Red's second missed turn ends the match as a forfeit won by Blue.
        Player.Advance(10.5f);
        Assert.True(GameManager.instance.isGameEnded);
        Assert.Equal(Team.Blue, GameManager.MatchWinningTeam);
        Assert.True(GameManager.MatchEndedByForfeit);
    }

    // Job 26 where the Game scene places them: loading dots, spinner, hidden dev window, version label.
    [Fact]
    public void GameScenePartsAnimate()
    {
        Kit.Boot(null, "-batchmode");
        GameManager.ConfigureDedicatedMatchReporting(0);
        Assert.True(Player.RunUntil(() => NetworkServer.active, 2f));
        // After 1.1 s the spinner has rotated and the text shows a single dot.
        var spinner = Player.Find("GameCanvas/WaitingForOpponentPanel/Spinner").transform;
        Quaternion r = spinner.rotation;
        Player.Advance(1.1f);
        string show = Kit.Show();
        Assert.Contains("WaitingForOpponentPanel/Text: \"Waiting for opponent.\"", show);
        Assert.NotEqual(r, spinner.rotation);
        // The dev window stays hidden until its button is pressed, and the version label reads "v
        // 1.0".
        Assert.DoesNotContain("DevSettings/Window", show);
        Assert.Contains("StatCanvas/Version: \"v 1.0\"", show);
    }

    [Fact]
    public void ReplayWrittenAtMatchEndNextToTheLogs()
    {
        // One shot, the CPU's reply and one goal, then a forfeit, so the match ends and the replay
        // is written.
        string dir = StartTutorial();
        Kit.Run("drag 540 400 540 200");
        Assert.True(Kit.WaitFor("WhosTurn: \"Opponent's Turn\""), Kit.Show());
        Player.Advance(0.5f);
        DriveBallIntoTopGoal();
        Kit.Run("click GameCanvas/LeaveButton");
        Player.Advance(0.5f);
        Kit.Run("click MessageBoxDialog/MessageBox/YesButton");
        Assert.True(Kit.WaitFor("MainMenuScreen/PlayButton"), Kit.Show());

        // The practice replay sits beside this match's log file, with the same name.
        string log = Logger.instance.LogFilePath;
        // The log lies under the boot directory's logs folder. The replay is the same path with a
        // .json extension.
        Assert.Equal(Path.Combine(dir, "logs"), Path.GetDirectoryName(log));
        Assert.True(File.Exists(log));
        var replay = JsonUtility.FromJson<ReplayFile>(File.ReadAllText(Path.ChangeExtension(log, ".json")));
        Assert.True(replay.isPractice);
        // Seven entities: six pucks and one ball. Every frame holds one x value per entity, so
        // frames line up with the entity list. The events include a goal with a team and a hit.
        Assert.Equal(7, replay.entities.Length);
        Assert.Equal(1, replay.entities.Count(e => e.type == "ball"));
        Assert.True(replay.frames.Length > 50);
        Assert.All(replay.frames, f => Assert.Equal(7, f.x.Length));
        Assert.Contains(replay.events, e => e.type == "goal" && e.team != "");
        Assert.Contains(replay.events, e => e.type == "hit");
    }

    [Fact]
    public void DevSettingsRowsWriteIntoTheGameManager()
    {
        StartTutorial();
        // Rows follow Content order, with the sixth titled Puck Drag. Typed values land in
        // puckForce, puckDragClampMax, puckDragMinClamp and ballMoveTime, then in every puck's
        // mass and linear damping. Close hides the window.
        Kit.Run("click TutorialCanvas/IntroShoot/OkButton", "click GameCanvas/DevSettings/DevButton");
        Assert.True(Kit.WaitFor("Content/DevOptionItem(Clone)[5]/Title: \"Puck Drag\""), Kit.Show());
        string row = "type GameCanvas/DevSettings/Window/Content/DevOptionItem(Clone)";
        Kit.Run(row + "/Value 60", row + "[1]/Value 7", row + "[2]/Value 0.5", row + "[3]/Value 4", row + "[4]/Value 12", row + "[5]/Value 2.5",
            "click GameCanvas/DevSettings/Window/CloseButton");
        var gm = GameManager.instance;
        Assert.Equal((60f, 7f, 0.5f, 4f), (gm.puckForce, gm.puckDragClampMax, gm.puckDragMinClamp, gm.ballMoveTime));
        Assert.All(gm.pucks, p => Assert.Equal((12f, 2.5f), (p.rb.mass, p.rb.linearDamping)));
        Assert.DoesNotContain("DevSettings/Window", Kit.Show());
    }
}
