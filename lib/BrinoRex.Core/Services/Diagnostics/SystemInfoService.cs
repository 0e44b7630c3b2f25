using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>Operating system figures of the running process.</summary>
public sealed record OsInfo(string Description, string Architecture, int ProcessorCount, int ProcessId, string MachineName);

/// <summary>Runtime figures of the running process.</summary>
public sealed record RuntimeInfo(string FrameworkDescription, string ClrVersion, bool Is64BitProcess, TimeSpan Uptime);

/// <summary>Managed memory and garbage collection figures.</summary>
public sealed record MemoryInfo(long TotalBytes, int Gen0Collections, int Gen1Collections, int Gen2Collections, string LatencyMode);

/// <summary>One loaded assembly.</summary>
public sealed record AssemblyInfo(string Name, string Version);

/// <summary>Process environment figures.</summary>
public sealed record EnvironmentInfo(string CurrentDirectory, string Culture, int MinWorkerThreads, int MinIoThreads);

/// <summary>
/// A snapshot of the running process.
/// </summary>
public sealed record SystemInfoSnapshot(
    DateTimeOffset Timestamp,
    OsInfo Os,
    RuntimeInfo Runtime,
    MemoryInfo Memory,
    IReadOnlyList<AssemblyInfo> Assemblies,
    EnvironmentInfo Environment);

/// <summary>
/// Live performance figures of the running process. CPU usage is measured since the previous sample.
/// </summary>
public sealed record PerformanceSnapshot(
    DateTimeOffset Timestamp,
    double CpuUsagePercent,
    long WorkingSetBytes,
    long PrivateMemoryBytes,
    long GcHeapBytes,
    long TotalAllocatedBytes,
    double AllocationRateBytesPerSecond,
    int Gen0Collections,
    int Gen1Collections,
    int Gen2Collections,
    TimeSpan TotalGcPause,
    int ThreadCount,
    int ThreadPoolThreadCount,
    long PendingWorkItemCount,
    long LockContentionCount);

/// <summary>
/// Reads system and performance figures of the running process.
/// </summary>
public interface ISystemInfoService
{
    /// <summary>Takes a snapshot of the running process.</summary>
    SystemInfoSnapshot GetSnapshot();

    /// <summary>Takes a performance sample.</summary>
    PerformanceSnapshot GetPerformance();

    /// <summary>Runs a full, blocking garbage collection.</summary>
    void ForceGc();
}

/// <summary>
/// <see cref="ISystemInfoService"/> over <see cref="RuntimeInformation"/>, <see cref="Environment"/>,
/// <see cref="GC"/> and the current <see cref="Process"/>.
/// </summary>
public sealed class SystemInfoService : ISystemInfoService
{
    /// <summary>
    /// Unit names indexed by the number of divisions by 1024, so TB is the largest unit shown.
    /// </summary>
    private static readonly string[] ByteUnits = ["B", "KB", "MB", "GB", "TB"];
    private readonly object _gate = new();
    /// <summary>
    /// The three baselines hold the previous sample's readings; _lastTicks of 0 means no sample has
    /// been taken yet.
    /// </summary>
    private TimeSpan _lastCpu;
    private long _lastAllocated;
    private long _lastTicks;

    /// <inheritdoc />
    public SystemInfoSnapshot GetSnapshot()
    {
        ThreadPool.GetMinThreads(out int minWorker, out int minIo);
        return new SystemInfoSnapshot(
            DateTimeOffset.Now,
            new OsInfo(
                RuntimeInformation.OSDescription,
                RuntimeInformation.OSArchitecture.ToString(),
                Environment.ProcessorCount,
                GetProcessId(),
                GetMachineName()),
            new RuntimeInfo(
                RuntimeInformation.FrameworkDescription,
                Environment.Version.ToString(),
                Environment.Is64BitProcess,
                GetUptime()),
            new MemoryInfo(
                GC.GetTotalMemory(forceFullCollection: false),
                GC.CollectionCount(0),
                GC.CollectionCount(1),
                GC.CollectionCount(2),
                GCSettings.LatencyMode.ToString()),
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .Select(assembly => assembly.GetName())
                .Select(name => new AssemblyInfo(name.Name ?? "?", name.Version?.ToString() ?? "-"))
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            new EnvironmentInfo(
                Environment.CurrentDirectory,
                CultureInfo.CurrentCulture.Name,
                minWorker,
                minIo));
    }

