/*
 * Builds the whole Game scene in code. It sets up an orthographic camera, a walled pitch with a
 * net box and a goal trigger at each end, a ball and six pucks with 2D physics, the networked
 * GameManager, AI bot and emote relay, and three canvases: the match HUD, the tutorial and the
 * game-over screen. SceneKit helpers (Go, Ui, AddText, AddPanel, AddButton) create each object,
 * and the builders store the made parts straight into the fields of GameManager, GameCanvas and
 * the other components. A shared flip list gathers the pitch art and HUD groups for
 * TeamSpecificEffects.flipY. Every root goes through Placeholders.Fill at the end.
 */
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static SceneKit;

/// <summary>
/// The match: the pitch (fieldSize wide, twice as long, centred on the origin; red defends the
/// bottom and scores at the top), pucks, ball, goals and walls in world units, and the match
/// screens in screen pixels.
/// </summary>
public static class GameScene
{
    public const string Name = "Game";

    const float Field = 10f;            // GameManager.fieldSize
    /// <summary>
    /// HalfW 5 and HalfL 10, so the playing area spans x -5..5 and y -10..10.
    /// </summary>
    const float HalfW = Field * 0.5f, HalfL = Field;
    /// <summary>
    /// The goal mouth spans x -1.5..1.5 at each end.
    /// </summary>
    const float GoalHalfWidth = 1.5f;
    const float CameraSize = 12f;       // half the visible height: the pitch and the goal mouths
    const float PuckRadius = 0.5f, PuckMass = 5f, PuckDrag = 1.5f;
    const float BallRadius = 0.35f, BallMass = 1f;

