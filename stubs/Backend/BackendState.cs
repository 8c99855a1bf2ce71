// Stand-in for the game's servers: the in-memory state of one started stand-in (users, queue, matches).
using System;
using System.Collections.Generic;
using System.Linq;

public class BackendState
{
    public class User
    {
        public int Id, Cc, Rc;
        public string Username, Email, Password, Token;
        public DateTime CreatedAt, LastLoggedAt;
    }

    public class Match
    {
        public int Id, RedId, BlueId, Port, EntryFee, Prize, Status, WinnerId;
        public string RedJoinedAt, BlueJoinedAt, WinnerBody;
        public bool Collected, Settled;
    }

    public const int StartRc = 50, StartCc = 100, ParticipationCc = 100, FirstRoomPort = 7777;

    // Billing stand-in: purchases answer unpaid unless a test sets this.
    public bool PurchasesPaid;

    public string Secret, Version, ErrorMsg, WarningMsg, ReopenPassword = "reopen-pass";
    public int EntryFee = 10, RcPrize = 18;
    public readonly List<User> Users = new List<User>();
    public readonly List<Match> Matches = new List<Match>();
    public readonly List<int> Queue = new List<int>();
    public readonly Dictionary<int, Match> Assigned = new Dictionary<int, Match>();
    public readonly List<string> RequestLog = new List<string>();
    public int PingReports;

    public User ById(int id) => Users.FirstOrDefault(u => u.Id == id);
    public Match MatchById(int id) => Matches.FirstOrDefault(m => m.Id == id);
    public User ByToken(string token) => string.IsNullOrEmpty(token) ? null : Users.FirstOrDefault(u => u.Token == token);

    public User AddUser(string username, string email, string password)
    {
        var u = new User { Id = Users.Count + 1, Username = username, Email = email, Password = password, Rc = StartRc, Cc = StartCc, CreatedAt = DateTime.UtcNow, LastLoggedAt = DateTime.UtcNow };
        Users.Add(u);
        return u;
    }

    public Match AddMatch(int redId, int blueId, int entryFee)
    {
        int id = Matches.Count + 1;
        var m = new Match { Id = id, RedId = redId, BlueId = blueId, Port = FirstRoomPort + id, EntryFee = entryFee, Prize = RcPrize, Status = 1 };
        Matches.Add(m);
        return m;
    }

    public (int wins, int losses) L10(int userId)
    {
        var last = Matches.Where(m => m.Settled && (m.RedId == userId || m.BlueId == userId)).OrderByDescending(m => m.Id).Take(10).ToList();
        int wins = last.Count(m => m.WinnerId == userId);
        return (wins, last.Count - wins);
    }
}
