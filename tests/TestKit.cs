using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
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
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Backend = BackendHost.Start(port, secret: Secret);
        State = Backend.Services.GetRequiredService<BackendState>();
        Environment.SetEnvironmentVariable("GAME_SERVER_URL", "http://127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("DEDICATED_SERVER_SECRET", Secret);
        GameScenes.Register();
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
