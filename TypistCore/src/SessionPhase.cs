namespace TypistCore;

/// <summary>Where a typing session stands.</summary>
public enum SessionPhase
{
    Idle,
    Typing,
    Verifying,
    Completed,
    Cancelled,
    Failed
}

public static class SessionPhaseExtensions
{
    extension(SessionPhase phase)
    {
        /// <summary>The session has ended and will not move on.</summary>
        public bool IsTerminal => phase is SessionPhase.Completed or SessionPhase.Cancelled or SessionPhase.Failed;
    }
}
