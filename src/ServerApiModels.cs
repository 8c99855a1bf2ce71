/*
 * Defines serializable response shapes for the server API, plus the matchmaking logic that
 * interprets them. A matchmaking response carries a red and a blue branch. IsMatchReady accepts it
 * when both branches share a positive port and match_id, and either each lists two or more players
 * or the branches list different users. SelectTeamPayload then picks the local user's branch.
 * TryResolveMyAndOpponent pulls the local and rival players from that branch, or from the other
 * branch when it has fewer than two players. A userId of 0 matches no player in any lookup.
 */
using System;

public static class RcPack
{
    public const string Usd5 = "usd_5";
    public const string Usd20 = "usd_20";
    public const string Usd50 = "usd_50";

    public static bool IsValid(string packId)
    {
        // Exact, case-sensitive match against the three pack ids. Null or any other text is
        // invalid.
        return packId == Usd5 || packId == Usd20 || packId == Usd50;
    }
}

[Serializable]
public class AuthApiResponse
{
    public bool ok;
    public string error;
    public string token;
}

[Serializable]
public class AuthUserApiResponse
{
    public bool ok;
    public string error;
    public UserData user;
}

[Serializable]
public class MatchmadePlayer
{
    public string Name;
    public long LastSeen;
    public int l10_wins;
    public int l10_losses;
    public int UserId;
    public float rc;
}

[Serializable]
public class MatchmadeTeamPayload
{
    public MatchmadePlayer[] Players;
    public string GameName;
    public int Port;
    public long InitTime;
    public bool instance_started;
    public int match_id;
    public int entry_fee;
    public int rc_prize;
    public string your_team;
}

[Serializable]
public class MatchmadeResponse
{
    public bool ok;
    public int entry_fee;
    public int rc_prize;
    public MatchmadeTeamPayload for_red;
    public MatchmadeTeamPayload for_blue;
    public string your_team;

    public static bool TeamPayloadHasPort(MatchmadeTeamPayload p)
    {
        // A null branch or a port of zero or less counts as not ready.
        return p != null && p.Port > 0;
    }

    /// <summary>
    /// Both branches share match_id and port and each lists at least two players.
    /// </summary>
    public static bool IsMatchReadyDuplicateRosters(MatchmadeResponse e)
    {
        // A null response gives null here, which is not true, so it is rejected as not ready.
        if (e?.ok != true)
            return false;
        if (!TeamPayloadHasPort(e.for_red) || !TeamPayloadHasPort(e.for_blue))
            return false;
        if (e.for_red.Players == null || e.for_blue.Players == null)
            return false;
        if (e.for_red.match_id != e.for_blue.match_id || e.for_red.Port != e.for_blue.Port)
            return false;
        // Roster contents are not compared; sizes alone decide.
        return e.for_red.Players.Length >= 2 && e.for_blue.Players.Length >= 2;
    }

    /// <summary>
    /// Distinct humans on red and blue with matching match_id and port (e.g. 1v1, or rare split partial).
    /// </summary>
    public static bool IsMatchReadySplitRosters(MatchmadeResponse e)
    {
        if (e?.ok != true)
            return false;
        if (!TeamPayloadHasPort(e.for_red) || !TeamPayloadHasPort(e.for_blue))
            return false;
        if (e.for_red.Players == null || e.for_blue.Players == null)
            return false;
        if (e.for_red.match_id != e.for_blue.match_id || e.for_red.Port != e.for_blue.Port)
            return false;
        if (e.for_red.Players.Length < 1 || e.for_blue.Players.Length < 1)
            return false;
        // The first players must differ. Beyond that, two one-player rosters pass at once, and
        // larger ones fail if any user appears on both sides. Example: red [7] and blue [9] pass;
        // red [7, 9] and blue [9, 7] fail here but pass the duplicate check.
        int userIdOnRed = e.for_red.Players[0].UserId;
        int userIdOnBlue = e.for_blue.Players[0].UserId;
        if (userIdOnRed == userIdOnBlue)
            return false;
        if (e.for_red.Players.Length == 1 && e.for_blue.Players.Length == 1)
            return true;
        foreach (var player in e.for_red.Players)
            foreach (var otherPlayer in e.for_blue.Players)
                if (player.UserId == otherPlayer.UserId)
                    return false;
        return true;
    }

    public static bool IsMatchReady(MatchmadeResponse e)
    {
        // Either shape is enough. Both checks repeat the ok, port, null-roster and shared match_id
        // and port tests.
        return IsMatchReadyDuplicateRosters(e) || IsMatchReadySplitRosters(e);
    }

    static bool PayloadContainsUserId(MatchmadeTeamPayload p, int userId)
    {
        if (p?.Players == null || userId == 0)
            return false;
        for (int i = 0; i < p.Players.Length; i++)
        {
            if (p.Players[i].UserId == userId)
                return true;
        }
        return false;
    }

    static int IndexOfUserId(MatchmadePlayer[] players, int userId)
    {
        // Returns the first matching index, or -1 for a null array, userId 0 or no match.
        if (players == null || userId == 0)
            return -1;
        for (int i = 0; i < players.Length; i++)
        {
            if (players[i].UserId == userId)
                return i;
        }
        return -1;
    }

