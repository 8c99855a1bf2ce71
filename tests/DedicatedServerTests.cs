/*
 * Checks the dedicated server mode against the backend state kept in Kit.State. The first test
 * starts the example program as a separate dotnet process with -batchmode, -port, -matchId and
 * -secret, types join, leave and quit lines into its standard input and waits in real time on its
 * captured output. The other tests boot the headless player inside this process through BootServer
 * and drive it with Kit.Run and simulated time from Player. Results are read from the match and
 * user records and from the log files under the data directory. Clean resets GameManager's match
 * statics before each in-process boot and after each test, so no match id or closed-room flag
 * carries over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;

public class DedicatedServerTests : IDisposable
{
    // The dedicated server as its users start it: the example program headless, typed into.
    [Fact]
    public void ServerProcessReportsJoinsCollectsFeesSettlesWinnerAndClosesRoom()
    {
        // NewMatch gives both players the starting balance and a match with an entry fee of 10,
        // which the balance checks at the end rely on.
        var m = NewMatch();
        string dir = Kit.NewDataDir();
        // All three streams are redirected, which requires UseShellExecute to be false.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "-batchmode", "-port", "7901", "-matchId", m.Id.ToString(), "-secret", Kit.Secret })
            psi.ArgumentList.Add(a);
        // The child inherits this process's environment; the data directory goes through it, and
        // DEDICATED_SERVER_SECRET is removed so the only secret the server can have is the one
        // given with -secret.
        psi.Environment["GAME_DATA_PATH"] = dir;
        psi.Environment.Remove("DEDICATED_SERVER_SECRET");
        var output = new StringBuilder();
        using var p = Process.Start(psi);
        // The handlers run on thread-pool threads while the test thread reads through Out, so
        // every access to the builder takes its lock.
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        // Both streams are read asynchronously, so the child never stalls on a full pipe and error
        // text also shows in failure messages.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            // Each wait passes the whole captured output as the failure message, so a timeout
            // shows what the server printed.
            Assert.True(WaitReal(() => Out(output).Contains("server listening on port 7901"), 30), Out(output));
            p.StandardInput.WriteLine("join red");
            p.StandardInput.WriteLine("join blue");
            // Both joins must lead to the entry fees being collected in the backend and to the
            // kickoff line being printed.
            Assert.True(WaitReal(() => m.Collected && Out(output).Contains("Game started On Server"), 15), Out(output));
            // Red leaving hands the win to blue; quit then has to end the process within 20
            // seconds.
            p.StandardInput.WriteLine("leave red");
            p.StandardInput.WriteLine("quit");
            Assert.True(p.WaitForExit(20000), Out(output));
        }
        finally
        {
            // Kills the whole process tree if the server still runs after a failed assertion, so
            // it cannot keep the port for the next run.
            if (!p.HasExited) p.Kill(true);
        }
        Assert.NotNull(m.RedJoinedAt);
        Assert.NotNull(m.BlueJoinedAt);
        Assert.Equal(m.BlueId, m.WinnerId);
        Assert.Equal(-1, m.Status);
        // Worked numbers with the fee of 10: blue ends at StartRc − 10 + Prize and red at StartRc
        // − 10, and the same prize must appear in the log as rc_prize.
        Assert.Equal(BackendState.StartRc - m.EntryFee + m.Prize, Kit.State.ById(m.BlueId).Rc);
        Assert.Equal(BackendState.StartRc - m.EntryFee, Kit.State.ById(m.RedId).Rc);
        Assert.Contains("rc_prize=" + m.Prize, Log(dir));
    }

    [Fact]
    public void FailedEntryFeeCollectionAbortsKickoff()
    {
        // Red starts with 5, below the fee of 10, so collecting the fees fails with HTTP 402.
        var m = NewMatch(redRc: 5);
        string dir = BootServer(m);
        // Red's join report is answered before blue joins, so blue's report is the collect attempt.
        Kit.Run("join red");
        Player.Step();
        Kit.Run("join blue");
        // Two seconds are left for the collect answer; afterwards no game may have started, no fee
        // may be recorded and every connection must be gone.
        Player.Advance(2f);
        Assert.False(GameManager.instance.gameStarted);
        Assert.False(m.Collected);
        Assert.Empty(NetworkServer.connections);
        Assert.Contains("collect failed (HTTP 402)", Log(dir));
    }

    [Fact]
    public void DisconnectAfterGraceAndTwoSkippedTurnsForfeit()
    {
        var m = NewMatch();
        string dir = BootServer(m);
        Kit.Run("join red", "join blue");
        Assert.True(Player.RunUntil(() => GameManager.instance.gameStarted, 5f));
        Kit.Run("leave blue");
        // Settlement must land between 14 and 16 simulated seconds after blue leaves, not before,
        // with red as the winner.
        Player.Advance(14f);
        Assert.False(m.Settled);
        Assert.True(Player.RunUntil(() => m.Settled, 2f));
        Assert.Equal(m.RedId, m.WinnerId);
        Assert.Equal(3, m.Status);
        // The body is compared as an exact string, so key order, spacing and the zero scores all
        // have to match what the server sends.
        Assert.Equal("{\"winner\":\"red\",\"red_connected\":true,\"blue_connected\":false,\"red_score\":0,\"blue_score\":0,\"forfeit\":true}", m.WinnerBody);
        // The prize must also reach GameManager.MatchRcPrizeCoins within a second.
        Assert.True(Player.RunUntil(() => GameManager.MatchRcPrizeCoins == m.Prize, 1f));

        // A second winner call is refused with 409 and pays nothing.
        int redRc = Kit.State.ById(m.RedId).Rc, blueRc = Kit.State.ById(m.BlueId).Rc;
        var gm = GameManager.instance;
        // Runs the winner report coroutine directly, naming blue on a match already settled for
        // red.
        gm.StartCoroutine(gm.DedicatedMatchPatchWinner(GameManager.DedicatedInternalApiBase, m.Id, Kit.Secret, "blue", true, true, 0, 1, false));
        Player.Advance(0.2f);
        Assert.Contains("winner already recorded (409", Log(dir));
        Assert.Equal(redRc, Kit.State.ById(m.RedId).Rc);
        Assert.Equal(blueRc, Kit.State.ById(m.BlueId).Rc);

        // Nobody shoots: red skips, blue skips, red skips again and forfeits.
        var m2 = NewMatch();
        // BootServer calls Clean first, so reporting is set up for the second match only.
        BootServer(m2);
        Kit.Run("join red", "join blue");
        Assert.True(Player.RunUntil(() => GameManager.instance.gameStarted, 5f));
        // With nobody shooting, settlement must land between 25 and 33 simulated seconds after
        // kickoff, with both players still connected.
        Player.Advance(25f);
        Assert.False(m2.Settled);
        Assert.True(Player.RunUntil(() => m2.Settled, 8f));
        Assert.Equal(m2.BlueId, m2.WinnerId);
        Assert.Contains("\"red_connected\":true,\"blue_connected\":true", m2.WinnerBody);
        Assert.Contains("\"forfeit\":true", m2.WinnerBody);
    }

    [Fact]
    public void EmptyServerClosesItselfAfter65Seconds()
    {
        var m = NewMatch();
        string dir = BootServer(m);
        // The empty server must still run at 64 seconds and ask to quit by 66.
        Player.Advance(64f);
        Assert.False(Player.QuitRequested);
        Assert.True(Player.RunUntil(() => Player.QuitRequested, 2f));
        // The room closes with the same status -1 as in the process test.
        Assert.Equal(-1, m.Status);
        Assert.Contains("No players joined, exiting", Log(dir));
    }

    [Fact]
    public void NetworkingServerErrorsReachTheLogFile()
    {
        var m = NewMatch();
        string dir = BootServer(m);
        // Every player spawned from now on carries a component whose server start throws, so the
        // first join raises it; the log must hold it with the [Mirror/Exception] prefix.
        NetworkManager.singleton.playerPrefab.AddComponent<FailingOnStartServer>();
        Kit.Run("join red");
        Assert.Contains("[Mirror/Exception] InvalidOperationException: player setup failed", Log(dir));
    }

    [Fact]
    public void RematchCreatesMatchAndWrongSecretIsRefused()
    {
        BackendState.User red, blue;
        // Users are added under the same lock the other helpers take on Kit.State.
        lock (Kit.State)
        {
            red = Kit.State.AddUser(Kit.NewName(), Guid.NewGuid() + "@example.com", "password123");
            blue = Kit.State.AddUser(Kit.NewName(), Guid.NewGuid() + "@example.com", "password123");
        }
        // 7 is the entry fee asked for; the new match must carry it and both answers must point at
        // that match's id.
        var r = GameManager.RequestDedicatedRematch(red.Id, blue.Id, 7, Kit.Secret);
        Assert.True(r.Success, r.ErrorMessage);
        var m = Kit.State.Matches.Last();
        Assert.Equal((red.Id, blue.Id, 7), (m.RedId, m.BlueId, m.EntryFee));
        Assert.Equal(m.Id, r.Response.for_red.match_id);
        Assert.Equal(m.Id, r.Response.for_blue.match_id);

        // A wrong secret must give 401 with this exact message and add no match, which the
        // last-match check shows.
        var bad = GameManager.RequestDedicatedRematch(red.Id, blue.Id, 7, "wrong-secret");
        Assert.False(bad.Success);
        Assert.Equal(401, bad.HttpStatusCode);
        Assert.Equal("Invalid dedicated server secret", bad.ErrorMessage);
        Assert.Equal(m, Kit.State.Matches.Last());
    }

    /// <summary>
    /// Runs after every test, so GameManager's match statics never reach the next one.
    /// </summary>
    public void Dispose() => Clean();

    class FailingOnStartServer : NetworkBehaviour
    {
        public override void OnStartServer() => throw new InvalidOperationException("player setup failed");
    }

    /// <summary>
    /// redRc lets a test start red below the fee of 10 while blue always has the starting balance.
    /// </summary>
    private static BackendState.Match NewMatch(int redRc = BackendState.StartRc)
    {
        lock (Kit.State)
        {
            var red = Kit.State.AddUser(Kit.NewName(), Guid.NewGuid() + "@example.com", "password123");
            var blue = Kit.State.AddUser(Kit.NewName(), Guid.NewGuid() + "@example.com", "password123");
            red.Rc = redRc;
            return Kit.State.AddMatch(red.Id, blue.Id, 10);
        }
    }

    // Headless player in this process; the match id as -matchId would give it, the secret from DEDICATED_SERVER_SECRET.
    private static string BootServer(BackendState.Match m)
    {
        // Reset first so this boot sees no match id or closed-room flag from an earlier boot.
        Clean();
        string dir = Kit.Boot(null, "-batchmode");
        GameManager.ConfigureDedicatedMatchReporting(m.Id);
        // Waits up to two simulated seconds for Mirror's server to become active.
        Assert.True(Player.RunUntil(() => NetworkServer.active, 2f));
        return dir;
    }

    private static void Clean()
    {
        GameManager.ConfigureDedicatedMatchReporting(0);
        GameManager.ClearMatchSession();
        // Resets a private static flag by name; if the field is renamed, GetField gives null and
        // this line throws NullReferenceException.
        typeof(GameManager).GetField("_dedicatedRoomClosedReported", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }

    /// <summary>
    /// Joins every .log file in the data directory's logs folder; Directory.GetFiles throws if that
    /// folder does not exist yet.
    /// </summary>
    private static string Log(string dir) =>
        string.Join("\n", Directory.GetFiles(Path.Combine(dir, "logs"), "*.log").Select(File.ReadAllText));

    private static string Out(StringBuilder sb) { lock (sb) return sb.ToString(); }

    /// <summary>
    /// Polls in real time every 50 ms, for the separate process whose clock Player does not drive,
    /// and gives false once the limit in seconds has passed.
    /// </summary>
    private static bool WaitReal(Func<bool> condition, double seconds)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(50);
        }
        return true;
    }
}
