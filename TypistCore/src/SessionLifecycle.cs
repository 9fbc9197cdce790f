/*
 * Classifies session phases for blocking and display, and keeps an atomic generation counter whose
 * latest value alone counts as current.
 */
namespace TypistCore;

public static class SessionAvailability
{
    public static bool BlocksNewTask(SessionPhase phase) =>
        phase is not (SessionPhase.Idle or SessionPhase.Verifying or SessionPhase.Completed or SessionPhase.Cancelled or SessionPhase.Failed);

    public static bool ShowsResult(SessionPhase phase) =>
        phase.IsTerminal || phase is SessionPhase.Verifying;

    public static bool ShowsSession(SessionPhase phase) =>
        BlocksNewTask(phase) || ShowsResult(phase);
}

public sealed class SessionGeneration
{
    private long _current;
    public long Current => Interlocked.Read(ref _current);

    /// <summary>
    /// The first call returns 1, and each call makes every earlier value fail IsCurrent.
    /// </summary>
    public long Next() => Interlocked.Increment(ref _current);

    public bool IsCurrent(long generation) => generation == Current;
}
