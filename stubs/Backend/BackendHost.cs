// Stand-in for the game's servers (sign-in/auth, profile, internal match API, matchmaker): the endpoints, on loopback.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

public static class BackendHost
{
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNamingPolicy = null };

    // Starts the stand-in in-process on 127.0.0.1:port; its state is app.Services.GetRequiredService<BackendState>().
    public static WebApplication Start(int port, string secret = "dev-secret", string version = "", string errorMsg = "", string warningMsg = "", bool logRequests = false)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0] });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        var s = new BackendState { Secret = secret, Version = version, ErrorMsg = errorMsg, WarningMsg = warningMsg };
        builder.Services.AddSingleton(s);
        var app = builder.Build();

        app.Use(async (ctx, next) =>
        {
            await next();
            string line = ctx.Request.Method + " " + ctx.Request.Path + " -> " + ctx.Response.StatusCode;
            lock (s) s.RequestLog.Add(line);
            if (logRequests)
                Console.WriteLine(line);
        });

        // Sign-in / auth server.
        app.MapPost("/auth/register", async (HttpRequest r) =>
        {
            var b = await Body(r);
            string name = Str(b, "username"), email = Str(b, "email"), pass = Str(b, "password");
            lock (s)
            {
                if (name == "" || pass == "" || email == "")
                    return Fail(400, "Missing fields");
                if (s.Users.Any(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase)))
                    return Fail(400, "Username already taken");
                if (s.Users.Any(u => u.Email == email))
                    return Fail(400, "Email already registered");
                var user = s.AddUser(name, email, pass);
                user.Token = NewToken();
                return Ok(new { ok = true, token = user.Token });
            }
        });
        app.MapPost("/auth/login", async (HttpRequest r) =>
        {
            var b = await Body(r);
            string name = Str(b, "username"), pass = Str(b, "password");
            lock (s)
            {
                var user = s.Users.FirstOrDefault(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase));
                if (user == null || user.Password != pass)
                    return Fail(401, "Invalid username or password");
                user.Token = NewToken();
                user.LastLoggedAt = DateTime.UtcNow;
                return Ok(new { ok = true, token = user.Token });
            }
        });
        app.MapGet("/auth/user", (HttpRequest r) =>
        {
            lock (s)
            {
                var u = s.ByToken(Bearer(r));
                return u == null ? Fail(401, "Session expired. Please sign in again.") : Ok(new { ok = true, user = UserJson(u) });
            }
        });
        app.MapPost("/auth/keepalive", (HttpRequest r) =>
        {
            lock (s)
            {
                var u = s.ByToken(Bearer(r));
                if (u == null)
                    return Fail(401, "Session expired. Please sign in again.");
                u.LastLoggedAt = DateTime.UtcNow;
                return Ok(new { ok = true });
            }
        });
        app.MapPost("/auth/ping-report", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (s)
            {
                var u = s.ByToken(Bearer(r));
                if (u == null)
                    return Fail(401, "Not signed in");
                var report = new { id = ++s.PingReports, user_id = u.Id, match_id = Int(b, "match_id"), ping = Int(b, "ping"), ip_address = "127.0.0.1", created_at = Iso(DateTime.UtcNow) };
                return Ok(new { ok = true, report });
            }
        });
        app.MapGet("/auth/rc-packs", () => Ok(new
        {
            ok = true,
            packs = new[] { new { id = "usd_5", usd = 5, rc = PackRc("usd_5") }, new { id = "usd_20", usd = 20, rc = PackRc("usd_20") }, new { id = "usd_50", usd = 50, rc = PackRc("usd_50") } }
        }));
        app.MapPost("/auth/purchase-rc", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (s)
            {
                var u = s.ByToken(Bearer(r));
                if (u == null)
                    return Fail(401, "Not signed in");
                int rc = PackRc(Str(b, "pack"));
                if (rc == 0)
                    return Fail(400, "Unknown pack");
                if (!s.PurchasesPaid)
                    return Ok(new { ok = false, error = "Payment not completed" });
                u.Rc += rc;
                return Ok(new { ok = true });
            }
        });
        app.MapGet("/table_settings", () => Ok(new { version = s.Version, error_msg = s.ErrorMsg, warning_msg = s.WarningMsg }));

        // Profile server.
        app.MapGet("/players/{id:int}/profile", (int id) =>
        {
            lock (s)
            {
                var u = s.ById(id);
                if (u == null)
                    return Fail(404, "Player not found");
                var played = s.Matches.Where(m => m.Settled && (m.RedId == id || m.BlueId == id)).ToList();
                float ratio = played.Count == 0 ? 0f : played.Count(m => m.WinnerId == id) / (float)played.Count;
                return Ok(new
                {
                    ok = true, player_id = u.Id, username = u.Username, email = u.Email,
                    days_since_registration = (int)(DateTime.UtcNow - u.CreatedAt).TotalDays, matches_played = played.Count, win_ratio = ratio
                });
            }
        });

        // Internal match API.
        app.MapGet("/players/{id:int}/l10", (int id) =>
        {
            lock (s)
            {
                if (s.ById(id) == null)
                    return Fail(404, "Player not found");
                var (wins, losses) = s.L10(id);
                return Ok(new { ok = true, player_id = id, l10_wins = wins, l10_losses = losses });
            }
        });
        app.MapMethods("/internal/match/{id:int}", new[] { "PATCH" }, async (HttpRequest r, int id) =>
        {
            var b = await Body(r);
            lock (s)
            {
                if (WrongSecret(r, s))
                    return Fail(401, "Invalid dedicated server secret");
                var m = s.MatchById(id);
                if (m == null)
                    return Fail(404, "Match not found");
                if (b.ContainsKey("red_joined_at")) m.RedJoinedAt = Str(b, "red_joined_at");
                if (b.ContainsKey("blue_joined_at")) m.BlueJoinedAt = Str(b, "blue_joined_at");
                if (b.ContainsKey("status")) m.Status = Int(b, "status");
                if (m.Collected)
                    return Ok(new { ok = true, id, entries_collected = false, already_collected = true, escrow_user_id = 0 });
                if (m.RedJoinedAt == null || m.BlueJoinedAt == null)
                    return Ok(new { ok = true, id, entries_collected = false, already_collected = false, escrow_user_id = 0 });
                var red = s.ById(m.RedId);
                var blue = s.ById(m.BlueId);
                if (red.Rc < m.EntryFee || blue.Rc < m.EntryFee)
                    return Fail(402, "Not enough RC for the entry fee");
                red.Rc -= m.EntryFee;
                blue.Rc -= m.EntryFee;
                m.Collected = true;
                return Ok(new { ok = true, id, entries_collected = true, already_collected = false, escrow_user_id = 0 });
            }
        });
        app.MapMethods("/internal/match/{id:int}/winner", new[] { "PATCH" }, async (HttpRequest r, int id) =>
        {
            var b = await Body(r);
            lock (s)
            {
                if (WrongSecret(r, s))
                    return Fail(401, "Invalid dedicated server secret");
                var m = s.MatchById(id);
                if (m == null)
                    return Fail(404, "Match not found");
                if (m.Settled)
                    return Results.Json(new { ok = false, error = "Winner already recorded", id, already_settled = true }, Json, statusCode: 409);
                if (!m.Collected)
                    return Fail(400, "Entry fees not collected");
                string winner = Str(b, "winner");
                if (winner != "red" && winner != "blue")
                    return Fail(400, "winner must be red or blue");
                m.WinnerBody = b.ToJsonString();
                bool forfeit = Bool(b, "forfeit");
                bool redWins = winner == "red";
                m.Settled = true;
                m.Status = 3;
                m.WinnerId = redWins ? m.RedId : m.BlueId;
                s.ById(m.WinnerId).Rc += m.Prize;
                // Participation CC: the winner, and a connected loser unless the match ended by forfeit.
                bool ccRed = redWins || (Bool(b, "red_connected") && !forfeit);
                bool ccBlue = !redWins || (Bool(b, "blue_connected") && !forfeit);
                if (ccRed) s.ById(m.RedId).Cc += BackendState.ParticipationCc;
                if (ccBlue) s.ById(m.BlueId).Cc += BackendState.ParticipationCc;
                return Ok(new
                {
                    ok = true, id, winner_id = m.WinnerId, already_settled = false,
                    economy = new { entry_fee_rc = m.EntryFee, rc_prize = m.Prize, participant_cc = BackendState.ParticipationCc, cc_awarded_red = ccRed, cc_awarded_blue = ccBlue },
                    mmr_delta = 0, forfeit
                });
            }
        });
        app.MapPost("/internal/rematch", async (HttpRequest r) =>
        {
            var b = await Body(r);
            lock (s)
            {
                if (WrongSecret(r, s))
                    return Fail(401, "Invalid dedicated server secret");
                int redId = Int(b, "user_red_id"), blueId = Int(b, "user_blue_id"), fee = Int(b, "entry_fee");
                if (s.ById(redId) == null || s.ById(blueId) == null || redId == blueId)
                    return Fail(400, "Unknown or identical users");
                var m = s.AddMatch(redId, blueId, fee > 0 ? fee : s.EntryFee);
                s.Assigned[redId] = m;
                s.Assigned[blueId] = m;
                return Ok(Matchmade(s, m, ""));
            }
        });

        // Matchmaker.
        app.MapGet("/cupid/settings", () => Ok(new { ok = true, entry_fee = s.EntryFee, rc_prize = s.RcPrize, password = s.ReopenPassword }));
        app.MapPost("/cupid/queue", (HttpRequest r) =>
        {
            lock (s)
            {
                var u = s.ByToken(Bearer(r));
                if (u == null)
                    return Fail(401, "Not signed in");
                if (u.Rc < s.EntryFee)
                    return Fail(400, "Not enough RC");
                s.Queue.Remove(u.Id);
                s.Assigned.Remove(u.Id);
                if (s.Queue.Count == 0)
                {
                    s.Queue.Add(u.Id);
                    return Ok(Waiting(s));
                }
                int other = s.Queue[0];
                s.Queue.RemoveAt(0);
                var m = s.AddMatch(other, u.Id, s.EntryFee);
                s.Assigned[other] = m;
                s.Assigned[u.Id] = m;
                return Ok(Matchmade(s, m, "blue"));
            }
        });
        app.MapGet("/cupid/poll", (HttpRequest r) =>
        {
            lock (s)
            {
                var u = s.ByToken(Bearer(r));
                if (u == null)
                    return Fail(401, "Not signed in");
                if (s.Assigned.TryGetValue(u.Id, out var m))
                    return Ok(Matchmade(s, m, m.RedId == u.Id ? "red" : "blue"));
                return s.Queue.Contains(u.Id) ? Ok(Waiting(s)) : Fail(404, "Not in queue");
            }
        });
        app.MapPost("/cupid/cancel", (HttpRequest r) =>
        {
            lock (s)
            {
                var u = s.ByToken(Bearer(r));
                if (u == null)
                    return Fail(401, "Not signed in");
                s.Queue.Remove(u.Id);
                s.Assigned.Remove(u.Id);
                return Ok(new { ok = true });
            }
        });
        Delegate reopen = (HttpRequest r) =>
        {
            lock (s)
            {
                if (r.Query["password"] != s.ReopenPassword)
                    return Fail(403, "Wrong password");
                int.TryParse(r.Query["port"], out int port);
                var m = s.Matches.LastOrDefault(x => x.Port == port);
                return m == null ? Fail(404, "No room on that port") : Ok(new { ok = true, port, match_id = m.Id });
            }
        };
        app.MapGet("/internal/admin/reopen", reopen);
        app.MapGet("/reopen", reopen);

        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    static object Waiting(BackendState s) => new { ok = true, entry_fee = s.EntryFee, rc_prize = s.RcPrize, your_team = "" };

    static object Matchmade(BackendState s, BackendState.Match m, string yourTeam) => new
    {
        ok = true, entry_fee = m.EntryFee, rc_prize = m.Prize,
        for_red = Payload(s, m, s.ById(m.RedId), "red"), for_blue = Payload(s, m, s.ById(m.BlueId), "blue"), your_team = yourTeam
    };

    static object Payload(BackendState s, BackendState.Match m, BackendState.User u, string team)
    {
        var (wins, losses) = s.L10(u.Id);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var player = new { Name = u.Username, LastSeen = now, l10_wins = wins, l10_losses = losses, UserId = u.Id, rc = (float)u.Rc };
        return new
        {
            Players = new[] { player }, GameName = "match-" + m.Id, Port = m.Port, InitTime = now, instance_started = false,
            match_id = m.Id, entry_fee = m.EntryFee, rc_prize = m.Prize, your_team = team
        };
    }

    static object UserJson(BackendState.User u) => new
    {
        id = u.Id, username = u.Username, email = u.Email, cc = u.Cc, rc = u.Rc, created_at = Iso(u.CreatedAt), last_logged_at = Iso(u.LastLoggedAt)
    };

    // RC is kept in coins, four to one RC ($1 = 1 RC): usd_5 gives 20 coins.
    static int PackRc(string pack) => pack == "usd_5" ? 20 : pack == "usd_20" ? 80 : pack == "usd_50" ? 200 : 0;

    static IResult Ok(object o) => Results.Json(o, Json);
    static IResult Fail(int code, string error) => Results.Json(new { ok = false, error }, Json, statusCode: code);

    static string NewToken() => Guid.NewGuid().ToString("N");
    static string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    static bool WrongSecret(HttpRequest r, BackendState s) => r.Headers["X-Dedicated-Server-Secret"] != s.Secret;

    static string Bearer(HttpRequest r)
    {
        string h = r.Headers["Authorization"].ToString();
        return h.StartsWith("Bearer ") ? h.Substring(7).Trim() : "";
    }

    static async Task<JsonObject> Body(HttpRequest r)
    {
        try
        {
            return JsonNode.Parse(await new System.IO.StreamReader(r.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    static string Str(JsonObject b, string k) => b[k] is JsonValue v && v.TryGetValue(out string x) ? x : "";
    static int Int(JsonObject b, string k) => b[k] is JsonValue v && v.TryGetValue(out int x) ? x : 0;
    static bool Bool(JsonObject b, string k) => b[k] is JsonValue v && v.TryGetValue(out bool x) && x;
}