    public static void Build()
    {
        // Filled here with the pitch art and by BuildGameCanvas with the HUD groups, then handed
        // to TeamSpecificEffects once both are done.
        var flip = new List<Transform>();
        // One bouncy material shared by every wall, the ball and all pucks.
        var bounce = new PhysicsMaterial2D { bounciness = 0.8f };
        // Walls go on this layer, and the ball's wallLayerMask is built from the same index.
        int wallLayer = LayerMask.NameToLayer("Wall");

        var camGo = Go("Main Camera", null, 0f, 0f);
        // At z -10, looking along +z, the camera sees the pitch at z 0; the ortho size of 12 shows
        // y -12..12, past the nets' inner end at 11.8.
        camGo.transform.position = new Vector3(0f, 0f, -10f);
        camGo.tag = "MainCamera";
        var cam = camGo.AddComponent<Camera>();
        cam.orthographic = true;
        cam.orthographicSize = CameraSize;
        var effects = camGo.AddComponent<CameraEffects>();
        // Bounds for CameraEffects: 12, and 12 × 1.25 = 15.
        Set(effects, "minFov", CameraSize);
        Set(effects, "maxFov", CameraSize * 1.25f);

        // Pitch: side walls, goal lines with the mouths open, and a net behind each goal.
        var pitch = Go("Pitch");
        flip.Add(Go("PitchArt", pitch.transform).transform);
        void Wall(string name, float x, float y, float w, float h)
        {
            var go = Go(name, pitch.transform, x, y);
            go.tag = "wall";
            go.layer = wallLayer;
            var box = go.AddComponent<BoxCollider2D>();
            box.size = new Vector2(w, h);
            box.sharedMaterial = bounce;
        }
        // lineW = 5 + 1 - 1.5 = 4.5 and lineX = 1.5 + 2.25 = 3.75, so each goal-line piece covers
        // x 1.5..6: it leaves the mouth open and reaches the side wall's outer edge.
        float lineW = HalfW + 1f - GoalHalfWidth, lineX = GoalHalfWidth + lineW * 0.5f;
        // Side walls are 1 thick at x ±5.5, so their inner faces sit at ±5; the height 2 × 10 + 2
        // = 22 covers the corners out to y ±11.
        Wall("LeftWall", -HalfW - 0.5f, 0f, 1f, 2f * HalfL + 2f);
        Wall("RightWall", HalfW + 0.5f, 0f, 1f, 2f * HalfL + 2f);
        // Goal-line walls centre at y ±10.5, so their inner faces sit on y ±10.
        Wall("TopLeftWall", -lineX, HalfL + 0.5f, lineW, 1f);
        Wall("TopRightWall", lineX, HalfL + 0.5f, lineW, 1f);
        Wall("BottomLeftWall", -lineX, -HalfL - 0.5f, lineW, 1f);
        Wall("BottomRightWall", lineX, -HalfL - 0.5f, lineW, 1f);
        foreach (float s in new[] { 1f, -1f })
        {
            string end = s > 0 ? "Top" : "Bottom";
            // Net sides at x ±2 (inner faces ±1.5) span y 10..11.8, and the back wall at y ±12.3
            // is 5 wide with its face at 11.8, which closes the box behind each mouth.
            Wall(end + "NetLeft", -GoalHalfWidth - 0.5f, s * (HalfL + 0.9f), 1f, 1.8f);
            Wall(end + "NetRight", GoalHalfWidth + 0.5f, s * (HalfL + 0.9f), 1f, 1.8f);
            Wall(end + "NetBack", 0f, s * (HalfL + 2.3f), 2f * GoalHalfWidth + 2f, 1f);
        }

        // Each goal belongs to the team that scores in it.
        var redEffect = MakeGoal(pitch.transform, "RedGoal", Team.Red, 1f);
        // Red's trigger is built at the top (side 1) and blue's at the bottom (-1), the ends each
        // team shoots at.
        var blueEffect = MakeGoal(pitch.transform, "BlueGoal", Team.Blue, -1f);

        var ballGo = Go("Ball");
        ballGo.tag = "Player";
        // Drag 0: the ball loses speed only through collisions, while pucks get 1.5.
        var ballBody = Body(ballGo, BallMass, 0f, BallRadius, bounce);
        var ball = ballGo.AddComponent<Ball>();
        ball.rb = ballBody;
        // One bit at the wall layer's index; layer 8, for example, gives 256.
        ball.wallLayerMask = 1 << wallLayer;
        ballGo.AddComponent<NetworkIdentity>();

        var pucks = Go("Pucks");
        // Red's spots are in the bottom half; blue's are the same spots mirrored through the
        // origin, so (-2.5, -4) becomes (2.5, 4) and (0, -7) becomes (0, 7).
        float[,] spots = { { -2.5f, -4f }, { 2.5f, -4f }, { 0f, -7f } };
        for (int i = 0; i < 3; i++)
        {
            MakePuck(pucks.transform, "RedPuck" + (i + 1), Team.Red, spots[i, 0], spots[i, 1], bounce);
            MakePuck(pucks.transform, "BluePuck" + (i + 1), Team.Blue, -spots[i, 0], -spots[i, 1], bounce);
        }

        var gmGo = new GameObject("GameManager");
        gmGo.AddComponent<NetworkIdentity>();
        var gm = gmGo.AddComponent<GameManager>();
        // Kept equal to the Field constant that sized the walls.
        gm.fieldSize = Field;
        gm.ball = ballBody;
        gm.redGoalEffects = new[] { redEffect };
        gm.blueGoalEffects = new[] { blueEffect };

        var aiGo = new GameObject("AiBot");
        aiGo.AddComponent<NetworkIdentity>();
        var ai = aiGo.AddComponent<AiBotController>();
        // The CPU's wait and its three previews fit in one turn of GameManager.turnTimer (10 s).
        ai.aiTurnDelay = 1.5f;
        ai.trajectoryPreviewDuration = 1f;

        var textEmotePrefab = BuildTextEmotePrefab();
        var canvas = BuildGameCanvas(gm, textEmotePrefab, flip);

        var emotesGo = new GameObject("NetEmotes");
        emotesGo.AddComponent<NetworkIdentity>();
        var netEmotes = emotesGo.AddComponent<NetEmotes>();
        netEmotes.textEmotePrefab = textEmotePrefab;
        // The emote parent is a 10×10 anchor at y 300 on the game canvas.
        netEmotes.textEmotesParent = Ui(canvas, "NetEmotesParent", 0f, 300f, 10f, 10f);

        var tse = new GameObject("TeamSpecificEffects").AddComponent<TeamSpecificEffects>();
        // By now the list holds PitchArt, Sides, both team bands and both emote spawn points.
        tse.flipY = flip.ToArray();

        var tutorial = BuildTutorialCanvas(ai);
        var gameOver = BuildGameOverCanvas();

        foreach (var root in new[] { camGo, pitch, ballGo, pucks, gmGo, aiGo, canvas.gameObject, emotesGo, tse.gameObject, tutorial, gameOver })
            Placeholders.Fill(root);
    }

