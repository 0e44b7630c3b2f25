using Microsoft.Extensions.Logging;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Severity of a collected log line. The names are parsed from text, so they stay exactly these.
/// </summary>
public enum LogSeverity
{
    /// <summary>Trace and debug output.</summary>
    Debug,

    /// <summary>Information.</summary>
    Info,

    /// <summary>A warning.</summary>
    Warning,

    /// <summary>An error.</summary>
    Error,

    /// <summary>A critical failure.</summary>
    Critical
}

/// <summary>
/// One collected log line.
/// </summary>
public sealed record LogEntry(DateTimeOffset Timestamp, LogSeverity Severity, string Message, string? Source = null, string? StackTrace = null);

/// <summary>
/// The program's own log output, kept in a bounded in-memory buffer.
/// </summary>
public interface ILogCollectorService
{
    /// <summary>Raised for every collected line; may be raised on any thread.</summary>
    event Action<LogEntry>? OnLogAdded;

    /// <summary>Gets the number of lines kept.</summary>
    int Count { get; }

    /// <summary>
    /// Returns the kept lines, newest first, of exactly <paramref name="severity"/> when given and
    /// containing <paramref name="search"/> (case-insensitive, in message or source) when given.
    /// </summary>
    IReadOnlyList<LogEntry> GetLogs(LogSeverity? severity = null, string? search = null);

    /// <summary>Forgets every kept line.</summary>
    void Clear();
}

/// <summary>
/// <see cref="ILogCollectorService"/> as an <see cref="ILoggerProvider"/>: the host adds it to logging,
/// so every ILogger line of the program lands in the buffer.
/// </summary>
public sealed class LogCollectorService : ILogCollectorService, ILoggerProvider
{
    private readonly NewestFirstBuffer<LogEntry> _entries;

    public LogCollectorService(DiagnosticsOptions? options = null)
    {
        _entries = new NewestFirstBuffer<LogEntry>(options?.MaxLogEntries ?? 1000);
    }

    /// <inheritdoc />
    public event Action<LogEntry>? OnLogAdded;

    /// <inheritdoc />
    public int Count => _entries.Count;

    /// <inheritdoc />
    public IReadOnlyList<LogEntry> GetLogs(LogSeverity? severity = null, string? search = null)
    {
        return _entries.Snapshot(entry => (severity is null || entry.Severity == severity)
            && (string.IsNullOrWhiteSpace(search)
                || entry.Message.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                || entry.Source?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true));
    }

    /// <inheritdoc />
    public void Clear() => _entries.Clear();

    /// <summary>Adds a line to the buffer, dropping the oldest beyond the bound.</summary>
    public void Add(LogEntry entry)
    {
        _entries.Add(entry);
        OnLogAdded?.Invoke(entry);
    }

    /// <inheritdoc />
    public ILogger CreateLogger(string categoryName) => new CollectorLogger(this, categoryName);

    /// <inheritdoc />
    public void Dispose()
    {
    }

    /// <summary>Maps a logging level to the collector's severity (Trace counts as Debug).</summary>
    public static LogSeverity ToSeverity(LogLevel level) => level switch
    {
        LogLevel.Trace or LogLevel.Debug => LogSeverity.Debug,
        LogLevel.Information => LogSeverity.Info,
        LogLevel.Warning => LogSeverity.Warning,
        LogLevel.Error => LogSeverity.Error,
        _ => LogSeverity.Critical
    };

    private sealed class CollectorLogger(LogCollectorService owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            string message = formatter(state, exception);
            if (string.IsNullOrEmpty(message) && exception is not null)
            {
                message = exception.Message;
            }
            else if (exception is not null)
            {
                message += " (" + exception.GetType().Name + ": " + exception.Message + ")";
            }

            owner.Add(new LogEntry(DateTimeOffset.Now, ToSeverity(logLevel), message, category, exception?.StackTrace));
        }
    }
}
