/*
 * Drives the main menu end to end through Kit and Player. Each test boots the app, signs up a
 * fresh user and waits for the loading overlay to fade before it clicks and checks text. Menu,
 * Ready and Has share one flow: Menu boots, signs up and calls Ready, and Has waits for a line in
 * Kit.Show's dump. Tests that change Kit.State's fee, prize or purchase switches put them back in
 * finally blocks, so later tests see the usual values.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MainMenuTests
{
    const string Modes = "Canvas/GameModesScreen/Carousel/";

    /// <summary>
    /// On failure the message carries the whole screen dump, so a missing line shows what was on
    /// screen instead.
    /// </summary>
    static void Has(string text) => Assert.True(Kit.WaitFor(text), "missing " + text + "\n" + Kit.Show());

    /// <summary>
    /// With name null, Kit.SignUp picks the name. The returned name is what tests match in the
    /// username labels and pass to Kit.User.
    /// </summary>
    static string Menu(string name = null)
    {
        Kit.Boot();
        name = Kit.SignUp(name);
        Ready();
        return name;
    }

    // The menu takes input once the loading overlay is gone (its settings applied).
    static void Ready() => Has("group  LevelLoadManager: alpha 0.00");

    /// <summary>
    /// Reload goes through the settings screen's reload button and waits half a second. Tests use
    /// it to make the menu fetch again after changing server-side state such as the stored RC
    /// balance.
    /// </summary>
    static void Reload() => Kit.Run("click Canvas/MainMenuScreen/SettingsButton", "click Canvas/SettingsScreen/ReloadButton", "wait 0.5");

    /// <summary>
    /// Player.Find must resolve the path and the object must carry a Button. Otherwise the call
    /// throws rather than returning false.
    /// </summary>
    static bool Interactable(string path) => Player.Find(path).GetComponent<Button>().interactable;

    [Fact]
    public void MenuShowsBalancesEntryFeeAndPrize()
    {
        // Menu figures in these expectations are a quarter of the stored ones: the fee and prize
        // that the next test restores to 10 and 18 show here as 2.5 and 4.5 RC.
        string name = Menu();
        Has("StatsPanel/Username: \"" + name + "\"");
        Has("StatsPanel/CC: \"100 CC\"");
        Has("StatsPanel/RC: \"12.5 RC\"");
        Kit.Run("click Canvas/MainMenuScreen/PlayButton");
        Has("OnlineCard/EntryFee: \"2.5 RC\"");
        Has("OnlineCard/RcPrize: \"4.5 RC\"");
    }

    [Fact]
    public void MissingFeeShowsDashesAndFallbackFeeGatesPlay()
    {
        // With fee and prize at zero the card shows dashes, yet Play is still refused against the
        // 5.0 RC balance with a fallback fee, so a zero fee does not let a player through.
        Kit.State.EntryFee = 0;
        Kit.State.RcPrize = 0;
        try
        {
            string name = Menu();
            // Stored 20 shows as "5.0 RC". The menu only reads the new balance after Reload.
            Kit.User(name).Rc = 20;
            Reload();
            Has("StatsPanel/RC: \"5.0 RC\"");
            Kit.Run("click Canvas/MainMenuScreen/PlayButton");
            Has("OnlineCard/EntryFee: \"—\"");
            Has("OnlineCard/RcPrize: \"—\"");
            Kit.Run("click " + Modes + "OnlineCard/PlayButton");
            Has("You need 5.25 RC to play");
        }
        finally
        {
            // These are restored even when an assertion fails, because Kit.State carries over into
            // the next test.
            Kit.State.EntryFee = 10;
            Kit.State.RcPrize = 18;
        }
    }

    [Fact]
    public void FailedProfileLoadDisablesPlayAndSaysWhy()
    {
        Menu();
        // Logging out after the menu has loaded makes the reloaded profile fetch fail. The card
        // then states the reason and keeps its Play button disabled.
        LoginManager.Logout();
        Reload();
        Kit.Run("click Canvas/MainMenuScreen/PlayButton", "wait 1");
        Has("OnlineCard/PlayStatus: \"Not signed in\"");
        Assert.False(Interactable(Modes + "OnlineCard/PlayButton"));
    }

    [Fact]
    public void BuyLocksButtonsFailsUnpaidAndCreditsWhenPaid()
    {
        string name = Menu();
        // While a purchase is pending, all three buy buttons are locked. They unlock within 5 s.
        // The request still logs a 200, but the stored balance stays 50 because the purchase was
        // not paid.
        Kit.Run("click Canvas/MainMenuScreen/BuyButton", "click Canvas/DummyBuyScreen/Usd5Button");
        foreach (string b in new[] { "Usd5Button", "Usd20Button", "Usd50Button" })
            Assert.False(Interactable("Canvas/DummyBuyScreen/" + b));
        Assert.True(Player.RunUntil(() => Interactable("Canvas/DummyBuyScreen/Usd50Button"), 5f));
        Assert.Contains("POST /auth/purchase-rc -> 200", Kit.State.RequestLog);
        Assert.Equal(50, Kit.User(name).Rc);
        // With PurchasesPaid set, a 20 purchase raises the shown balance from 12.5 to 32.5 RC, and
        // going back to the menu shows it. The button is unlocked again afterwards.
        Kit.State.PurchasesPaid = true;
        try
        {
            Kit.Run("click Canvas/DummyBuyScreen/Usd20Button", "click Canvas/DummyBuyScreen/BackButton");
            Has("StatsPanel/RC: \"32.5 RC\"");
            Assert.True(Interactable("Canvas/DummyBuyScreen/Usd20Button"));
        }
        finally
        {
            Kit.State.PurchasesPaid = false;
        }
    }

    [Fact]
    public void WithdrawalChecksAddressRcAndCcAndKeepsPastedAddress()
    {
        string name = Menu();
        const string Screen = "Canvas/WithdrawalScreen/";
        // An empty address is refused before any amount check.
        Kit.Run("click Canvas/MainMenuScreen/WithdrawalButton", "click " + Screen + "WithdrawButton");
        Has("BasicMessageBox/Text: \"Enter a valid wallet address to withdraw safely.\"");
        Kit.Run("click MessageBoxDialog/BasicMessageBox", "wait 0.5");
        // The pasted address is saved. After a restart with an empty clipboard, pressing Paste
        // leaves the saved address in the input rather than blanking it.
        GUIUtility.systemCopyBuffer = "0xWALLET";
        Kit.Run("click " + Screen + "PasteButton", "click " + Screen + "WithdrawButton");
        Has("AddressInput: \"0xWALLET\"");
        Has("below the minimum withdrawal amount");

        // Stored 80 is 20 RC. With that balance the next refusal comes from the CC check: the 100
        // CC shown at sign-up is below the 500 CC withdrawal cost.
        Kit.User(name).Rc = 80;
        // Booting again on the directory from GAME_DATA_PATH keeps saved data, so the menu comes
        // up without signing in again.
        Kit.Boot(DataDir());
        Has("MainMenuScreen/PlayButton");
        Ready();
        GUIUtility.systemCopyBuffer = "";
        Kit.Run("click Canvas/MainMenuScreen/WithdrawalButton", "click " + Screen + "PasteButton", "click " + Screen + "WithdrawButton");
        Has("AddressInput: \"0xWALLET\"");
        Has("Withdrawal costs 500 CC. Your CC balance is below 500 CC.");
    }

    static string DataDir() => Environment.GetEnvironmentVariable("GAME_DATA_PATH");

    [Fact]
    public void SettingsShowProfileStats()
    {
        string name = Menu();
        var me = Kit.User(name);
        var other = Kit.State.AddUser(name + "b", name + "b@example.com", "password123");
        // Created 3.5 days ago shows as 3, so only whole days count. Three wins in four settled
        // matches show as 75%.
        me.CreatedAt = DateTime.UtcNow.AddDays(-3.5);
        foreach (int winner in new[] { me.Id, other.Id, me.Id, me.Id })
        {
            var m = Kit.State.AddMatch(me.Id, other.Id, 10);
            m.Settled = true;
            m.WinnerId = winner;
        }
        Kit.Run("click Canvas/MainMenuScreen/SettingsButton");
        Has("SettingsScreen/Username: \"" + name + "\"");
        Has("SettingsScreen/Email: \"" + name + "@example.com\"");
        Has("SettingsScreen/Id: \"" + me.Id + "\"");
        Has("SettingsScreen/Days: \"3\"");
        Has("SettingsScreen/Matches: \"4\"");
        Has("SettingsScreen/WinRatio: \"75%\"");

        // A gateway's error page with a 200 still ends the fetch, as a failure.
        var fetcher = UnityEngine.Object.FindObjectOfType<ProfileInfoFetcher>();
        bool? ok = null;
        using (Kit.GatewayPage(200))
        {
            fetcher.GetPlayerProfile(me.Id, (success, error, profile) => ok = success);
            // ok stays null until the callback runs; RunUntil gives it 5 s.
            Assert.True(Player.RunUntil(() => ok.HasValue, 5f));
        }
        Assert.False(ok.Value);
    }

    [Fact]
    public void SoundAndMusicTogglesAreKeptBetweenRuns()
    {
        Menu();
        string dir = DataDir();
        // Turning music off stops the music source. That choice is read back after Kit.Boot on the
        // same directory, so music stays silent on the next run and both toggles show their saved
        // state. Turning music on again starts playback.
        Kit.Run("click Canvas/MainMenuScreen/SettingsButton", "click Canvas/SettingsScreen/MusicToggle");
        Assert.False(AudioManager.instance.musicSource.isPlaying);
        Kit.Boot(dir);
        Has("MainMenuScreen/PlayButton");
        Ready();
        Assert.False(AudioManager.instance.musicSource.isPlaying);
        Kit.Run("click Canvas/MainMenuScreen/SettingsButton", "click Canvas/SettingsScreen/SoundToggle");
        Has("toggle Canvas/SettingsScreen/MusicToggle: off");
        Has("toggle Canvas/SettingsScreen/SoundToggle: off");
        Assert.False(AudioManager.instance.IsSFXOn());
        Kit.Run("click Canvas/SettingsScreen/MusicToggle");
        Assert.True(AudioManager.instance.musicSource.isPlaying);
    }

    [Fact]
    public void LogoutAsksThenReturnsToLoginAndWipesSavedData()
    {
        Menu();
        // The typed withdrawal address is saved under MainMenu.CryptoAddress, which is why the
        // test checks that logout removes it. Answering No keeps the auth token. Yes returns to
        // login and clears the token, the address and CurrentUser.
        Kit.Run("click Canvas/MainMenuScreen/WithdrawalButton", "type Canvas/WithdrawalScreen/AddressInput 0xABC",
            "click Canvas/WithdrawalScreen/BackButton", "click Canvas/MainMenuScreen/SettingsButton",
            "click Canvas/SettingsScreen/LogoutButton");
        Has("MessageBox/Title: \"Log out?\"");
        Kit.Run("click MessageBoxDialog/MessageBox/NoButton", "wait 0.5");
        Assert.True(PlayerPrefs.HasKey("WalkInvest.AuthToken"));
        Has("SettingsScreen/LogoutButton");
        Kit.Run("click Canvas/SettingsScreen/LogoutButton", "click MessageBoxDialog/MessageBox/YesButton");
        Has("Canvas/LoginPanel/LoginButton: interactable");
        Assert.False(PlayerPrefs.HasKey("WalkInvest.AuthToken"));
        Assert.False(PlayerPrefs.HasKey("MainMenu.CryptoAddress"));
        Assert.Null(LoginManager.CurrentUser);
    }
}
