using Mirror;

/// <summary>
/// Server-side view of the match room's player connections.
/// </summary>
public static class CupidConnector
{
    public static int GetActivePlayerConnectionCount()
    {
        if (!NetworkServer.active)
            return 0;
        return NetworkServer.connections.Count;
    }
}
