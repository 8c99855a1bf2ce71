// Stand-in for the game's servers (sign-in/auth, profile, internal match API, matchmaker): command line entry.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 5080;
        string secret = "dev-secret", version = "", error = "", warning = "";
        for (int i = 0; i + 1 < args.Length; i++)
        {
            string v = args[i + 1];
            switch (args[i])
            {
                case "--port": port = int.Parse(v); i++; break;
                case "--secret": secret = v; i++; break;
                case "--version": version = v; i++; break;
                case "--error": error = v; i++; break;
                case "--warning": warning = v; i++; break;
            }
        }
        WebApplication app = BackendHost.Start(port, secret, version, error, warning, logRequests: true);
        Console.WriteLine("Servers stand-in listening on http://127.0.0.1:" + port + " (Ctrl+C to stop)");
        app.WaitForShutdown();
    }
}