    /// <summary>
    /// Drag goes into linearDamping; the circle collider takes the radius and the shared material,
    /// and the body is returned for the caller to store.
    /// </summary>
    static Rigidbody2D Body(GameObject go, float mass, float drag, float radius, PhysicsMaterial2D material)
    {
        var rb = go.AddComponent<Rigidbody2D>();
        rb.mass = mass;
        rb.linearDamping = drag;
        var col = go.AddComponent<CircleCollider2D>();
        col.radius = radius;
        col.sharedMaterial = material;
        return rb;
    }

    /// <summary>A goal trigger past the goal line at the top (side 1) or bottom (-1); returns its effect.</summary>
    static ParticleSystem MakeGoal(Transform parent, string name, Team team, float side)
    {
        // Centred at y ±11.15 with height 1.3, the trigger spans 10.5..11.8 inside the net, so the
        // ball (radius 0.35) first touches it once its centre passes about 10.15.
        var go = Go(name, parent, 0f, side * (HalfL + 1.15f));
        var box = go.AddComponent<BoxCollider2D>();
        box.size = new Vector2(2f * GoalHalfWidth, 1.3f);
        box.isTrigger = true;
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Goal>().team = team;
        // The particle system is a child of the goal and is returned for GameManager's goal-effect
        // arrays.
        return Go("GoalEffect", go.transform).AddComponent<ParticleSystem>();
    }

    static void MakePuck(Transform parent, string name, Team team, float x, float y, PhysicsMaterial2D material)
    {
        var go = Go(name, parent, x, y);
        go.tag = "Puck";
        var body = Body(go, PuckMass, PuckDrag, PuckRadius, material);
        go.AddComponent<NetworkIdentity>();
        var puck = go.AddComponent<Puck>();
        puck.rb = body;
        puck.team = team;
        // Marker objects are children, so they follow the puck as it moves.
        puck.redTeamMarker = Go("RedMarker", go.transform);
        puck.blueTeamMarker = Go("BlueMarker", go.transform);
        puck.selectedMarker = Go("SelectedMarker", go.transform).transform;
        puck.markerRotateSpeed = 90f;
        puck.markerBounceIntensity = 0.1f;
        puck.markerBounceSpeed = 4f;
        // The aim line is drawn in the puck's local space, from its centre to the pointer.
        var line = Go("AimLine", go.transform).AddComponent<LineRenderer>();
        line.useWorldSpace = false;
        line.startWidth = line.endWidth = 0.1f;
        // The aim line starts hidden.
        line.enabled = false;
        puck.lineRenderer = line;
    }

    /// <summary>The floating text emote: a label on a button-like chip (the copy drops its button).</summary>
    static GameObject BuildTextEmotePrefab()
    {
        // A 360×100 chip with a white image and a 340×90 label inside it.
        var prefab = Prefab.Create("TextEmote");
        var rt = (RectTransform)prefab.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(360f, 100f);
        Img(rt, Color.white);
        prefab.AddComponent<Button>();
        AddText(rt, "Label", "", 0f, 0f, 340f, 90f);
        Placeholders.Fill(prefab);
        return prefab;
    }

