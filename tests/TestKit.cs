using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the servers stand-in once on a free loopback port, points the code's server addresses at
/// it and registers the project's scenes; each test boots the player with its own data folder.
/// </summary>
static class Kit
{
    public const string Secret = "test-secret";
    public static readonly WebApplication Backend;
    public static readonly BackendState State;
    static int s_users;

    static Kit()
    {
        int port = FreePort();
        Backend = BackendHost.Start(port, secret: Secret);
        State = Backend.Services.GetRequiredService<BackendState>();
        Environment.SetEnvironmentVariable("GAME_SERVER_URL", "http://127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("DEDICATED_SERVER_SECRET", Secret);
        GameScenes.Register();
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Until disposed, every request reaches a gateway that answers with its HTML error page and
    /// the given status instead of the servers' JSON.
    /// </summary>
    public static IDisposable GatewayPage(int status)
    {
        string url = "http://127.0.0.1:" + FreePort();
        var gateway = new HttpListener();
        gateway.Prefixes.Add(url + "/");
        gateway.Start();
        Task.Run(async () =>
        {
            byte[] page = Encoding.UTF8.GetBytes("<html><body><h1>" + status + " Bad Gateway</h1></body></html>");
            while (gateway.IsListening)
            {
                var context = await gateway.GetContextAsync();
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/html";
                context.Response.OutputStream.Write(page);
                context.Response.Close();
            }
        });
        string servers = Environment.GetEnvironmentVariable("GAME_SERVER_URL");
        Environment.SetEnvironmentVariable("GAME_SERVER_URL", url);
        return new Undo(() =>
        {
            Environment.SetEnvironmentVariable("GAME_SERVER_URL", servers);
            gateway.Close();
        });
    }

    sealed class Undo : IDisposable
    {
        readonly Action _undo;
        public Undo(Action undo) => _undo = undo;
        public void Dispose() => _undo();
    }

    public static string NewDataDir() => Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));

    /// <summary>Boots the player at scene 0 with the given (or a new) data folder.</summary>
    public static string Boot(string dataDir = null, params string[] args)
    {
        State.Version = State.ErrorMsg = State.WarningMsg = "";
        dataDir ??= NewDataDir();
        Environment.SetEnvironmentVariable("GAME_DATA_PATH", dataDir);
        Player.Boot(args);
        return dataDir;
    }

    /// <summary>Runs console lines as a user types them and returns what they print.</summary>
    public static string Run(params string[] lines)
    {
        var output = "";
        foreach (var line in lines)
            output += Player.Execute(line);
        return output;
    }

    public static string Show() => Player.Execute("show");

    public static bool WaitFor(string text, float seconds = 10f) => Player.RunUntil(() => Show().Contains(text), seconds);

    public static string NewName() => "player" + (++s_users) + "x" + Environment.ProcessId % 1000;

    /// <summary>Registers a new user through the login screen and waits for the main menu.</summary>
    public static string SignUp(string name = null)
    {
        name ??= NewName();
        WaitFor("RegisterButton: interactable");
        Run("type Canvas/RegisterPanel/UsernameInput " + name,
            "type Canvas/RegisterPanel/EmailInput " + name + "@example.com",
            "type Canvas/RegisterPanel/PasswordInput password123",
            "click Canvas/RegisterPanel/RegisterButton");
        if (!WaitFor("MainMenuScreen/PlayButton")) throw new Exception("main menu not reached:\n" + Show());
        return name;
    }

    public static BackendState.User User(string name) => State.Users.Find(u => u.Username == name);
}
