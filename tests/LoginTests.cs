/*
 * Exercises the sign-in side of the client against the backend state in Kit.State: the startup
 * gate fed by the /table_settings answers (required version, error, warning), the field checks and
 * server replies for sign-in and registration, resuming or dropping a saved token, the keepalive
 * ping and its 401 handling, and two LoginManager requests. Tests boot with Kit.Boot or BootGated,
 * drive the UI with type and click commands through Kit.Run, move simulated time with Player and
 * read the screen through the text dump from Kit.Show, which each assertion also passes as its
 * failure message. Server traffic is checked by counting entries in Kit.State.RequestLog.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class LoginTests : IDisposable
{
    // Leaves no session in LoginManager's statics for the next test.
    public void Dispose() => LoginManager.Logout();

    /// <summary>
    /// PlayerPrefs key under which the client keeps the session token; tests read it to see a token
    /// saved or wiped.
    /// </summary>
    const string TokenKey = "WalkInvest.AuthToken";
    /// <summary>
    /// The exact text shown whenever a saved or running session is refused with 401.
    /// </summary>
    const string Expired = "Session expired. Please sign in again.";

    // Boots with the /table_settings answers set, and clears them once the gate has read them.
    static void BootGated(string version, string error, string warning, string dataDir = null)
    {
        // A directory passed in reuses the data of an earlier boot, so a session saved there is
        // present at startup; without one each boot starts from fresh data.
        Environment.SetEnvironmentVariable("GAME_DATA_PATH", dataDir ?? Kit.NewDataDir());
        Kit.State.Version = version;
        Kit.State.ErrorMsg = error;
        Kit.State.WarningMsg = warning;
        Player.Boot();
        Player.Advance(0.1f);
        // Clearing the answers keeps them from reaching any later boot that reads the same shared
        // state.
        Kit.State.Version = Kit.State.ErrorMsg = Kit.State.WarningMsg = "";
    }

    static int Count(string request)
    {
        // Counts log entries by prefix, so "POST /auth/login" matches that request whatever
        // follows it; the lock guards the log while requests are still being recorded.
        lock (Kit.State) return Kit.State.RequestLog.Count(l => l.StartsWith(request));
    }

    static void SetServerToken(string name, string token)
    {
        // The server's copy of the token changes while the client keeps the old one, so its next
        // authenticated request gets a 401.
        lock (Kit.State) Kit.User(name).Token = token;
    }

    [Fact]
    public void GateUpdatePanelHoldsASavedSessionAtLogin()
    {
        string dir = Kit.Boot();
        Kit.SignUp();
        // 1.1 is above the app's version of 1.0, so the update panel must appear even though a
        // session was saved in dir.
        BootGated("1.1", "", "", dir);
        Assert.True(Kit.WaitFor("UpdatePanel/UpdateButton"), Kit.Show());
        // Two more seconds must not carry the saved session through to the main menu.
        Player.Advance(2f);
        Assert.DoesNotContain("MainMenuScreen", Kit.Show());
    }

    [Fact]
    public void GateErrorPanelShowsTrimmedTextAndCloseQuits()
    {
        // A required version below the app's does not block; the error comes next.
        BootGated("0.9", "  Down for maintenance ", "");
        // The spaces around the server's text are gone in the shown message.
        Assert.True(Kit.WaitFor("ErrorPanel/Message: \"Down for maintenance\""), Kit.Show());
        Assert.DoesNotContain("UpdatePanel", Kit.Show());
        Assert.False(Player.QuitRequested);
        Kit.Run("click Canvas/ErrorPanel/CloseButton");
        Assert.True(Player.QuitRequested);
    }

    [Fact]
    public void GateWarningHoldsStartupUntilDismissed()
    {
        string dir = Kit.Boot();
        Kit.SignUp();
        // The same version as the app's does not block.
        BootGated("1.0", "", "Matches may lag", dir);
        Assert.True(Kit.WaitFor("WarningPanel/Message: \"Matches may lag\""), Kit.Show());
        // While the warning is up, the login button stays disabled and the saved session is not
        // resumed; closing the warning lets it resume to the main menu.
        Player.Advance(2f);
        Assert.Contains("LoginButton: not interactable", Kit.Show());
        Assert.DoesNotContain("MainMenuScreen", Kit.Show());
        Kit.Run("click Canvas/WarningPanel/CloseButton");
        Assert.True(Kit.WaitFor("MainMenuScreen/PlayButton"), Kit.Show());
        Assert.DoesNotContain("WarningPanel", Kit.Show());
    }

    [Fact]
    public void SignInChecksFieldsThenFailsOrSignsIn()
    {
        string name = Kit.NewName();
        // The user is created directly in the backend, so no sign-up goes through the UI before
        // the checks.
        lock (Kit.State) Kit.State.AddUser(name, name + "@example.com", "password123");
        Kit.Boot();
        Assert.True(Kit.WaitFor("LoginButton: interactable"), Kit.Show());
        // Baseline for the check below that none of the rejected inputs sent a login request.
        int logins = Count("POST /auth/login");
        const string p = "Canvas/LoginPanel/";

        // Both fields are still empty here.
        Kit.Run("click " + p + "LoginButton");
        Assert.True(Kit.WaitFor("BasicMessageBox/Text: \"Please fill in all fields\""), Kit.Show());
        // 2 and 17 characters sit just outside the accepted 3 to 16.
        foreach (var user in new[] { "ab", new string('a', 17) })
        {
            Kit.Run("type " + p + "UsernameInput " + user, "type " + p + "PasswordInput password123", "click " + p + "LoginButton");
            Assert.True(Kit.WaitFor("Message: \"Username must be between 3 and 16 characters\""), Kit.Show());
            // These length messages come in a box closed with its OkButton, while the others are
            // closed by clicking the BasicMessageBox itself.
            Kit.Run("click MessageBoxDialog/MessageBox/OkButton");
            Player.Advance(0.5f);
        }
        // 7 and 21 characters sit just outside the accepted 8 to 20, with a valid name typed.
        foreach (var pass in new[] { "1234567", new string('p', 21) })
        {
            Kit.Run("type " + p + "UsernameInput " + name, "type " + p + "PasswordInput " + pass, "click " + p + "LoginButton");
            Assert.True(Kit.WaitFor("Message: \"Password must be between 8 and 20 characters\""), Kit.Show());
            Kit.Run("click MessageBoxDialog/MessageBox/OkButton");
            Player.Advance(0.5f);
        }
        Assert.Equal(logins, Count("POST /auth/login"));

        // The username typed in the last loop is kept, so only the password is retyped; a wrong
        // one fails on the server and leaves no token.
        Kit.Run("type " + p + "PasswordInput wrongpass1", "click " + p + "LoginButton");
        Assert.True(Kit.WaitFor("BasicMessageBox/Text: \"Login failed. Please try again.\""), Kit.Show());
        Assert.Equal("", LoginManager.AuthToken);

        // A gateway's error page in place of the reply fails the same way and frees the buttons.
        Kit.Run("click MessageBoxDialog/BasicMessageBox");
        Player.Advance(0.5f);
        // While the returned handle is not disposed, replies are replaced by a gateway error page
        // with status 502; the login must fail with the same message and leave the button usable
        // again.
        using (Kit.GatewayPage(502))
        {
            Kit.Run("type " + p + "PasswordInput password123", "click " + p + "LoginButton");
            Assert.True(Kit.WaitFor("BasicMessageBox/Text: \"Login failed. Please try again.\""), Kit.Show());
            Assert.True(Kit.WaitFor("LoginButton: interactable"), Kit.Show());
        }

        // Names are matched without case on the server; the typed form is what is sent.
        Kit.Run("type " + p + "UsernameInput " + name.ToUpperInvariant(), "type " + p + "PasswordInput password123", "click " + p + "LoginButton");
        // The stats panel shows the name as stored, not the upper-cased form typed, and the
        // server's token must be both in use and saved.
        Assert.True(Kit.WaitFor("StatsPanel/Username: \"" + name + "\""), Kit.Show());
        Assert.Equal(Kit.User(name).Token, LoginManager.AuthToken);
        Assert.Equal(LoginManager.AuthToken, PlayerPrefs.GetString(TokenKey, ""));
        Assert.Equal(name, LoginManager.CurrentUser.username);
    }

    [Fact]
    public void RegisterChecksEmailAndSendsItLowerCased()
    {
        Kit.Boot();
        Assert.True(Kit.WaitFor("RegisterButton: interactable"), Kit.Show());
        string name = Kit.NewName();
        const string p = "Canvas/RegisterPanel/";
        // The email field is left empty.
        Kit.Run("type " + p + "UsernameInput " + name, "type " + p + "PasswordInput password123", "click " + p + "RegisterButton");
        Assert.True(Kit.WaitFor("Text: \"Please fill in all fields\""), Kit.Show());

        // Each address has no dot in the domain, an empty local part, two @ signs, a domain
        // starting or ending with a dot, or a space, and must be refused before any account is
        // made.
        foreach (var email in new[] { "name@example", "@example.com", "a@b@example.com", "name@.com", "name@example.", "na me@example.com" })
        {
            Kit.Run("click MessageBoxDialog/BasicMessageBox");
            Player.Advance(0.5f);
            Kit.Run("type " + p + "EmailInput " + email, "click " + p + "RegisterButton");
            Assert.True(Kit.WaitFor("Text: \"Please enter a valid email address\""), email + "\n" + Kit.Show());
        }
        // No account exists after the refused attempts.
        Assert.Null(Kit.User(name));

        Kit.Run("type " + p + "EmailInput " + name.ToUpperInvariant() + "@Example.COM", "click " + p + "RegisterButton");
        Assert.True(Kit.WaitFor("StatsPanel/Username: \"" + name + "\""), Kit.Show());
        Assert.Equal(name + "@example.com", Kit.User(name).Email);
        Assert.Equal(Kit.User(name).Token, PlayerPrefs.GetString(TokenKey, ""));
    }

    [Fact]
    public void SavedSessionResumesOrIsClearedWithAMessage()
    {
        string dir = Kit.Boot();
        string name = Kit.SignUp();
        // Booting again on the same data directory resumes the session from the saved token
        // without signing in.
        Kit.Boot(dir);
        Assert.True(Kit.WaitFor("StatsPanel/Username: \"" + name + "\""), Kit.Show());

        SetServerToken(name, "stale");
        // With the server's token changed, the resume is refused: the expiry message shows, the
        // login button comes back and the token is wiped in memory and in PlayerPrefs.
        Kit.Boot(dir);
        Assert.True(Kit.WaitFor(Expired), Kit.Show());
        Assert.True(Kit.WaitFor("LoginButton: interactable"), Kit.Show());
        Assert.Equal("", LoginManager.AuthToken);
        Assert.Equal("", PlayerPrefs.GetString(TokenKey, ""));
    }

    [Fact]
    public void KeepalivePingsEveryTenSecondsInForegroundAnd401ReturnsToLogin()
    {
        Kit.Boot();
        string name = Kit.SignUp();
        // Without focus no ping may go out in 25 seconds.
        Player.SetFocus(false);
        int pings = Count("POST /auth/keepalive");
        Player.Advance(25f);
        Assert.Equal(pings, Count("POST /auth/keepalive"));

        // Back in the foreground the ping goes out at once, then every 10 s.
        Player.SetFocus(true);
        Player.Advance(0.1f);
        Assert.Equal(pings + 1, Count("POST /auth/keepalive"));
        // 9.5 seconds after the first ping there is no second; at 10.6 seconds there is.
        Player.Advance(9.5f);
        Assert.Equal(pings + 1, Count("POST /auth/keepalive"));
        Player.Advance(1f);
        Assert.Equal(pings + 2, Count("POST /auth/keepalive"));

        SetServerToken(name, "stale");
        // The next ping, due within 10.5 seconds, meets the changed token and must return the
        // client to login with the expiry message and no saved token.
        Player.Advance(10.5f);
        Assert.True(Kit.WaitFor("LoginButton: interactable"), Kit.Show());
        Assert.Contains(Expired, Kit.Show());
        Assert.Equal("", PlayerPrefs.GetString(TokenKey, ""));
        int after = Count("POST /auth/keepalive");
        // After that, 11 seconds pass without any ping.
        Player.Advance(11f);
        Assert.Equal(after, Count("POST /auth/keepalive"));
    }

    [Fact]
    public void Keepalive401FromAGatewayPageStillReturnsToLoginAndSignInWorksAgain()
    {
        Kit.Boot();
        string name = Kit.SignUp();
        // A 401 that arrives as a gateway error page rather than the server's own reply must still
        // end the session.
        using (Kit.GatewayPage(401))
        {
            Player.Advance(10.5f);
            Assert.True(Kit.WaitFor("LoginButton: interactable"), Kit.Show());
        }
        Assert.Contains(Expired, Kit.Show());
        const string p = "Canvas/LoginPanel/";
        // Once the page handle is disposed, signing in with the same password works again.
        Kit.Run("type " + p + "UsernameInput " + name, "type " + p + "PasswordInput password123", "click " + p + "LoginButton");
        Assert.True(Kit.WaitFor("StatsPanel/Username: \"" + name + "\""), Kit.Show());
    }

    [Fact]
    public void ReportPingSendsMatchAndPingWithTheToken()
    {
        Kit.Boot();
        string name = Kit.SignUp();
        bool? ok = null;
        string err = null;
        PingReportData report = null;
        // 7 and 86 are sent as the match id and ping and must come back in the report, together
        // with the signed-in user's id.
        LoginManager.instance.ReportPing(7, 86, (o, e, r) => { ok = o; err = e; report = r; });
        Assert.True(Player.RunUntil(() => ok.HasValue, 5f));
        Assert.True(ok.Value, err);
        Assert.Equal((7, 86, Kit.User(name).Id), (report.match_id, report.ping, report.user_id));

        // A token the server no longer knows: the 401 body comes back as the error.
        SetServerToken(name, "stale");
        ok = null;
        LoginManager.instance.ReportPing(7, 86, (o, e, r) => { ok = o; err = e; report = r; });
        Assert.True(Player.RunUntil(() => ok.HasValue, 5f));
        Assert.False(ok.Value);
        // On failure the callback gets no report.
        Assert.Null(report);
        Assert.Contains("Not signed in", err);
    }

    [Fact]
    public void GetRcPacksReturnsTheServerListWithoutSigningIn()
    {
        Kit.Boot();
        bool? ok = null;
        string json = null;
        // json falls back to the error text when no reply text is given, so a failure shows it in
        // the assertion message.
        LoginManager.instance.GetRcPacks((o, e, j) => { ok = o; json = j ?? e; });
        Assert.True(Player.RunUntil(() => ok.HasValue, 5f));
        Assert.True(ok.Value, json);
        // Every pack name must appear quoted in the reply, fetched with no one signed in.
        foreach (var pack in new[] { RcPack.Usd5, RcPack.Usd20, RcPack.Usd50 })
            Assert.Contains("\"" + pack + "\"", json);
    }
}