    static RectTransform BuildGameCanvas(GameManager gm, GameObject textEmotePrefab, List<Transform> flip)
    {
        var canvas = RootCanvas("GameCanvas");
        // The GameCanvas fields are filled as each part below is made.
        var gc = canvas.gameObject.AddComponent<GameCanvas>();

        // The pitch input: one transparent image over the whole screen, under everything else.
        var input = AddImage(canvas, "InputPanel", 0f, 0f, 1080f, 1920f, new Color(0f, 0f, 0f, 0f), true);
        // The EventTrigger on this full-screen image is what GameCanvas gets as the pitch input.
        gc.gameInputPanel = input.gameObject.AddComponent<EventTrigger>();

        // Each team's side: red at the bottom, blue at the top; for blue the whole group is flipped
        // and each part flipped back, so the sides swap and stay upright.
        var sides = Ui(canvas, "Sides", 0f, 0f, 1080f, 1920f);
        flip.Add(sides);
        // At y ±880 on a 1920-tall canvas, each 160-tall band ends at ±960, the screen edge.
        TeamSide(sides, "RedSide", -880f, flip, out gc.redName, out gm.redScoreText, out gc.redTurnTimer, out gc.redTurnTimerRound, out gm.redTimerGroup);
        TeamSide(sides, "BlueSide", 880f, flip, out gc.blueName, out gm.blueScoreText, out gc.blueTurnTimer, out gc.blueTurnTimerRound, out gm.blueTimerGroup);
        // The spawn points at y ±600 sit in the Sides group and are flipped back like the bands.
        gc.EmoteSpawnRed = Ui(sides, "EmoteSpawnRed", 0f, -600f, 10f, 10f);
        gc.EmoteSpawnBlue = Ui(sides, "EmoteSpawnBlue", 0f, 600f, 10f, 10f);
        flip.Add(gc.EmoteSpawnRed);
        flip.Add(gc.EmoteSpawnBlue);

        // At y -790 the bar sits just above red's band, which spans -960..-800.
        gc.turnTimerSliderTransform = AddImage(canvas, "TurnTimerBar", 0f, -790f, 1000f, 16f, Color.white);
        gc.txtWhosTurn = AddText(canvas, "WhosTurn", "", 0f, 740f, 600f);
        // The shadow sits 4 px right and 4 px down of WhosTurn and copies its text through
        // CopyTextTMP.
        AddText(canvas, "WhosTurnShadow", "", 4f, 736f, 600f).gameObject.AddComponent<CopyTextTMP>().origin = gc.txtWhosTurn;
        gc.txtRcPrize = AddText(canvas, "RcPrize", "", -400f, 800f, 260f, 60f);
        gc.txtMatchNumber = AddText(canvas, "MatchNumber", "", 400f, 800f, 260f, 60f);

        var waiting = AddPanel(canvas, "WaitingForOpponentPanel", 0f, 0f, 900f, 300f, true, Dim);
        gc.waitingForOpponentPanel = waiting.gameObject;
        AddText(waiting, "Text", "Waiting for opponent", 0f, 50f, 860f).gameObject.AddComponent<LoadingTextTMP>().baseText = "Waiting for opponent";
        var spinner = AddImage(waiting, "Spinner", 0f, -80f, 80f, 80f, Color.white).gameObject.AddComponent<RotateAround>();
        spinner.axis = Vector3.forward;
        spinner.speed = 180f;

        var timeout = AddPanel(canvas, "TimeoutForOpponentPanel", 0f, -260f, 900f, 200f, false, Dim);
        gc.timeoutForOpponentPanel = timeout.gameObject;
        AddText(timeout, "Text", "Your opponent has not joined. You may leave the match.", 0f, 0f, 860f, 180f);

        var kick = AddPanel(canvas, "KickWarning", 0f, -300f, 900f, 160f, false);
        // The orange warning image blinks through ImageBlinker, with from set to 0.3.
        Img(kick, new Color(1f, 0.3f, 0.1f, 1f)).gameObject.AddComponent<ImageBlinker>().from = 0.3f;
        AddText(kick, "Text", "Play your turn or you forfeit!", 0f, 0f, 860f, 140f);
        gc.kickWarning = kick;

        gc.postGamePanels = new[]
        {
            PostGamePanel(canvas, "PostGamePanel1", "Good game!", true),
            PostGamePanel(canvas, "PostGamePanel2", "Match over", false),
        };

        // Emote picker: the labels of the text buttons are the messages sent; the emoji's index is
        // its child index.
        var emotes = AddPanel(canvas, "EmotesPanel", 0f, -450f, 1000f, 460f, true, Dim);
        gc.emotesPanel = emotes;
        var texts = Ui(emotes, "TextEmotes", 0f, 100f, 1000f, 200f);
        gc.textEmotesParent = texts;
        // Buttons sit at x = -375 + 250 × i: -375, -125, 125 and 375.
        string[] labels = { "GG", "Nice shot!", "Oops", "Good luck" };
        for (int i = 0; i < labels.Length; i++)
            AddButton(texts, "TextEmote" + (i + 1), labels[i], -375f + 250f * i, 0f, null, 230f, 100f);
        var emojis = Ui(emotes, "EmojiEmotes", 0f, -100f, 1000f, 200f);
        gc.emojiEmotesParent = emojis;
        string[] faces = { ":)", ":(", ":O", "<3" };
        for (int i = 0; i < faces.Length; i++)
            AddButton(emojis, "Emoji" + (i + 1), faces[i], -375f + 250f * i, 0f, null, 160f, 160f);
        gc.textEmotePrefab = textEmotePrefab;

        // Leave goes top-left; Emote goes bottom-right.
        gc.btnLeaveGame = AddButton(canvas, "LeaveButton", "Leave", -420f, 700f, null, 200f, 90f);
        gc.btnEmote = AddButton(canvas, "EmoteButton", "Emote", 420f, -700f, null, 200f, 90f);

        // Built last, so in uGUI's draw order the dev layer is drawn over the rest of the HUD.
        BuildDevSettings(canvas);
        return canvas;
    }

