namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// When a scheduled task runs: first at <see cref="FirstRunAt"/>, then every <see cref="Interval"/>.
/// </summary>
public sealed record BrinoRexBackgroundTaskSchedule
{
    private BrinoRexBackgroundTaskSchedule(TimeSpan interval, DateTimeOffset firstRunAt)
    {
        Interval = interval;
        FirstRunAt = firstRunAt;
    }

    /// <summary>Gets the time between two runs.</summary>
    public TimeSpan Interval { get; }

    /// <summary>Gets the time of the first run.</summary>
    public DateTimeOffset FirstRunAt { get; }

    /// <summary>
    /// Runs the task at <paramref name="firstRunAt"/> and then every <paramref name="interval"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The interval is not positive.</exception>
    public static BrinoRexBackgroundTaskSchedule Every(TimeSpan interval, DateTimeOffset firstRunAt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(interval, TimeSpan.Zero);
        return new BrinoRexBackgroundTaskSchedule(interval, firstRunAt);
    }

    /// <summary>
    /// The first run time after <paramref name="now"/> that keeps to the schedule's rhythm.
    /// </summary>
    public DateTimeOffset GetNextRunAfter(DateTimeOffset previousRunAt, DateTimeOffset now)
    {
        var next = previousRunAt + Interval;
        if (next > now)
        {
            return next;
        }

        // Runs missed while the program was busy or stopped are not made up one by one.
        var missed = (long)((now - previousRunAt).Ticks / Interval.Ticks);
        return previousRunAt + TimeSpan.FromTicks(Interval.Ticks * (missed + 1));
    }
}
