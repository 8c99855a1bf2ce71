using UnityEngine;

/// <summary>
/// A script to stop a dedicated server from running when nobody is playing.
/// Acts as a watchdog that quits the application when no players are connected for a while,
/// either because all players left or because nobody joined.
/// </summary>
public class ServerAutoClose : MonoBehaviour
{
    private int lastObservedPlayerCount = -1;
    private bool hasPlayerEverJoined;
    private float noPlayersTimer;
    
    private const float NoPlayersTimeoutSeconds = 65f;
    private int lastCountdownLoggedSecond = -1;

    private void Start()
    {
        Logger.Log("Starting auto close watchdog");
    }

    private void Update()
    {
        int currentCount = 0;
        try
        {
            // A failed query skips the frame without advancing the timer.
            currentCount = CupidConnector.GetActivePlayerConnectionCount();
        }
        catch (System.Exception ex)
        {
            Logger.Log($"Error getting active player connection count: {ex.Message}");
            return;
        }

        // Logs only when the count changes, not every frame.
        if (currentCount != lastObservedPlayerCount)
        {
            Logger.Log($"Active player connections: {currentCount}");
            lastObservedPlayerCount = currentCount;
        }

        // Players being present resets the countdown to zero, but the timer still advances this
        // frame.
        if (currentCount > 0)
        {
            hasPlayerEverJoined = true;
            noPlayersTimer = 0f;
            lastCountdownLoggedSecond = -1;
        }

        noPlayersTimer += Time.deltaTime;
        int secondsRemaining = Mathf.CeilToInt(NoPlayersTimeoutSeconds - noPlayersTimer);
        // Logs every tenth second once, for example at 60, 50 and so on down to 10.
        if (secondsRemaining > 0 &&
            secondsRemaining % 10 == 0 &&
            secondsRemaining != lastCountdownLoggedSecond)
        {
            lastCountdownLoggedSecond = secondsRemaining;
            Logger.Log($"Server will be closed due to no players in, {secondsRemaining}");
        }

        if (noPlayersTimer >= NoPlayersTimeoutSeconds)
        {
            if (hasPlayerEverJoined)
            {
                Logger.Log("All players left, exiting");
            }
            else
            {
                Logger.Log("No players joined, exiting");
            }

            // The room-closed report is sent before the process quits.
            GameManager.ReportDedicatedMatchRoomClosed();
            Application.Quit();
        }
    }
}