    static void TeamSide(Transform sides, string name, float y, List<Transform> flip, out TMP_Text playerName,
        out TMP_Text score, out TMP_Text timer, out Image round, out CanvasGroupUtils timerGroup)
    {
        // Each side is a 1080×160 band holding name, score and timer in one row.
        var side = Ui(sides, name, 0f, y, 1080f, 160f);
        flip.Add(side);
        playerName = AddText(side, "Name", "", -200f, 0f, 500f);
        score = AddText(side, "Score", "0", 120f, 0f, 120f);
        var timerRt = Ui(side, "Timer", 320f, 0f, 200f, 120f);
        timer = AddText(timerRt, "Text", "", 0f, 0f, 120f);
        round = AddImage(timerRt, "Round", 70f, 0f, 60f, 60f, Color.white);
        // The group gets the timer text and round image, so both take the override colour
        // together.
        timerGroup = timerRt.gameObject.AddComponent<CanvasGroupUtils>();
        timerGroup.graphics = new Graphic[] { timer, round };
        timerGroup.useOverrideColor = true;
    }

    static GameObject PostGamePanel(Transform canvas, string name, string title, bool animated)
    {
        var panel = AddPanel(canvas, name, 0f, 0f, 1080f, 1920f, true, Dim);
        AddText(panel, "Title", title, 0f, 200f);
        if (animated)
        {
            var frames = AddImage(panel, "Celebration", 0f, -100f, 400f, 400f, Color.white).gameObject.AddComponent<FrameAnimator>();
            // Four blank sprites serve as the frames.
            frames.sprites = new[] { new Sprite(), new Sprite(), new Sprite(), new Sprite() };
            frames.isPlaying = true;
        }
        return panel.gameObject;
    }

    /// <summary>
    /// Tuning rows made by DevSettingsPanel in its window; the window is hidden at start and the Dev
    /// button opens it.
    /// </summary>
    static void BuildDevSettings(Transform canvas)
    {
        var dev = Ui(canvas, "DevSettings", 0f, 0f, 1080f, 1920f);
        var panel = dev.gameObject.AddComponent<DevSettingsPanel>();
        var window = AddPanel(dev, "Window", 0f, 0f, 1000f, 1400f, true, Dim);
        panel.contentParent = Ui(window, "Content", 0f, 0f, 960f, 1200f);
        // Close hides the window and Dev shows it again; both only toggle the window's active
        // state.
        AddButton(window, "CloseButton", "Close", 0f, -620f, () => window.gameObject.SetActive(false), 300f, 100f);
        AddButton(dev, "DevButton", "Dev", 420f, 700f, () => window.gameObject.SetActive(true), 200f, 90f);
        var hide = dev.gameObject.AddComponent<SetActiveOnEditor>();
        // SetActiveOnEditor gets the window and an empty component list.
        hide.gameObjects = new[] { window.gameObject };
        hide.components = new Component[0];
        panel.devOptionItemPrefab = BuildDevOptionPrefab();
    }

