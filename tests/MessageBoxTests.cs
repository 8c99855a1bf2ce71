/*
 * Checks the shared message box dialog. Short messages use a basic box closed by a tap anywhere,
 * longer ones a titled box with OK only, and questions a Yes/No box whose answer drives the
 * caller. Dispose logs out after every test, so LoginManager's statics start empty each time.
 */
using System;
using UnityEngine;
using Xunit;

public class MessageBoxTests : IDisposable
{
    // Leaves no session in LoginManager's statics for the next test.
    public void Dispose() => LoginManager.Logout();

    [Fact]
    public void OneLineBoxClosesOnTapAndTitledBoxOnOk()
    {
        Kit.Boot();
        Assert.True(Kit.WaitFor("LoginButton: interactable"), Kit.Show());
        Kit.Run("click Canvas/LoginPanel/LoginButton");
        // Empty fields give the one-line box. A tap at 540,960, half a second later, closes it.
        Assert.True(Kit.WaitFor("BasicMessageBox/Text: \"Please fill in all fields\""), Kit.Show());
        Player.Advance(0.5f);
        Kit.Run("tap 540 960");
        Player.Advance(0.5f);
        Assert.DoesNotContain("BasicMessageBox", Kit.Show());

        // Longer than 36 characters: titled "Error", with OK only.
        Kit.Run("type Canvas/LoginPanel/UsernameInput ab", "type Canvas/LoginPanel/PasswordInput password123",
            "click Canvas/LoginPanel/LoginButton");
        // A too-short username gives the longer message, so the box has the Error title and only
        // an OK button.
        Assert.True(Kit.WaitFor("MessageBox/Title: \"Error\""), Kit.Show());
        string shown = Kit.Show();
        Assert.Contains("MessageBox/Message: \"Username must be between 3 and 16 characters\"", shown);
        Assert.Contains("MessageBox/OkButton", shown);
        Assert.DoesNotContain("YesButton", shown);
        Kit.Run("click MessageBoxDialog/MessageBox/OkButton");
        Player.Advance(0.5f);
        Assert.DoesNotContain("MessageBoxDialog/MessageBox", Kit.Show());
    }

    [Fact]
    public void QuestionGivesItsAnswerAndTheBoxIsKeptAcrossScenes()
    {
        Kit.Boot();
        // The instance taken before sign-up is compared after logout changes scene. This shows the
        // dialog survives scene loads and that no second copy is made.
        var dialog = MessageBoxDialog.instance;
        Kit.SignUp();
        Player.Advance(0.5f);
        Kit.Run("click Canvas/MainMenuScreen/SettingsButton", "click Canvas/SettingsScreen/LogoutButton");
        Assert.True(Kit.WaitFor("MessageBox/Title: \"Log out?\""), Kit.Show());
        string shown = Kit.Show();
        Assert.Contains("MessageBox/YesButton", shown);
        Assert.Contains("MessageBox/NoButton", shown);
        Assert.DoesNotContain("OkButton", shown);

        Kit.Run("click MessageBoxDialog/MessageBox/NoButton");
        Player.Advance(1f);
        shown = Kit.Show();
        Assert.DoesNotContain("Log out?", shown);
        Assert.Contains("SettingsScreen/LogoutButton", shown);
        // No keeps the token non-empty. Yes clears it to "" and returns to login.
        Assert.NotEqual("", LoginManager.AuthToken);

        Kit.Run("click Canvas/SettingsScreen/LogoutButton");
        Assert.True(Kit.WaitFor("MessageBox/YesButton"), Kit.Show());
        Kit.Run("click MessageBoxDialog/MessageBox/YesButton");
        Assert.True(Kit.WaitFor("LoginButton: interactable"), Kit.Show());
        Assert.Equal("", LoginManager.AuthToken);
        Assert.Same(dialog, MessageBoxDialog.instance);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<MessageBoxDialog>());
    }
}
