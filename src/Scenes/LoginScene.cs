/*
 * Builds the Login scene in code: the sign-in and register forms, the update, error and warning
 * panels, and a LoginManager whose private fields are set by name to point at those controls. It
 * then builds each object that lives across scenes (message box, level loader, audio, network
 * manager with its reconnect canvas, matchmaking lobby, stat canvas), but only while that type's
 * static instance is null. Nothing is returned; later code reaches these objects through their
 * instance fields. Placeholders.Fill runs on each built root.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SceneKit;

/// <summary>
/// Scene 0: the sign-in and register forms with the startup gate's panels, and the objects kept
/// across scenes (made only when there is none yet, so coming back here adds no copy).
/// </summary>
public static class LoginScene
{
    public const string Name = "Login";

    public static void Build()
    {
        var canvas = RootCanvas("Canvas");

        // Sign-in sits above the centre at y 450 and registration below it at y -400.
        var login = AddPanel(canvas, "LoginPanel", 0f, 450f, 1000f, 700f);
        AddText(login, "Title", "Sign in", 0f, 280f);
        var loginUser = AddInput(login, "UsernameInput", 0f, 140f);
        var loginPass = AddInput(login, "PasswordInput", 0f, 0f);
        var btnLogin = AddButton(login, "LoginButton", "Sign in", 0f, -160f);

        var register = AddPanel(canvas, "RegisterPanel", 0f, -400f, 1000f, 800f);
        AddText(register, "Title", "Create an account", 0f, 330f);
        var regUser = AddInput(register, "UsernameInput", 0f, 190f);
        var regEmail = AddInput(register, "EmailInput", 0f, 50f);
        var regPass = AddInput(register, "PasswordInput", 0f, -90f);
        var btnRegister = AddButton(register, "RegisterButton", "Register", 0f, -250f);

        // The gate's panels cover the forms; LoginManager hides them on wake.
        var update = AddPanel(canvas, "UpdatePanel", 0f, 0f, 1080f, 1920f, true, Dim);
        // All three gate panels are full screen and dimmed, and each has its message text and
        // close or action button.
        AddText(update, "Message", "A new version is available. Please update to continue.", 0f, 100f);
        var btnUpdate = AddButton(update, "UpdateButton", "Update", 0f, -100f);

        var error = AddPanel(canvas, "ErrorPanel", 0f, 0f, 1080f, 1920f, true, Dim);
        var errorText = AddText(error, "Message", "", 0f, 100f);
        var btnErrorClose = AddButton(error, "CloseButton", "Close", 0f, -100f);

        var warning = AddPanel(canvas, "WarningPanel", 0f, 0f, 1080f, 1920f, true, Dim);
        var warningText = AddText(warning, "Message", "", 0f, 100f);
        var btnWarningClose = AddButton(warning, "CloseButton", "OK", 0f, -100f);

        // Kept across scenes by itself; a newer one replaces the older when this scene loads again.
        var lm = new GameObject("LoginManager").AddComponent<LoginManager>();
        // The strings are LoginManager field names; renaming a field there means changing the
        // string here, which the compiler does not check.
        Set(lm, "usernameInputLogin", loginUser);
        Set(lm, "passwordInputLogin", loginPass);
        Set(lm, "btnLogin", btnLogin);
        Set(lm, "usernameInputRegister", regUser);
        Set(lm, "emailInputRegister", regEmail);
        Set(lm, "passwordInputRegister", regPass);
        Set(lm, "btnRegister", btnRegister);
        Set(lm, "serverUpdatePanel", update.gameObject);
        Set(lm, "btnServerUpdate", btnUpdate);
        Set(lm, "errorPanel", error.gameObject);
        Set(lm, "serverErrorMessageTxt", errorText);
        Set(lm, "btnErrorClose", btnErrorClose);
        Set(lm, "warningPanel", warning.gameObject);
        Set(lm, "serverWarningMessageTxt", warningText);
        Set(lm, "btnWarningClose", btnWarningClose);
        Placeholders.Fill(lm.gameObject);
        Placeholders.Fill(canvas.gameObject);

        // On the first load each check finds nothing and builds the object; on a return to this
        // scene the kept one is found and nothing is made.
        if (MessageBoxDialog.instance == null) BuildMessageBox();
        if (LevelLoadManager.instance == null) BuildLevelLoader();
        if (AudioManager.instance == null) Fill(new GameObject("AudioManager").AddComponent<AudioManager>());
        if (NetManager.instance == null) BuildNetManager();
        if (CupidLobby.instance == null) Fill(new GameObject("CupidLobby").AddComponent<CupidLobby>());
        if (StatCanvas.instance == null) BuildStatCanvas();
    }

    /// <summary>
    /// Short form for filling the object that holds a component.
    /// </summary>
    static void Fill(Component c) => Placeholders.Fill(c.gameObject);

    static void BuildMessageBox()
    {
        var root = RootCanvas("MessageBoxDialog", 400);
        var dialog = root.gameObject.AddComponent<MessageBoxDialog>();

        // A full-screen dimmer behind both boxes.
        dialog.dimmer = AddPanel(root, "Dimmer", 0f, 0f, 1080f, 1920f, false, Dim);

        // The one-line box is a button that closes itself. It starts shown at zero scale, so the
        // dialog finds its text on wake; the first show or hide settles it.
        var basic = Ui(root, "BasicMessageBox", 0f, 0f, 900f, 200f);
        Img(basic, Color.white, true);
        basic.gameObject.AddComponent<Button>();
        AddText(basic, "Text", "", 0f, 0f, 860f, 160f);
        basic.localScale = Vector3.zero;
        dialog.basicMessageBox = basic;

        var box = AddPanel(root, "MessageBox", 0f, 0f, 900f, 700f, false, Color.white);
        dialog.messageBox = box;
        dialog.txtTitle = AddText(box, "Title", "", 0f, 260f, 860f);
        dialog.txtMessage = AddText(box, "Message", "", 0f, 60f, 860f, 300f);
        // OK sits in the middle; Yes at x 200 and No at x -200 share its row at y -250.
        dialog.btnOk = AddButton(box, "OkButton", "OK", 0f, -250f, null, 360f);
        dialog.btnYes = AddButton(box, "YesButton", "Yes", 200f, -250f, null, 360f);
        dialog.btnNo = AddButton(box, "NoButton", "No", -200f, -250f, null, 360f);
        Placeholders.Fill(root.gameObject);
    }

    static void BuildLevelLoader()
    {
        var root = RootCanvas("LevelLoadManager", 300);
        // Starts invisible and lets clicks through: alpha 0 and no raycast blocking.
        var group = root.gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        group.blocksRaycasts = false;
        var llm = root.gameObject.AddComponent<LevelLoadManager>();

        llm.contentImage = AddImage(root, "Content", 0f, 0f, 1080f, 1920f, new Color(0.05f, 0.1f, 0.2f, 1f));
        // The content image starts with fill 0.
        llm.contentImage.fillAmount = 0f;

        var matched = AddPanel(root, "MatchmadeUI", 0f, 0f, 1080f, 1400f);
        llm.matchmadeUI = matched.gameObject;
        // p1 is the local player's row at the bottom, p2 the opponent's at the top.
        MatchRow(matched, "P1", -400f, out llm.p1_red, out llm.p1_blue, out llm.p1_icon, out llm.p1_name, out llm.p1_l10, out llm.p1_winner);
        MatchRow(matched, "P2", 400f, out llm.p2_red, out llm.p2_blue, out llm.p2_icon, out llm.p2_name, out llm.p2_l10, out llm.p2_winner);
        llm.txtMiddle = AddText(matched, "Middle", "VS", 0f, 0f);
        llm.txtRcPrize = AddText(matched, "RcPrize", "", 0f, -120f);
        Placeholders.Fill(root.gameObject);
    }

    static void MatchRow(Transform parent, string name, float y, out GameObject red, out GameObject blue,
        out Image icon, out TMP_Text txtName, out TMP_Text l10, out GameObject winner)
    {
        var row = AddPanel(parent, name, 0f, y, 1000f, 300f);
        red = AddImage(row, "Red", 0f, 0f, 1000f, 300f, new Color(0.8f, 0.1f, 0.1f, 0.6f)).gameObject;
        blue = AddImage(row, "Blue", 0f, 0f, 1000f, 300f, new Color(0.1f, 0.2f, 0.8f, 0.6f)).gameObject;
        icon = AddImage(row, "Icon", -380f, 0f, 160f, 160f, Color.white);
        txtName = AddText(row, "Name", "", 60f, 50f, 700f);
        l10 = AddText(row, "L10", "", 60f, -50f, 700f);
        winner = AddText(row, "Winner", "WINNER", 380f, 0f, 240f).gameObject;
        winner.SetActive(false);
    }

    static void BuildNetManager()
    {
        var go = new GameObject("NetManager");
        // The transport sits on the same object as the manager.
        go.AddComponent<PortTransport>();
        var nm = go.AddComponent<NetManager>();
        // The player prefab is built once, together with the manager.
        nm.playerPrefab = BuildNetPlayerPrefab();

        // The reconnect panel is shown by the manager through its canvas group only.
        var root = RootCanvas("ReconnectCanvas", 350);
        Keep(root.gameObject);
        var group = root.gameObject.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;
        var box = AddPanel(root, "ReconnectPanel", 0f, 0f, 900f, 300f);
        Img(box, Dim);
        AddText(box, "Text", "Reconnecting", 0f, 0f, 860f).gameObject.AddComponent<LoadingTextTMP>().baseText = "Reconnecting";
        // The manager gets only this canvas group, which starts hidden and click-through.
        Set(nm, "reconnectCanvasGroup", group);
        Placeholders.Fill(go);
        Placeholders.Fill(root.gameObject);
    }

    static GameObject BuildNetPlayerPrefab()
    {
        var prefab = Prefab.Create("NetPlayer");
        // Mirror needs a NetworkIdentity on any prefab it spawns.
        prefab.AddComponent<NetworkIdentity>();
        prefab.AddComponent<NetPlayer>();
        Placeholders.Fill(prefab);
        return prefab;
    }

    static void BuildStatCanvas()
    {
        var root = RootCanvas("StatCanvas", 500);
        Keep(root.gameObject);
        var stat = root.gameObject.AddComponent<StatCanvas>();
        // The version label sits near the bottom-right corner at (400, -920).
        stat.txtVersion = AddText(root, "Version", "", 400f, -920f, 240f, 60f);
        Placeholders.Fill(root.gameObject);
    }
}