    /// <inheritdoc />
    public PerformanceSnapshot GetPerformance()
    {
        // Disposed at the end of the call. Null where the platform gives no process object; CPU
        // time then reads as zero and the thread and private memory figures as 0.
        using var process = TryGetProcess();
        TimeSpan cpu = process?.TotalProcessorTime ?? TimeSpan.Zero;
        long allocated = GC.GetTotalAllocatedBytes();
        long now = Stopwatch.GetTimestamp();
        double cpuPercent;
        double allocationRate;
        // The three baselines are read and replaced together, so one caller never mixes another
        // caller's old and new values.
        lock (_gate)
        {
            // On the first call there is no baseline, so elapsed is 0 and both CPU and allocation
            // rate report 0. That call only stores the baseline.
            double elapsedSeconds = _lastTicks == 0 ? 0 : Stopwatch.GetElapsedTime(_lastTicks, now).TotalSeconds;
            // CPU time is spread over all cores. Example: 0.5 s of CPU over 1 s on 4 cores gives
            // 0.5 / 1 / 4 * 100 = 12.5 %. The result is kept within 0..100.
            cpuPercent = elapsedSeconds <= 0
                ? 0
                : Math.Clamp((cpu - _lastCpu).TotalSeconds / elapsedSeconds / Environment.ProcessorCount * 100, 0, 100);
            allocationRate = elapsedSeconds <= 0 ? 0 : (allocated - _lastAllocated) / elapsedSeconds;
            _lastCpu = cpu;
            _lastAllocated = allocated;
            _lastTicks = now;
        }

        return new PerformanceSnapshot(
            DateTimeOffset.Now,
            cpuPercent,
            process?.WorkingSet64 ?? Environment.WorkingSet,
            process?.PrivateMemorySize64 ?? 0,
            GC.GetGCMemoryInfo().HeapSizeBytes,
            allocated,
            allocationRate,
            GC.CollectionCount(0),
            GC.CollectionCount(1),
            GC.CollectionCount(2),
            GC.GetTotalPauseDuration(),
            process?.Threads.Count ?? 0,
            ThreadPool.ThreadCount,
            ThreadPool.PendingWorkItemCount,
            Monitor.LockContentionCount);
    }

    /// <inheritdoc />
    public void ForceGc()
    {
        // The forced, compacting collection runs first. Waiting for finalizers and then collecting
        // again reclaims the objects those finalizers released.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    /// <summary>
    /// Formats a byte count with a binary unit: 512 gives "512 B", 1536 gives "1.5 KB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        double value = bytes;
        int unit = 0;
        // Math.Abs lets negative counts scale too. The unit < check stops at TB, so 2^50 bytes
        // gives "1024 TB".
        while (Math.Abs(value) >= 1024 && unit < ByteUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Below 1024 the exact integer is printed, with no decimal.
        return unit == 0
            ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
            : value.ToString("0.#", CultureInfo.InvariantCulture) + " " + ByteUnits[unit];
    }

    /// <summary>
    /// Formats an uptime: "2d 03:04:05" from one day up, else "03:04:05".
    /// </summary>
    public static string FormatUptime(TimeSpan uptime)
    {
        // A negative uptime prints as "00:00:00".
        if (uptime < TimeSpan.Zero)
        {
            uptime = TimeSpan.Zero;
        }

        // "hh" holds only the hours within a day, so the days go in front: 1 day 2 hours gives "1d
        // 02:00:00".
        string time = uptime.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        return uptime.Days > 0 ? $"{uptime.Days}d {time}" : time;
    }

    private static int GetProcessId()
    {
        try
        {
            return Environment.ProcessId;
        }
        catch (PlatformNotSupportedException)
        {
            // -1 stands for an unknown process id where the platform has none.
            return -1;
        }
    }

    private static string GetMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (InvalidOperationException)
        {
            return "-";
        }
    }

    private static TimeSpan GetUptime()
    {
        using var process = TryGetProcess();
        try
        {
            if (process is not null)
            {
                // StartTime is local time, so it is compared with DateTime.Now.
                return DateTime.Now - process.StartTime;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
        }

        // The fallback is time since the system started, not the process, so it can overstate
        // uptime.
        return TimeSpan.FromMilliseconds(Environment.TickCount64);
    }

    private static Process? TryGetProcess()
    {
        try
        {
            return Process.GetCurrentProcess();
        }
        catch (PlatformNotSupportedException)
        {
            return null;
        }
    }
}