    static DevOptionItem BuildDevOptionPrefab()
    {
        // Returned as the DevOptionItem component, so the panel holds the item rather than its
        // GameObject.
        var prefab = Prefab.Create("DevOptionItem");
        var rt = (RectTransform)prefab.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(960f, 160f);
        var item = prefab.AddComponent<DevOptionItem>();
        item.txtTitle = AddText(rt, "Title", "", 0f, 50f, 900f, 60f);
        item.inputMin = AddInput(rt, "Min", -380f, -40f, 160f, 70f);
        item.inputValue = AddInput(rt, "Value", 0f, -40f, 200f, 70f);
        item.inputMax = AddInput(rt, "Max", 380f, -40f, 160f, 70f);
        var slider = Ui(rt, "Slider", 0f, -40f, 400f, 40f);
        Img(slider, Color.white, true);
        item.slider = slider.gameObject.AddComponent<Slider>();
        // The copies sit at the first row's place: in the plainest form the rows are not laid out.
        Placeholders.Fill(prefab);
        return item;
    }

    /// <summary>
    /// The tutorial prompts. The shoot prompt darkens the screen except a hole over red's half, so
    /// a drag there reaches the pitch input behind it.
    /// </summary>
    static GameObject BuildTutorialCanvas(AiBotController ai)
    {
        var canvas = RootCanvas("TutorialCanvas", 100);
        // The tutorial manager gets the AI controller built earlier in Build.
        var tm = canvas.gameObject.AddComponent<GameTutorialManager>();
        tm.aiController = ai;

        var shoot = Ui(canvas, "IntroShoot", 0f, 0f, 1080f, 1920f);
        tm.intro_shoot = shoot.gameObject.AddComponent<CanvasGroup>();
        // The hole is 1080×800 centred at y -400, covering y -800..0: red's half above its team
        // band.
        var hole = Ui(shoot, "Hole", 0f, -400f, 1080f, 800f);
        Img(hole, Color.white, true);
        hole.gameObject.AddComponent<Mask>();
        // The overlay's local y 400 cancels the hole's -400, so the full-screen overlay stays
        // centred on the screen while being a child of the masked hole.
        var overlayRt = Ui(hole, "Overlay", 0f, 400f, 1080f, 1920f);
        var overlay = overlayRt.gameObject.AddComponent<CutoutMaskUI>();
        overlay.color = Dim;
        overlay.raycastTarget = true;
        Need<CutoutMaskUISettings>(overlayRt.gameObject);
        AddText(shoot, "Text", "Your turn: drag back from one of your pucks and let go to shoot", 0f, 600f, 1000f, 200f);
        AddButton(shoot, "OkButton", "Got it", 0f, 350f, null, 400f);

        // The goal prompt is a separate dimmed panel; each prompt has its own CanvasGroup on the
        // manager.
        var goal = AddPanel(canvas, "IntroGoal", 0f, 300f, 1000f, 500f, true, Dim);
        tm.intro_goal = goal.gameObject.AddComponent<CanvasGroup>();
        AddText(goal, "Text", "Score in the goal at the top. First to 3 goals wins!", 0f, 100f, 960f, 200f);
        AddButton(goal, "OkButton", "Got it", 0f, -130f, null, 400f);
        return canvas.gameObject;
    }

    static GameObject BuildGameOverCanvas()
    {
        var canvas = RootCanvas("GameOverCanvas", 200);
        var over = canvas.gameObject.AddComponent<GameOverCanvas>();
        // One full-screen dimmed panel holds the title, score, both rewards and the continue
        // button.
        var panel = AddPanel(canvas, "Panel", 0f, 0f, 1080f, 1920f, true, Dim);
        over.panel = panel.gameObject;
        over.txtTitle = AddText(panel, "Title", "", 0f, 400f);
        over.txtScore = AddText(panel, "Score", "", 0f, 250f);
        over.txtCcReward = AddText(panel, "CcReward", "", 0f, 100f);
        over.txtRcReward = AddText(panel, "RcReward", "", 0f, 0f);
        over.btnContinue = AddButton(panel, "ContinueButton", "Continue", 0f, -300f);
        Need<EventTrigger>(over.btnContinue.gameObject);
        // The continue button also gets an EventTrigger and ScaleOnHover.
        over.btnContinue.gameObject.AddComponent<ScaleOnHover>();
        return canvas.gameObject;
    }
}
