using System;

public static class GameEvents
{
    /// <summary>Raised by GameManager with the newly selected puck, or null when none is selected.</summary>
    public static Action<Puck> OnSelectedPuckChanged;
}
