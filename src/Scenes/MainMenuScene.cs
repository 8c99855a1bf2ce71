/*
 * Builds the main menu scene in code. It makes one manager object carrying MainMenuManager,
 * ProfileInfoFetcher and SceneManagerUIHelper, and one canvas holding a stats strip and five
 * full-size screens. Build creates each screen in turn and hands its parts to the manager, either
 * by assigning the manager's fields directly or through Set. It wires the navigation buttons to
 * the manager's Show methods, and Quit and Reload to the helper. Build calls Toggle to assemble
 * the sound and music switches and BuildCarousel to assemble the game-modes cards.
 * Placeholders.Fill runs last on both roots, after every object and reference exists.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static SceneKit;

/// <summary>
/// The main menu: balances on top, and the main, game modes, buy, withdrawal and settings screens,
/// one shown at a time.
/// </summary>
public static class MainMenuScene
{
    /// <summary>
    /// Reload passes this to the helper's LoadScene, so it has to be the name this scene is loaded
    /// under.
    /// </summary>
    public const string Name = "MainMenu";

    /// <summary>
    /// Builds everything under new roots and returns nothing; each call creates a new manager
    /// object, so calling it twice gives two managers.
    /// </summary>
    public static void Build()
    {
        var managerGo = new GameObject("MainMenuManager");
        // The new object is active, so any Awake on these components runs inside AddComponent,
        // before profileInfoFetcher and the references below are assigned; only Start and later
        // callbacks can rely on them.
        var mm = managerGo.AddComponent<MainMenuManager>();
        mm.profileInfoFetcher = managerGo.AddComponent<ProfileInfoFetcher>();
        var helper = managerGo.AddComponent<SceneManagerUIHelper>();

        var canvas = RootCanvas("Canvas");

        // MainMenuManager hides and shows the stats panel together with its parent.
        var topInfo = AddPanel(canvas, "TopInfo", 0f, 820f, 1080f, 280f);
        var stats = AddPanel(topInfo, "StatsPanel", 0f, 0f, 1080f, 280f);
        // statsPanel, usernameText, ccText and rcText are named by a string passed to Set, not by
        // a field access like mainMenuScreen below, so renaming one of those members is not caught
        // at compile time here.
        Set(mm, "statsPanel", stats.gameObject);
        Set(mm, "usernameText", AddText(stats, "Username", "", 0f, 80f));
        Set(mm, "ccText", AddText(stats, "CC", "", -250f, -40f, 450f));
        Set(mm, "rcText", AddText(stats, "RC", "", 250f, -40f, 450f));

        var main = AddPanel(canvas, "MainMenuScreen", 0f, -100f, 1080f, 1500f);
        mm.mainMenuScreen = main.gameObject;
        // The five buttons step down 170 apart in y, from 400 to -280.
        AddButton(main, "PlayButton", "Play", 0f, 400f, mm.ShowGameModesScreen);
        AddButton(main, "BuyButton", "Buy RC", 0f, 230f, mm.ShowDummyBuyScreen);
        AddButton(main, "WithdrawalButton", "Withdraw", 0f, 60f, mm.ShowWithdrawalScreen);
        AddButton(main, "SettingsButton", "Settings", 0f, -110f, mm.ShowSettingsScreen);
        // Quit goes to the helper, not to the manager.
        AddButton(main, "QuitButton", "Quit", 0f, -280f, helper.Quit);

        // This screen and the later ones pass the trailing false that MainMenuScreen leaves out.
        // They share its position and its 1080 by 1500 size, so they stack in the same place.
        var modes = AddPanel(canvas, "GameModesScreen", 0f, -100f, 1080f, 1500f, false);
        mm.gameModesScreen = modes.gameObject;
        BuildCarousel(modes, mm);
        AddButton(modes, "BackButton", "Back", 0f, -600f, mm.ShowMainMenuScreen);

        var buy = AddPanel(canvas, "DummyBuyScreen", 0f, -100f, 1080f, 1500f, false);
        mm.dummyBuyScreen = buy.gameObject;
        AddText(buy, "Title", "Buy RC", 0f, 550f);
        // The three pack buttons are given no click handler here; they are only stored on the
        // manager.
        mm.btnBuyUsd5 = AddButton(buy, "Usd5Button", "$5", 0f, 300f);
        mm.btnBuyUsd20 = AddButton(buy, "Usd20Button", "$20", 0f, 130f);
        mm.btnBuyUsd50 = AddButton(buy, "Usd50Button", "$50", 0f, -40f);
        AddButton(buy, "BackButton", "Back", 0f, -600f, mm.ShowMainMenuScreen);

        var withdraw = AddPanel(canvas, "WithdrawalScreen", 0f, -100f, 1080f, 1500f, false);
        mm.withdrawalScreen = withdraw.gameObject;
        AddText(withdraw, "Title", "Withdraw RC", 0f, 550f);
        mm.inputCryptoAddress = AddInput(withdraw, "AddressInput", -100f, 350f, 760f);
        // Paste and Withdraw are passed null for their handler; they are reached only through the
        // fields set here.
        mm.btnPaste = AddButton(withdraw, "PasteButton", "Paste", 420f, 350f, null, 180f);
        mm.btnWithdrawal = AddButton(withdraw, "WithdrawButton", "Withdraw", 0f, 150f);
        mm.txtWithdrawStatus = AddText(withdraw, "Status", "", 0f, 0f);
        AddButton(withdraw, "BackButton", "Back", 0f, -600f, mm.ShowMainMenuScreen);

        var settings = AddPanel(canvas, "SettingsScreen", 0f, -100f, 1080f, 1500f, false);
        mm.settingsScreen = settings.gameObject;
        AddText(settings, "Title", "Settings", 0f, 650f);
        mm.txtUsername = AddText(settings, "Username", "", 0f, 540f);
        mm.txtEmail = AddText(settings, "Email", "", 0f, 450f);
        mm.txtId = AddText(settings, "Id", "", 0f, 360f);
        mm.txtAge = AddText(settings, "Days", "", 0f, 270f);
        mm.txtMatches = AddText(settings, "Matches", "", 0f, 180f);
        mm.txtWinRatio = AddText(settings, "WinRatio", "", 0f, 90f);
        mm.toggleSfx = Toggle(settings, "SoundToggle", "Sound", -80f);
        mm.toggleMusic = Toggle(settings, "MusicToggle", "Music", -230f);
        mm.btnLogout = AddButton(settings, "LogoutButton", "Log out", 0f, -400f);
        // Reload loads this same scene again through the helper. It and Back are both 500 wide and
        // sit at x -270 and 270.
        AddButton(settings, "ReloadButton", "Reload", -270f, -600f, () => helper.LoadScene(Name), 500f);
        AddButton(settings, "BackButton", "Back", 270f, -600f, mm.ShowMainMenuScreen, 500f);

        // Both Fill calls come after every component, child and reference above has been created,
        // so they see the finished manager and canvas.
        Placeholders.Fill(managerGo);
        Placeholders.Fill(canvas.gameObject);
    }

    /// <summary>
    /// Makes an ordinary button through AddButton and adds a ToggleButton to it. The ON and OFF
    /// texts are both created as children at the same spot (220, 0), 140 wide, and handed to the
    /// toggle as onVisual and offVisual.
    /// </summary>
    static ToggleButton Toggle(Transform parent, string name, string label, float y)
    {
        var b = AddButton(parent, name, label, 0f, y);
        var toggle = b.gameObject.AddComponent<ToggleButton>();
        toggle.onVisual = AddText(b.transform, "On", "ON", 220f, 0f, 140f).gameObject;
        toggle.offVisual = AddText(b.transform, "Off", "OFF", 220f, 0f, 140f).gameObject;
        return toggle;
    }

    /// <summary>
    /// Two cards, online play and the tutorial; the carousel's own image takes the swipes and taps
    /// that miss the buttons.
    /// </summary>
    static void BuildCarousel(Transform parent, MainMenuManager mm)
    {
        var rt = AddPanel(parent, "Carousel", 0f, 100f, 1080f, 1000f);
        // The colour's alpha of 0 draws nothing, yet the image still covers the whole 1080 by 1000
        // area behind the cards.
        Img(rt, new Color(1f, 1f, 1f, 0f), true);
        // The EventTrigger is in place before CardCarousel is added, so any Awake the carousel
        // runs during AddComponent already finds one.
        Need<EventTrigger>(rt.gameObject);
        var carousel = rt.gameObject.AddComponent<CardCarousel>();

        // Both cards are 640 by 900 and are placed at the same point, (0, 0); nothing here spreads
        // them apart.
        var online = AddImage(rt, "OnlineCard", 0f, 0f, 640f, 900f, new Color(0.2f, 0.4f, 0.9f, 1f)).rectTransform;
        AddText(online, "Title", "Online match", 0f, 350f, 600f);
        mm.entryFeeTxt = AddText(online, "EntryFee", "", 0f, 200f, 600f);
        mm.rcPrizeTxt = AddText(online, "RcPrize", "", 0f, 100f, 600f);
        mm.rcPlayText = AddText(online, "PlayStatus", "", 0f, -50f, 600f, 120f);
        mm.btnPlay = AddButton(online, "PlayButton", "PLAY", 0f, -300f, null, 500f);

        var tutorial = AddImage(rt, "TutorialCard", 0f, 0f, 640f, 900f, new Color(0.2f, 0.7f, 0.4f, 1f)).rectTransform;
        AddText(tutorial, "Title", "Tutorial vs CPU", 0f, 350f, 600f);
        mm.btnTutorial = AddButton(tutorial, "TutorialButton", "TUTORIAL", 0f, -300f, null, 500f);

        // The cards go to the carousel in this order, online first, with the field again named by
        // a string passed to Set.
        Set(carousel, "items", new[] { online, tutorial });
    }
}
