using System;

/// <summary>
/// Matchmaker settings reply (GET /cupid/settings).
/// </summary>
[Serializable]
public class CupidSettings
{
    public bool ok;
    public int entry_fee;
    public int rc_prize;
    public string password;
}
