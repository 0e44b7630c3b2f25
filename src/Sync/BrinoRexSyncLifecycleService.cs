/*
 * Decides when the app asks the sync engine to synchronize. It listens for user-state, settings
 * and app lifecycle events and turns each into a trigger. Each trigger is either queued as a
 * background task, when a task manager can be resolved, or run directly through RequestSyncAsync.
 * Queued tasks come back through ExecuteAsync, which decodes the trigger from the JSON payload and
 * makes the same request. RequestSyncAsync applies a per-trigger policy: auto-sync settings, a
 * non-blocking lock, remote session refresh and sign-in, failure backoff, minimum interval and
 * pending-change checks. Initialize subscribes and starts the periodic work, and Dispose undoes
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.BackgroundTasks;
using BrinoRex.Core.Services;
using BrinoRex.Core.Sync;
using BrinoRex.Sync.Engine;

namespace BrinoRex.App.Sync;

/// <summary>
/// Its Key matches the HandlerKey stamped on every request built here, so the task manager routes
/// those tasks back to ExecuteAsync.
/// </summary>
public class BrinoRexSyncLifecycleService : ISyncLifecycleService, IDisposable, IBrinoRexBackgroundTaskHandler
{
    /// <summary>
    /// Stamped on every request built here, and IsActiveSyncTask also uses it to recognize this
    /// handler's tasks.
    /// </summary>
    public const string BackgroundTaskHandlerKey = "brinorex.sync.lifecycle";
    /// <summary>
    /// Unique key of the single recurring auto-sync task; IsAutoSyncTask finds that task by this
    /// key so it can be cancelled.
    /// </summary>
    private const string AutoSyncTaskUniqueKey = "brinorex.sync.periodic";
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, so payloads
    /// from CreateSyncTaskRequest round-trip through GetTriggerFromPayload.
    /// </summary>
    private static readonly JsonSerializerOptions BackgroundTaskJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ISyncEngine _syncEngine;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly IAppSettingsService _appSettings;
    private readonly SyncOptions _syncOptions;
    private readonly ILogger<BrinoRexSyncLifecycleService> _logger;
    /// <summary>
    /// When null, TryGetBackgroundTaskManager returns null, and the service runs syncs directly and
    /// uses its own timer instead of scheduled tasks.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;
    private readonly IRemoteSyncSessionService? _remoteSyncSession;
    private readonly ISyncChangeDetector? _changeDetector;
    private readonly ISyncPendingStatusReporter? _syncPendingStatusReporter;
    private readonly ISyncLifecycleEventSource? _lifecycleEventSource;
    private readonly ISyncRealtimeHintService? _realtimeHintService;
    /// <summary>
    /// Stops a second Initialize from subscribing again; the flag is not synchronized.
    /// </summary>
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Only used when no background task manager is available; ReconfigureAutoSyncTaskAsync
    /// disposes it once a manager exists, so both mechanisms never fire together.
    /// </summary>
    private System.Threading.Timer? _autoSyncTimer;
    private System.Threading.Timer? _remoteSessionTimer;
    /// <summary>
    /// Taken with a zero timeout, so a refresh that overlaps another returns the cached state
    /// instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _remoteSessionRefreshLock = new(1, 1);
    /// <summary>
    /// Also taken with a zero timeout: a second concurrent request is reported as skipped rather
    /// than queued behind the first.
    /// </summary>
    private readonly SemaphoreSlim _syncRequestLock = new(1, 1);
    /// <summary>
    /// Awaited, not polled, so that reconfigurations run one at a time and their cancel and
    /// schedule calls never interleave.
    /// </summary>
    private readonly SemaphoreSlim _autoSyncTaskLock = new(1, 1);
    /// <summary>
    /// Stamped when a sync fails or throws and cleared when one succeeds;
    /// ShouldSkipForFailureBackoff reads it.
    /// </summary>
    private DateTimeOffset? _lastFailedSyncAt;
    /// <summary>
    /// Time of the last remote change query, used to throttle such queries by
    /// RemoteChangeCheckInterval.
    /// </summary>
    private DateTimeOffset? _lastRemoteChangeCheckAt;
    /// <summary>
    /// Last UserContextVersion seen; IsUserContextChanged compares against it and advances it.
    /// </summary>
    private long _lastObservedUserContextVersion;

    public BrinoRexSyncLifecycleService(
        ISyncEngine syncEngine,
        ICurrentUserProvider currentUserProvider,
        IAppSettingsService appSettings,
        SyncOptions syncOptions,
        ILogger<BrinoRexSyncLifecycleService> logger,
        IRemoteSyncSessionService? remoteSyncSession = null,
        ISyncChangeDetector? changeDetector = null,
        ISyncLifecycleEventSource? lifecycleEventSource = null,
        ISyncPendingStatusReporter? syncPendingStatusReporter = null,
        ISyncRealtimeHintService? realtimeHintService = null,
        IServiceProvider? serviceProvider = null)
    {
        // The first five dependencies are required; the optional ones stay null when not supplied,
        // and every use checks for that.
        _syncEngine = syncEngine ?? throw new ArgumentNullException(nameof(syncEngine));
        _currentUserProvider = currentUserProvider ?? throw new ArgumentNullException(nameof(currentUserProvider));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _syncOptions = syncOptions ?? throw new ArgumentNullException(nameof(syncOptions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _serviceProvider = serviceProvider;
        _remoteSyncSession = remoteSyncSession;
        _changeDetector = changeDetector;
        _syncPendingStatusReporter = syncPendingStatusReporter;
        _lifecycleEventSource = lifecycleEventSource;
        _realtimeHintService = realtimeHintService;
    }

    public string Key => BackgroundTaskHandlerKey;

    /// <summary>
    /// Later calls return at once, but the guard is not thread-safe.
    /// </summary>
    public void Initialize()
    {
        if (_initialized) return;
        _initialized = true;

        // Only this concrete provider exposes the change event and context version; with any other
        // provider no user-state event is subscribed.
        if (_currentUserProvider is BrinoRexCurrentUserProvider currentUserProvider)
        {
            // The baseline is recorded before subscribing, so a later event counts as a context
            // change only if the version moved after this point.
            _lastObservedUserContextVersion = currentUserProvider.UserContextVersion;
            currentUserProvider.UserStateChanged += OnUserStateChanged;
        }
        _appSettings.Changed += OnSettingsChanged;
        if (_lifecycleEventSource is not null)
        {
            _lifecycleEventSource.EventRaised += OnLifecycleEventRaised;
        }

        _logger.LogInformation("SyncLifecycleService initialized");
        // Fire-and-forget: StartObservedTask logs failures instead of leaving them unobserved.
        StartObservedTask(
            QueueOrRunSyncAsync(SyncLifecycleTrigger.Startup),
            "queue startup sync");
        ReconfigureRemoteSessionTimer();
        StartObservedTask(ReconfigureAutoSyncTaskAsync(), "configure auto sync task");
        StartObservedTask(EnsureRealtimeHintsAsync(), "ensure realtime sync hints");
    }

    /// <summary>
    /// A user change can flip CanTriggerSync and CanRefreshRemoteSession, so both periodic
    /// mechanisms are rebuilt before a sync is considered.
    /// </summary>
    private void OnUserStateChanged()
    {
        if (_disposed) return;
        ReconfigureRemoteSessionTimer();
        StartObservedTask(ReconfigureAutoSyncTaskAsync(), "configure auto sync task");
        // IsUserContextChanged runs first and stores the new version as a side effect; through
        // short-circuiting, CanTriggerSync is consulted only when the version did not move.
        if (IsUserContextChanged() || CanTriggerSync())
        {
            StartObservedTask(
                QueueOrRunSyncAsync(SyncLifecycleTrigger.UserChanged),
                "queue user sync");
        }
        // Uses restart rather than ensure, so a running hint service is restarted for the new user
        // when enabled, and stopped otherwise.
        StartObservedTask(RestartRealtimeHintsAsync(), "restart realtime sync hints");
    }

    /// <summary>
    /// Settings can toggle auto sync, so the timers, the scheduled task and the hints are
    /// re-evaluated; no sync is queued here.
    /// </summary>
    private void OnSettingsChanged()
    {
        if (_disposed) return;
        ReconfigureRemoteSessionTimer();
        StartObservedTask(ReconfigureAutoSyncTaskAsync(), "configure auto sync task");
        StartObservedTask(EnsureRealtimeHintsAsync(), "ensure realtime sync hints");
    }

    private void OnLifecycleEventRaised(SyncLifecycleEvent lifecycleEvent)
    {
        if (_disposed) return;
        // Event types not listed fall back to the AutoSync trigger and so run under the auto-sync
        // policy.
        var trigger = lifecycleEvent.Type switch
        {
            SyncLifecycleEventType.AppStarted => SyncLifecycleTrigger.Startup,
            SyncLifecycleEventType.AppResumed => SyncLifecycleTrigger.AppResume,
            SyncLifecycleEventType.AppPaused => SyncLifecycleTrigger.AppBackground,
            SyncLifecycleEventType.PageClosing => SyncLifecycleTrigger.PageClosing,
            _ => SyncLifecycleTrigger.AutoSync
        };
        StartObservedTask(
            QueueOrRunSyncAsync(trigger),
            $"queue {trigger} sync");
    }

    /// <summary>
    /// Progress goes from 5 to 100. A skipped request ends normally with the skip reason as its
    /// text; for example, a held request lock ends with "Another sync request is already running."
    /// A request that ran without a successful result throws, which marks the background task as
    /// failed.
    /// </summary>
    public async ValueTask ExecuteAsync(
        BrinoRexBackgroundTaskContext context,
        CancellationToken cancellationToken)
    {
        var trigger = GetTriggerFromPayload(context.PayloadJson);
        await context.ReportProgressAsync(5, "Preparing sync", cancellationToken).ConfigureAwait(false);

        var outcome = await RequestSyncAsync(trigger, cancellationToken).ConfigureAwait(false);
        if (!outcome.Executed)
        {
            await context.ReportProgressAsync(100, outcome.Detail, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (outcome.Result is { Success: true })
        {
            await context.ReportProgressAsync(100, outcome.Detail, cancellationToken).ConfigureAwait(false);
            return;
        }

        throw new InvalidOperationException(outcome.Detail);
    }

    /// <summary>
    /// Without a manager the sync runs inline and its outcome is discarded. With a manager, a
    /// queued or running task for the same trigger suppresses the enqueue, so repeated resume
    /// events collapse into one task.
    /// </summary>
    private async Task QueueOrRunSyncAsync(SyncLifecycleTrigger trigger)
    {
        if (_disposed) return;
        var backgroundTasks = TryGetBackgroundTaskManager();
        if (backgroundTasks is null)
        {
            await RequestSyncAsync(trigger).ConfigureAwait(false);
            return;
        }

        // The manager is initialized before its task list is read.
        await backgroundTasks.InitializeAsync().ConfigureAwait(false);
        var hasActiveTrigger = backgroundTasks.GetTasks().Any(task =>
            IsActiveSyncTask(task, trigger));
        if (hasActiveTrigger)
        {
            return;
        }

        await backgroundTasks.EnqueueAsync(CreateSyncTaskRequest(trigger)).ConfigureAwait(false);
    }

    /// <summary>
    /// Chooses between the timer fallback and a scheduled background task, and under the lock
    /// either schedules that task or cancels it.
    /// </summary>
    private async Task ReconfigureAutoSyncTaskAsync()
    {
        if (_disposed) return;
        var backgroundTasks = TryGetBackgroundTaskManager();
        if (backgroundTasks is null)
        {
            ReconfigureAutoSyncTimer();
            return;
        }

        _autoSyncTimer?.Dispose();
        _autoSyncTimer = null;

        await _autoSyncTaskLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await backgroundTasks.InitializeAsync().ConfigureAwait(false);
            // Scheduling also happens when only the remote session can be refreshed, so a later
            // tick can still reach the refresh and sign-in steps in RequestSyncAsync.
            var shouldSchedule = _syncOptions.AutoSyncEnabled &&
                                 _appSettings.AutoSync &&
                                 (CanTriggerSync() || CanRefreshRemoteSession());
            if (!shouldSchedule)
            {
                await CancelAutoSyncTaskAsync(backgroundTasks).ConfigureAwait(false);
                return;
            }

            var interval = GetAutoSyncInterval();
            // The first run is one interval after now, then it repeats every interval; with 15
            // minutes, the first tick comes 15 minutes after this call.
            await backgroundTasks.ScheduleAsync(
                CreateSyncTaskRequest(SyncLifecycleTrigger.AutoSync, AutoSyncTaskUniqueKey),
                BrinoRexBackgroundTaskSchedule.Every(interval, DateTimeOffset.UtcNow.Add(interval)))
                .ConfigureAwait(false);
        }
        finally
        {
            _autoSyncTaskLock.Release();
        }
    }

    /// <summary>
    /// Cancels every non-terminal task that carries the auto-sync unique key.
    /// </summary>
    private async Task CancelAutoSyncTaskAsync(IBrinoRexBackgroundTaskManager backgroundTasks)
    {
        foreach (var task in backgroundTasks.GetTasks().Where(IsAutoSyncTask))
        {
            await backgroundTasks.CancelAsync(task.Id).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An explicit unique key wins. Otherwise AutoSync gets none and other triggers get a
    /// per-trigger key; for example, AppResume becomes "brinorex.sync.appresume". The payload keeps
    /// the enum name, and only AutoSync tasks carry the connected-network refresh policy.
    /// </summary>
    private BrinoRexBackgroundTaskRequest CreateSyncTaskRequest(
        SyncLifecycleTrigger trigger,
        string? uniqueKey = null)
    {
        return new BrinoRexBackgroundTaskRequest
        {
            Name = GetTaskName(trigger),
            HandlerKey = BackgroundTaskHandlerKey,
            UniqueKey = uniqueKey ?? (trigger == SyncLifecycleTrigger.AutoSync
                ? null
                : $"brinorex.sync.{trigger.ToString().ToLowerInvariant()}"),
            Description = GetTaskDescription(trigger),
            PayloadJson = JsonSerializer.Serialize(new SyncBackgroundTaskPayload(trigger.ToString()), BackgroundTaskJsonOptions),
            Priority = BrinoRexBackgroundTaskPriority.Normal,
            ResumePolicy = BrinoRexBackgroundTaskResumePolicy.ResumeImmediately,
            SystemPolicy = trigger == SyncLifecycleTrigger.AutoSync
                ? BrinoRexBackgroundTaskSystemPolicy.Refresh(BrinoRexBackgroundTaskNetworkRequirement.Connected)
                : null
        };
    }

    /// <summary>
    /// Resolved on every call. It returns null after disposal, without a provider, or when the
    /// provider itself is disposed, and callers treat null as "no manager".
    /// </summary>
    private IBrinoRexBackgroundTaskManager? TryGetBackgroundTaskManager()
    {
        if (_disposed || _serviceProvider is null) return null;

        try
        {
            return _serviceProvider.GetService(typeof(IBrinoRexBackgroundTaskManager))
                as IBrinoRexBackgroundTaskManager;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing, blank, malformed or unrecognized payload maps to AutoSync. Parsing ignores case,
    /// so "appresume" also yields AppResume.
    /// </summary>
    private static SyncLifecycleTrigger GetTriggerFromPayload(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson)) return SyncLifecycleTrigger.AutoSync;
        try
        {
            var payload = JsonSerializer.Deserialize<SyncBackgroundTaskPayload>(payloadJson, BackgroundTaskJsonOptions);
            return Enum.TryParse<SyncLifecycleTrigger>(payload?.Trigger, true, out var trigger)
                ? trigger
                : SyncLifecycleTrigger.AutoSync;
        }
        catch (JsonException)
        {
            return SyncLifecycleTrigger.AutoSync;
        }
    }

    /// <summary>
    /// Running tasks count as active too, so a trigger that arrives while its own sync is running
    /// is dropped, not queued again.
    /// </summary>
    private static bool IsActiveSyncTask(BrinoRexBackgroundTaskSnapshot task, SyncLifecycleTrigger trigger)
    {
        return task.HandlerKey == BackgroundTaskHandlerKey &&
               task.Status is BrinoRexBackgroundTaskStatus.Queued or BrinoRexBackgroundTaskStatus.Running &&
               GetTriggerFromPayload(task.PayloadJson) == trigger;
    }

    /// <summary>
    /// Unlike IsActiveSyncTask, matches by ordinal unique key and any non-terminal status, whatever
    /// the trigger in the payload.
    /// </summary>
    private static bool IsAutoSyncTask(BrinoRexBackgroundTaskSnapshot task)
    {
        return string.Equals(task.UniqueKey, AutoSyncTaskUniqueKey, StringComparison.Ordinal) &&
               !task.IsTerminal;
    }

    /// <summary>
    /// Display name of the task; an unlisted trigger gets "Sync".
    /// </summary>
    private static string GetTaskName(SyncLifecycleTrigger trigger)
    {
        return trigger switch
        {
            SyncLifecycleTrigger.Startup => "Sync: Initial startup",
            SyncLifecycleTrigger.UserChanged => "Sync: User changed",
            SyncLifecycleTrigger.AutoSync => "Sync: Auto sync",
            SyncLifecycleTrigger.AppResume => "Sync: App resume",
            SyncLifecycleTrigger.AppBackground => "Sync: App background",
            SyncLifecycleTrigger.PageClosing => "Sync: Page closing",
            _ => "Sync"
        };
    }

    private static string GetTaskDescription(SyncLifecycleTrigger trigger)
    {
        return trigger == SyncLifecycleTrigger.AutoSync
            ? "Scheduled synchronization with the configured BrinoRex data server."
            : "Synchronizes local data with the configured BrinoRex data server.";
    }

    /// <summary>
    /// A zero or negative configured interval falls back to the default.
    /// </summary>
    private TimeSpan GetAutoSyncInterval()
    {
        return _syncOptions.SyncInterval <= TimeSpan.Zero
            ? SyncTimingDefaults.SyncInterval
            : _syncOptions.SyncInterval;
    }

    /// <summary>
    /// The returned task is discarded; ObserveTaskAsync catches every exception, so none goes
    /// unobserved.
    /// </summary>
    private void StartObservedTask(Task task, string operation)
    {
        _ = ObserveTaskAsync(task, operation);
    }

    private async Task ObserveTaskAsync(Task task, string operation)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sync lifecycle background operation failed: {Operation}", operation);
        }
    }

    /// <summary>
    /// All five conditions must hold. Unlike CanRefreshRemoteSession, this needs IsAuthenticated
    /// but no session service or user id.
    /// </summary>
    private bool CanTriggerSync()
    {
        return _currentUserProvider.IsAuthenticated &&
               !_currentUserProvider.IsGuest &&
               _currentUserProvider.HasServerConfigured &&
               !_currentUserProvider.IsLocalMode &&
               _currentUserProvider.IsNetworkAvailable;
    }

    /// <summary>
    /// Requires a session service and a non-blank user id, but not authentication, so a linked but
    /// signed-out user still qualifies.
    /// </summary>
    private bool CanRefreshRemoteSession()
    {
        return _remoteSyncSession is not null &&
               !string.IsNullOrWhiteSpace(_currentUserProvider.UserId) &&
               !_currentUserProvider.IsGuest &&
               _currentUserProvider.HasServerConfigured &&
               !_currentUserProvider.IsLocalMode &&
               _currentUserProvider.IsNetworkAvailable;
    }

    /// <summary>
    /// Returns null when disposed or without a session service. It returns the cached state when
    /// another refresh holds the lock or when the refresh throws; the throw is logged.
    /// </summary>
    private async Task<RemoteSyncSessionState?> RefreshRemoteSessionAsync(string reason)
    {
        if (_disposed) return null;
        if (_remoteSyncSession is null) return null;
        if (!await _remoteSessionRefreshLock.WaitAsync(0).ConfigureAwait(false)) return _remoteSyncSession.CurrentState;

        try
        {
            _logger.LogDebug("Refreshing remote sync session: {Reason}", reason);
            return await _remoteSyncSession.RefreshAsync(
                    _currentUserProvider.UserId,
                    _currentUserProvider.IsGuest,
                    skipTokenValidation: true)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Remote sync session refresh failed for reason: {Reason}", reason);
            return _remoteSyncSession.CurrentState;
        }
        finally
        {
            _remoteSessionRefreshLock.Release();
        }
    }

    /// <summary>
    /// Steps in order: the auto-sync gate, the non-blocking lock, an optional session refresh, an
    /// optional sign-in followed by a second refresh, the precondition check, backoff, minimum
    /// interval, the pending-change check and then the engine call.
    /// </summary>
    private async Task<SyncRequestOutcome> RequestSyncAsync(SyncLifecycleTrigger trigger, CancellationToken cancellationToken = default)
    {
        if (_disposed) return SyncRequestOutcome.Skipped("Sync lifecycle service is disposed.");

        var policy = _syncOptions.LifecyclePolicies.Get(trigger);
        // Checked before the lock, so triggers that are switched off never compete for it.
        if (policy.RequiresAutoSync && (!_syncOptions.AutoSyncEnabled || !_appSettings.AutoSync))
        {
            return SyncRequestOutcome.Skipped("Auto sync is disabled.");
        }

        // Zero timeout: for example, a timer tick during a resume sync returns Skipped at once.
        if (!await _syncRequestLock.WaitAsync(0).ConfigureAwait(false))
        {
            return SyncRequestOutcome.Skipped("Another sync request is already running.");
        }

        try
        {
            var now = DateTimeOffset.UtcNow;
            RemoteSyncSessionState? remoteState = null;
            if (policy.RefreshRemoteSessionBeforeSync && CanRefreshRemoteSession())
            {
                remoteState = await RefreshRemoteSessionAsync(policy.Reason).ConfigureAwait(false);
            }
            // Sign-in is tried only when sync is not possible now and the policy asks for it. When
            // a token is obtained, the session is refreshed again before the preconditions are
            // re-checked.
            if (!CanTriggerSync() &&
                policy.RequestInteractiveRemoteLogin &&
                await TryAuthenticateRemoteSessionForSyncAsync(policy, remoteState).ConfigureAwait(false))
            {
                await RefreshRemoteSessionAsync(policy.Reason + " after remote login").ConfigureAwait(false);
            }
            if (!CanTriggerSync())
            {
                return SyncRequestOutcome.Skipped("Sync preconditions are not met.");
            }
            // Both checks use the same now, captured when the request began.
            if (ShouldSkipForFailureBackoff(policy, now) ||
                ShouldSkipForMinInterval(policy, now))
            {
                return SyncRequestOutcome.Skipped("Sync skipped by lifecycle policy.");
            }
            if (policy.RequiresPendingChanges && !await HasPendingChangesForPolicyAsync(policy, now).ConfigureAwait(false))
            {
                return SyncRequestOutcome.Skipped("No pending sync changes.");
            }

            // The only cancellation check before the engine call; the refresh and change-detection
            // steps take no token.
            cancellationToken.ThrowIfCancellationRequested();
            var result = await TriggerSyncAsync(policy, cancellationToken).ConfigureAwait(false);
            // Null means the engine threw; TriggerSyncAsync has already logged the exception and
            // stamped the failure time.
            if (result is null)
            {
                return SyncRequestOutcome.Failed("Sync failed before producing a result.");
            }

            if (!result.Success)
            {
                return SyncRequestOutcome.Failed(result.ErrorMessage ?? "Sync failed.", result);
            }

            // For example, 3 pushed and 7 pulled give "Synced 3 pushed and 7 pulled changes."
            return SyncRequestOutcome.Completed(
                result,
                $"Synced {result.PushedCount} pushed and {result.PulledCount} pulled changes.");
        }
        finally
        {
            _syncRequestLock.Release();
        }
    }

    /// <summary>
    /// Returns true only when prompting is enabled, the session can be refreshed, the state calls
    /// for sign-in and a non-blank access token comes back. Without a state from the caller, the
    /// cached state is used.
    /// </summary>
    private async Task<bool> TryAuthenticateRemoteSessionForSyncAsync(
        SyncTriggerPolicy policy,
        RemoteSyncSessionState? remoteState)
    {
        if (!_syncOptions.AutoPromptForRemoteLogin) return false;
        if (_remoteSyncSession is null || !CanRefreshRemoteSession()) return false;
        remoteState ??= _remoteSyncSession.CurrentState;
        if (!ShouldRequestInteractiveRemoteLogin(remoteState)) return false;

        try
        {
            _logger.LogInformation("Requesting interactive remote sign-in before sync: {Reason}", policy.Reason);
            var accessToken = await _remoteSyncSession.GetAccessTokenAsync().ConfigureAwait(false);
            return !string.IsNullOrWhiteSpace(accessToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Interactive remote sign-in failed before sync: {Reason}", policy.Reason);
            return false;
        }
    }

    /// <summary>
    /// All six must hold; a user who still needs email verification is never prompted.
    /// </summary>
    private static bool ShouldRequestInteractiveRemoteLogin(RemoteSyncSessionState state)
    {
        return state.HasActiveServer &&
               state.IsLinked &&
               !state.IsAuthenticated &&
               !state.RequiresEmailVerification &&
               !string.IsNullOrWhiteSpace(state.LocalUserId) &&
               !string.IsNullOrWhiteSpace(state.ServerKey);
    }

    /// <summary>
    /// Success clears the failure time, and a failed result or an exception stamps it. Cancellation
    /// is rethrown without stamping, so it does not start a backoff. A null StrategyFilter runs a
    /// full sync.
    /// </summary>
    private async Task<SyncResult?> TriggerSyncAsync(SyncTriggerPolicy policy, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Triggering sync: {Reason} ({Strategy})", policy.Reason, policy.StrategyFilter?.ToString() ?? "All");
            var result = policy.StrategyFilter.HasValue
                ? await _syncEngine.SyncAsync(policy.StrategyFilter.Value, cancellationToken).ConfigureAwait(false)
                : await _syncEngine.SyncAsync(cancellationToken).ConfigureAwait(false);
            _lastFailedSyncAt = result.Success ? null : DateTimeOffset.UtcNow;
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _lastFailedSyncAt = DateTimeOffset.UtcNow;
            _logger.LogError(ex, "Sync failed for reason: {Reason}", policy.Reason);
            return null;
        }
    }

    /// <summary>
    /// With MinInterval at 5 minutes and the last sync 3 minutes ago, the sync is skipped; if no
    /// sync has happened yet, it never is. A zero or negative value disables the check.
    /// </summary>
    private bool ShouldSkipForMinInterval(SyncTriggerPolicy policy, DateTimeOffset now)
    {
        if (policy.MinInterval <= TimeSpan.Zero) return false;
        var lastSyncAt = _syncEngine.LastSyncAt;
        return lastSyncAt.HasValue && now - lastSyncAt.Value < policy.MinInterval;
    }

    /// <summary>
    /// With a backoff of 2 minutes and the last failure 1 minute ago, the sync is skipped. A zero
    /// backoff, or no recorded failure, disables it.
    /// </summary>
    private bool ShouldSkipForFailureBackoff(SyncTriggerPolicy policy, DateTimeOffset now)
    {
        if (policy.FailureBackoff <= TimeSpan.Zero || !_lastFailedSyncAt.HasValue) return false;
        return now - _lastFailedSyncAt.Value < policy.FailureBackoff;
    }

    private async Task<bool> HasPendingChangesForPolicyAsync(SyncTriggerPolicy policy, DateTimeOffset now)
    {
        // Without a detector, changes are assumed, so the sync goes ahead.
        if (_changeDetector is null) return true;
        // Local changes are checked first, and finding some returns true without a remote query.
        if (policy.CheckLocalChanges &&
            await _changeDetector.HasLocalPendingChangesAsync().ConfigureAwait(false))
        {
            if (_syncPendingStatusReporter is not null)
            {
                await _syncPendingStatusReporter.RefreshPendingChangesAsync().ConfigureAwait(false);
            }
            return true;
        }

        if (!policy.CheckRemoteChanges) return false;
        if (!ShouldCheckRemoteChanges(policy, now)) return false;

        var syncUserId = GetSyncUserId();
        if (string.IsNullOrWhiteSpace(syncUserId)) return false;
        // Stamped before the query, so a query that throws still counts toward the throttle.
        _lastRemoteChangeCheckAt = now;

        var remoteChanges = await GetRemotePendingChangesAsync(syncUserId).ConfigureAwait(false);
        if (_syncPendingStatusReporter is not null)
        {
            await _syncPendingStatusReporter.UpdateRemotePendingChangesAsync(remoteChanges).ConfigureAwait(false);
        }
        return remoteChanges.HasChanges;
    }

    /// <summary>
    /// Prefers the detector that returns details; otherwise the yes/no answer maps to Unknown or
    /// None. The ! relies on the only caller returning early when _changeDetector is null.
    /// </summary>
    private async Task<SyncRemotePendingChanges> GetRemotePendingChangesAsync(string syncUserId)
    {
        if (_changeDetector is ISyncRemoteChangeDetailsDetector detailsDetector)
        {
            return await detailsDetector.GetRemotePendingChangesAsync(syncUserId).ConfigureAwait(false);
        }

        return await _changeDetector!.HasRemotePendingChangesAsync(syncUserId).ConfigureAwait(false)
            ? SyncRemotePendingChanges.Unknown()
            : SyncRemotePendingChanges.None();
    }

    /// <summary>
    /// A zero or negative interval always allows a check, as does the first check. With 10 minutes
    /// and the last check exactly 10 minutes ago, the check is allowed, because the comparison is
    /// &gt;=.
    /// </summary>
    private bool ShouldCheckRemoteChanges(SyncTriggerPolicy policy, DateTimeOffset now)
    {
        if (policy.RemoteChangeCheckInterval <= TimeSpan.Zero) return true;
        return !_lastRemoteChangeCheckAt.HasValue ||
               now - _lastRemoteChangeCheckAt.Value >= policy.RemoteChangeCheckInterval;
    }

    /// <summary>
    /// Prefers the sync-specific id when the provider implements it and returns non-null, otherwise
    /// uses UserId.
    /// </summary>
    private string? GetSyncUserId()
    {
        return (_currentUserProvider as ISyncUserIdProvider)?.SyncUserId
            ?? _currentUserProvider.UserId;
    }

    /// <summary>
    /// Always true with any other provider. Because the stored version advances, a second call at
    /// the same version returns false.
    /// </summary>
    private bool IsUserContextChanged()
    {
        if (_currentUserProvider is not BrinoRexCurrentUserProvider currentUserProvider) return true;
        var version = currentUserProvider.UserContextVersion;
        if (version == _lastObservedUserContextVersion) return false;
        _lastObservedUserContextVersion = version;
        return true;
    }

    /// <summary>
    /// Fallback used when there is no task manager; both settings and a usable user state must be
    /// present, or no timer is created.
    /// </summary>
    private void ReconfigureAutoSyncTimer()
    {
        _autoSyncTimer?.Dispose();
        _autoSyncTimer = null;

        if (!_syncOptions.AutoSyncEnabled || !_appSettings.AutoSync)
            return;

        if (!CanTriggerSync() && !CanRefreshRemoteSession())
            return;

        var interval = GetAutoSyncInterval();
        // Both the first delay and the period equal the interval. The callback starts a request
        // without awaiting it, and ticks that overlap are skipped by the request lock.
        _autoSyncTimer = new System.Threading.Timer(_ =>
        {
            _ = RequestSyncAsync(SyncLifecycleTrigger.AutoSync);
        }, null, interval, interval);
    }

    /// <summary>
    /// This timer only refreshes the session and never syncs. Its period is MinRetryInterval, or
    /// the default when that is zero or negative.
    /// </summary>
    private void ReconfigureRemoteSessionTimer()
    {
        _remoteSessionTimer?.Dispose();
        _remoteSessionTimer = null;

        if (!CanRefreshRemoteSession())
            return;

        var interval = _syncOptions.MinRetryInterval <= TimeSpan.Zero ? SyncTimingDefaults.MinRetryInterval : _syncOptions.MinRetryInterval;
        _remoteSessionTimer = new System.Threading.Timer(_ =>
        {
            _ = RefreshRemoteSessionAsync("remote session timer");
        }, null, interval, interval);
    }

    /// <summary>
    /// Starts the hints only when options and settings both allow them, and stops them otherwise;
    /// does nothing without a hint service.
    /// </summary>
    private Task EnsureRealtimeHintsAsync()
    {
        if (_realtimeHintService is null) return Task.CompletedTask;
        return _syncOptions.RealtimeHintsEnabled && _appSettings.AutoSync
            ? _realtimeHintService.StartAsync()
            : _realtimeHintService.StopAsync();
    }

    /// <summary>
    /// Same conditions as EnsureRealtimeHintsAsync, but it restarts instead of starting.
    /// </summary>
    private Task RestartRealtimeHintsAsync()
    {
        return _realtimeHintService is not null &&
               _syncOptions.RealtimeHintsEnabled &&
               _appSettings.AutoSync
            ? _realtimeHintService.RestartAsync()
            : _realtimeHintService?.StopAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// The flag is set first, so event handlers and async paths that check _disposed return early.
    /// StopAsync on the hints is not awaited.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_currentUserProvider is BrinoRexCurrentUserProvider currentUserProvider)
        {
            currentUserProvider.UserStateChanged -= OnUserStateChanged;
        }
        _appSettings.Changed -= OnSettingsChanged;
        if (_lifecycleEventSource is not null)
        {
            _lifecycleEventSource.EventRaised -= OnLifecycleEventRaised;
        }
        _autoSyncTimer?.Dispose();
        _remoteSessionTimer?.Dispose();
        _ = _realtimeHintService?.StopAsync();
    }

    /// <summary>
    /// Executed is false only for skips. Completed and Failed both set it, and ExecuteAsync tells
    /// them apart through Result.Success.
    /// </summary>
    private sealed record SyncRequestOutcome(
        bool Executed,
        SyncResult? Result,
        string Detail)
    {
        public static SyncRequestOutcome Skipped(string detail) => new(false, null, detail);

        public static SyncRequestOutcome Completed(SyncResult result, string detail) =>
            new(true, result, detail);

        public static SyncRequestOutcome Failed(string detail, SyncResult? result = null) =>
            new(true, result, detail);
    }

    /// <summary>
    /// With the web options this serializes as {"trigger":"AppResume"}, using the trigger's enum
    /// name.
    /// </summary>
    private sealed record SyncBackgroundTaskPayload(string Trigger);
}