    static bool SamePlayerOrder(MatchmadePlayer[] a, MatchmadePlayer[] b)
    {
        // Compares UserIds position by position and requires equal lengths, so [7, 9] and [9, 7]
        // differ.
        if (a == null || b == null || a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i].UserId != b[i].UserId)
                return false;
        }
        return true;
    }

    /// <summary>For two identical two-player rosters: slot 0 maps to for_red, slot 1 to for_blue.</summary>
    static MatchmadeTeamPayload SelectDuplicateRosterBySlot(MatchmadeResponse env, int userId)
    {
        // Applies only when both rosters have exactly two players with the same UserIds in the
        // same order. Otherwise it returns null so the caller tries other rules. Example: both [7,
        // 9] with userId 9 gives for_blue.
        MatchmadePlayer[] r = env.for_red?.Players;
        MatchmadePlayer[] b = env.for_blue?.Players;
        if (r == null || b == null)
            return null;
        if (r.Length != 2 || b.Length != 2)
            return null;
        if (!SamePlayerOrder(r, b))
            return null;
        int ir = IndexOfUserId(r, userId);
        if (ir == 0)
            return env.for_red;
        if (ir == 1)
            return env.for_blue;
        return null;
    }

    /// <summary>
    /// Prefers your_team if present; else the branch that alone contains userId; when both branches list
    /// userId, slot mapping, then teamDisambiguation. Falls back to for_red.
    /// </summary>
    public static MatchmadeTeamPayload SelectTeamPayload(MatchmadeResponse env, int userId, Team? teamDisambiguation = null)
    {
        if (env == null)
            return null;
        if (!string.IsNullOrEmpty(env.your_team))
        {
            // Trimmed and lower-cased, so " Blue " picks for_blue. Any other non-empty value falls
            // through to the membership checks.
            string yt = env.your_team.Trim().ToLowerInvariant();
            if (yt == "red")
                return env.for_red;
            if (yt == "blue")
                return env.for_blue;
        }
        bool inRed = PayloadContainsUserId(env.for_red, userId);
        bool inBlue = PayloadContainsUserId(env.for_blue, userId);
        if (inRed && !inBlue)
            return env.for_red;
        if (inBlue && !inRed)
            return env.for_blue;
        // Reached when both branches list the user: slot mapping first, then the caller's hint.
        // Only if both fail is the warning logged before the for_red fallback.
        if (inRed && inBlue)
        {
            var bySlot = SelectDuplicateRosterBySlot(env, userId);
            if (bySlot != null)
                return bySlot;
            if (teamDisambiguation.HasValue)
            {
                if (teamDisambiguation.Value == Team.Red)
                    return env.for_red;
                if (teamDisambiguation.Value == Team.Blue)
                    return env.for_blue;
            }
            UnityEngine.Debug.LogWarning("MatchmadeResponse: both sides list this user but roster is not 1v1 duplicate order; set root your_team on the server or pass team disambiguation.");
        }
        // Also the result, with no warning, when neither branch lists the user.
        return env.for_red;
    }

    /// <summary>Pick local player and rival after <see cref="SelectTeamPayload"/>.</summary>
    public static bool TryResolveMyAndOpponent(MatchmadeResponse env, MatchmadeTeamPayload branch, int userId, out MatchmadePlayer myPlayer, out MatchmadePlayer opponentPlayer)
    {
        myPlayer = null;
        opponentPlayer = null;
        if (env == null || branch == null || branch.Players == null || userId == 0)
            return false;
        // The pairing goes by reference. Anything that is not the very for_blue object, whether
        // for_red or an unrelated payload, is paired with for_blue.
        var opp = ReferenceEquals(branch, env.for_blue) ? env.for_red : env.for_blue;
        // A branch with two or more players holds both sides, so the rival is its first player
        // with a different UserId and the other branch is ignored.
        if (branch.Players.Length >= 2)
        {
            for (int i = 0; i < branch.Players.Length; i++)
            {
                if (branch.Players[i].UserId == userId)
                {
                    myPlayer = branch.Players[i];
                    break;
                }
            }
            if (myPlayer == null)
                return false;
            for (int i = 0; i < branch.Players.Length; i++)
            {
                if (branch.Players[i].UserId != myPlayer.UserId)
                {
                    opponentPlayer = branch.Players[i];
                    break;
                }
            }
            return opponentPlayer != null;
        }

        for (int i = 0; i < branch.Players.Length; i++)
        {
            if (branch.Players[i].UserId == userId)
            {
                myPlayer = branch.Players[i];
                break;
            }
        }
        if (myPlayer == null && branch.Players.Length == 1 && branch.Players[0].UserId == userId)
            myPlayer = branch.Players[0];

        // For a branch with fewer than two players, the rival is the first other-branch player
        // whose UserId differs from the local user's.
        if (opp?.Players != null)
        {
            for (int i = 0; i < opp.Players.Length; i++)
            {
                if (opp.Players[i].UserId != userId)
                {
                    opponentPlayer = opp.Players[i];
                    break;
                }
            }
            // If the only other-branch player has the local UserId, it is still taken, but the
            // final check rejects the pair.
            if (opponentPlayer == null && opp.Players.Length == 1)
                opponentPlayer = opp.Players[0];
        }
        // Example: branch red [7], blue [9] and userId 7 give players 7 and 9 and return true. An
        // empty branch leaves myPlayer null and returns false.
        return myPlayer != null && opponentPlayer != null && myPlayer.UserId != opponentPlayer.UserId;
    }
}

[Serializable]
public class PingReportApiResponse
{
    public bool ok;
    public string error;
    public PingReportData report;
}

[Serializable]
public class PingReportData
{
    public int id;
    public int user_id;
    public int match_id;
    public int ping;
    public string ip_address;
    public string created_at;
}

[Serializable]
public class PlayerProfileApiResponse
{
    public bool ok;
    public string error;
    public int player_id;
    public string username;
    public string email;
    public int days_since_registration;
    public int matches_played;
    public float win_ratio;
}

[Serializable]
public class PurchaseRcApiResponse
{
    public bool ok;
    public string error;
}

[Serializable]
public class UserData
{
    public int id;
    public string username;
    public string email;
    public int cc;
    public int rc;
    public string created_at;
    public string last_logged_at;
}
