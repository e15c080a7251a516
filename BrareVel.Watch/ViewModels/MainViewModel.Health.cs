/*
 * Builds the watcher's health view: it merges and de-duplicates log lines, finds log folders,
 * state paths and version text, and samples CPU, RAM and disk into percentages, text and brushes.
 * Status and health-snapshot events from background services are posted to the UI thread. There
 * they update fields, then rerun UpdateDoctor, which sets one verdict through a chain of checks
 * where the first match wins. UpdateDoctor, the Linux runtime probe and RebuildHealthRows share
 * _lastApiStatus, _linuxRuntimeProbe and the SaaS timestamps. RestartJobTracking tears down and
 * recreates the tracking services that raise those events, choosing them by operating system and
 * by whether an API base is configured.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using BrareVel.Watch.Services;
using SkiaSharp;

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The key joins the UTC timestamp in round-trip "O" format, the numeric level, category,
    /// message and details with '|'. A local and a UTC timestamp for the same instant therefore
    /// give the same key.
    /// </summary>
    private static string CreateRawLogIdentity(LogLine line) => $"{NormalizeToUtc(line.Timestamp):O}|{(int)line.Level}|{line.Category}|{line.Message}|{line.Details}";

    /// <summary>
    /// Groups come out in the order their key first appears in the time-sorted sequence, and each
    /// group keeps its last element. Only the newest maxLines survive.
    /// </summary>
    private static List<LogLineVm> MergePresentedLogLines(IEnumerable<LogLineVm> first, IEnumerable<LogLineVm> second, int maxLines)
    {
        return TakeLastOrAll(first.Concat(second)
            .OrderBy(line => line.TimestampUtc)
            .GroupBy(CreatePresentedLogIdentity, StringComparer.Ordinal)
            .Select(group => group.Last()), maxLines)
            .ToList();
    }

    /// <summary>
    /// Because the identity includes the timestamp, duplicates share it and the output stays
    /// sorted. Example: first A@10:00, B@10:01; second B@10:01, C@10:02; maxLines 2 gives A,B,B,C,
    /// then A,B,C, then B,C.
    /// </summary>
    private static List<LogLine> MergeRawLogLines(IEnumerable<LogLine> first, IEnumerable<LogLine> second, int maxLines)
    {
        return TakeLastOrAll(first.Concat(second)
            .OrderBy(line => NormalizeToUtc(line.Timestamp))
            .GroupBy(CreateRawLogIdentity, StringComparer.Ordinal)
            .Select(group => group.Last()), maxLines)
            .ToList();
    }

    /// <summary>
    /// A count of zero or less yields an empty sequence. Example: 5 items with count 3 skip 2 and
    /// return the last 3; 2 items with count 3 skip 0.
    /// </summary>
    private static IEnumerable<T> TakeLastOrAll<T>(IEnumerable<T> source, int count)
    {
        if (count <= 0)
        {
            return [];
        }

        // An existing list is reused as is. Any other source is materialized once, so Count and
        // Skip do not run the query twice.
        var list = source as IList<T> ?? source.ToList();
        var skip = Math.Max(0, list.Count - count);
        return list.Skip(skip);
    }

    /// <summary>
    /// Local times are shifted to UTC. Unspecified times are only relabelled as UTC and not
    /// shifted, so 10:00 Unspecified stays 10:00 UTC.
    /// </summary>
    private static DateTime NormalizeToUtc(DateTime timestamp)
    {
        return timestamp.Kind switch
        {
            DateTimeKind.Utc => timestamp,
            DateTimeKind.Local => timestamp.ToUniversalTime(),
            _ => DateTime.SpecifyKind(timestamp, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// The order is the fixed Linux agent folder (Linux only), then the configured directory, then
    /// each WatchConfig candidate. Only the WatchConfig candidates are skipped when already
    /// present, compared case-insensitively.
    /// </summary>
    private static IReadOnlyList<string> ResolveCandidateLogDirectories(string? configuredDirectory)
    {
        var result = new List<string>();

        if (OperatingSystem.IsLinux())
        {
            result.Add("/var/log/brarevel-agent");
        }

        if (!string.IsNullOrWhiteSpace(configuredDirectory))
        {
            result.Add(configuredDirectory);
        }

        foreach (var candidate in WatchConfig.CandidateLogDirectories)
        {
            if (!result.Contains(candidate, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(candidate);
            }
        }

        return result;
    }

    /// <summary>
    /// The first candidate that exists on disk wins. If none exists, it falls back to the first
    /// candidate even though it is missing, then to the configured value, then to an empty string.
    /// </summary>
    private static string ResolveBestLiveLogDirectory(string? configuredDirectory)
    {
        var candidates = ResolveCandidateLogDirectories(configuredDirectory);
        foreach (var candidate in candidates)
        {
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return candidates.FirstOrDefault() ?? configuredDirectory ?? string.Empty;
    }

    /// <summary>
    /// On Windows the file sits under the common application data folder; on every other OS the
    /// path is fixed. ProbeLinuxRuntime and the Linux polling service both read this path.
    /// </summary>
    private static string ResolveBestLiveStatePath()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BrareVel",
                "Agent",
                "agent-live-state.json");
        }

        return "/var/lib/brarevel-agent/agent-live-state.json";
    }

    /// <summary>
    /// The informational version is preferred, then the assembly version; "dev" is used only when
    /// both are blank.
    /// </summary>
    private static string ResolveWatchVersion()
    {
        var version = Assembly.GetExecutingAssembly()
                             .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                             ?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(version))
        {
            version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        }

        return string.IsNullOrWhiteSpace(version) ? "dev" : NormalizeVersionForDisplay(version);
    }

    private static string NormalizeVersionForDisplay(string version)
    {
        var normalized = version.Split('+', 2, StringSplitOptions.None)[0].Trim();
        if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[1..];
        }

        var segments = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 4 && segments.All(static segment => int.TryParse(segment, out _)) && segments[3] == "0")
        {
            return string.Join(".", segments[..3]);
        }

        return normalized;
    }

    /// <summary>
    /// Reads a one-shot message left at LinuxWatchUpdateMarkerPath into MaintenanceStatus on Linux
    /// only. Any I/O error leaves the status untouched.
    /// </summary>
    private void ApplyPendingUpdateMarker()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        try
        {
            if (!File.Exists(LinuxWatchUpdateMarkerPath))
            {
                return;
            }

            var pendingMessage = File.ReadAllText(LinuxWatchUpdateMarkerPath).Trim();
            // The file is deleted right after reading, so the message appears at most once across
            // restarts.
            File.Delete(LinuxWatchUpdateMarkerPath);
            if (!string.IsNullOrWhiteSpace(pendingMessage))
            {
                MaintenanceStatus = pendingMessage;
            }
        }
        catch
        {
            // Best effort only.
        }
    }

    /// <summary>
    /// Neither a failed result nor an exception reaches the caller; both become a MaintenanceStatus
    /// warning.
    /// </summary>
    private async Task EnsureDesktopIntegrationAsync()
    {
        try
        {
            var result = await _desktopIntegrationService.EnsureWatcherDesktopEntryAsync(CancellationToken.None);
            if (!result.Success)
            {
                MaintenanceStatus = "Desktop integration warning: " + result.Message;
            }
        }
        catch (Exception ex)
        {
            MaintenanceStatus = "Desktop integration warning: " + ex.Message;
        }
    }

    /// <summary>
    /// Each metric updates only when its read returns a value. On null the previous percent, text
    /// and brush stay. The percent keeps one decimal while the text shows a whole number.
    /// </summary>
    private void UpdateResourceStats()
    {
        var cpu = TryReadCpuUsagePercent();
        if (cpu is not null)
        {
            CpuUsagePercent = Math.Round(cpu.Value, 1);
            CpuUsageText = $"CPU {CpuUsagePercent:0}%";
            CpuUsageColor = BrushForUsage(CpuUsagePercent);
        }

        var ram = TryReadMemoryUsagePercent();
        if (ram is not null)
        {
            RamUsagePercent = Math.Round(ram.Value, 1);
            RamUsageText = $"RAM {RamUsagePercent:0}%";
            RamUsageColor = BrushForUsage(RamUsagePercent);
        }

        var disk = TryReadDiskUsagePercent();
        if (disk is not null)
        {
            DiskUsagePercent = Math.Round(disk.Value, 1);
            DiskUsageText = $"DISK {DiskUsagePercent:0}%";
            DiskUsageColor = BrushForUsage(DiskUsagePercent);
        }
    }

    /// <summary>
    /// On Linux this is system-wide busy time between two calls, taken from /proc/stat; elsewhere
    /// it is this process's average load since it started. Null means the value could not be read.
    /// </summary>
    private double? TryReadCpuUsagePercent()
    {
        try
        {
            if (OperatingSystem.IsLinux() && File.Exists("/proc/stat"))
            {
                var firstLine = File.ReadLines("/proc/stat").FirstOrDefault();
                if (string.IsNullOrWhiteSpace(firstLine))
                {
                    return null;
                }

                var parts = firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only the aggregate "cpu" line with at least four counters is used.
                if (parts.Length < 5 || parts[0] != "cpu")
                {
                    return null;
                }

                // Unparsable fields count as 0. In the standard /proc/stat layout, fields 3 and 4
                // after "cpu" are idle and iowait, and both count as idle.
                var values = parts.Skip(1).Select(static part => long.TryParse(part, out var value) ? value : 0L).ToArray();
                var idle = values.ElementAtOrDefault(3) + values.ElementAtOrDefault(4);
                var total = values.Sum();

                // The first call has no baseline: it stores the counters and reports 0.
                if (_lastCpuIdleTicks is null || _lastCpuTotalTicks is null)
                {
                    _lastCpuIdleTicks = idle;
                    _lastCpuTotalTicks = total;
                    return 0;
                }

                var idleDelta = idle - _lastCpuIdleTicks.Value;
                var totalDelta = total - _lastCpuTotalTicks.Value;
                _lastCpuIdleTicks = idle;
                _lastCpuTotalTicks = total;

                // Counters that did not advance or went backwards give null, so the previous
                // display is kept.
                if (totalDelta <= 0)
                {
                    return null;
                }

                // Example: totalDelta 400 and idleDelta 300 give (1 - 0.75) * 100 = 25%.
                return Math.Clamp((1.0 - (double)idleDelta / totalDelta) * 100.0, 0, 100);
            }

            // The fallback is this process's CPU time spread over all cores and wall time.
            // Example: 2000 ms CPU on 4 cores over 1000 ms elapsed gives 50%.
            using var currentProcess = Process.GetCurrentProcess();
            var elapsedMs = Math.Max(1, (DateTime.UtcNow - currentProcess.StartTime.ToUniversalTime()).TotalMilliseconds);
            return Math.Clamp(currentProcess.TotalProcessorTime.TotalMilliseconds / Math.Max(1, Environment.ProcessorCount) / elapsedMs * 100.0, 0, 100);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// On Linux this is MemTotal minus MemAvailable. Both are in kB, so the units cancel. A
    /// duplicate key would throw in ToDictionary and end in null.
    /// </summary>
    private static double? TryReadMemoryUsagePercent()
    {
        try
        {
            if (OperatingSystem.IsLinux() && File.Exists("/proc/meminfo"))
            {
                var map = File.ReadLines("/proc/meminfo")
                    .Select(line => line.Split(':', 2, StringSplitOptions.None))
                    .Where(parts => parts.Length == 2)
                    .ToDictionary(parts => parts[0], parts => ParseFirstLong(parts[1]));

                if (map.TryGetValue("MemTotal", out var total) && map.TryGetValue("MemAvailable", out var available) && total > 0)
                {
                    return Math.Clamp((double)(total - available) / total * 100.0, 0, 100);
                }
            }

            // The fallback measures only this process's managed heap against the memory available
            // to the GC, not system usage.
            var memory = GC.GetGCMemoryInfo();
            if (memory.TotalAvailableMemoryBytes <= 0)
            {
                return null;
            }

            var managedPercent = (double)GC.GetTotalMemory(forceFullCollection: false) / memory.TotalAvailableMemoryBytes * 100.0;
            return Math.Clamp(managedPercent, 0, 100);
        }
        catch
        {
            return null;
        }
    }

    private static double? TryReadDiskUsagePercent()
    {
        try
        {
            // Measures the drive holding the application's base directory, or "/" when no root can
            // be taken.
            var info = new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory) ?? "/");
            if (!info.IsReady || info.TotalSize <= 0)
            {
                return null;
            }

            // Used space is total minus space free to the current user. Example: 100 GB total with
            // 30 GB free gives 70%.
            return Math.Clamp((double)(info.TotalSize - info.AvailableFreeSpace) / info.TotalSize * 100.0, 0, 100);
        }
        catch
        {
            return null;
        }
    }

    private static long ParseFirstLong(string text)
    {
        // Takes the first space-separated token: "  16303780 kB" gives 16303780. Empty or
        // non-numeric text gives 0.
        return long.TryParse(text.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var value)
            ? value
            : 0L;
    }

    /// <summary>
    /// There are four bands: below 55, 55 to under 75, 75 to under 90, and 90 and up. Example: 80
    /// falls in the third band.
    /// </summary>
    private static IBrush BrushForUsage(double percent)
    {
        var color = "#4caf7d";
        if (percent >= 90)
        {
            color = "#e05c5c";
        }
        else if (percent >= 75)
        {
            color = "#f0a030";
        }
        else if (percent >= 55)
        {
            color = "#e2c044";
        }

        return new SolidColorBrush(Color.Parse(color));
    }

    private void OnStatusUpdated(AgentApiStatus status)
    {
        // Events may come from a service thread, so every field and property write is posted to
        // the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            // Stored for UpdateDoctor, which runs last here so it sees this status.
            _lastApiStatus = status;
            _healthMonitoring.UpdateFromApiStatus(status);

            if (status.IsReachable)
            {
                AgentStatusText = string.IsNullOrWhiteSpace(status.AgentMessage) ? (OperatingSystem.IsLinux() ? "Live state online" : "Local API online") : status.AgentMessage;
                AgentStatusColor = new SolidColorBrush(Color.Parse("#4caf7d"));
                UptimeText = status.UptimeText ?? "--";
                // The agent's own version is preferred and normalized the same way; this
                // assembly's version is used when it is blank.
                BrareVelVersion = string.IsNullOrWhiteSpace(status.Version) ? ResolveWatchVersion() : NormalizeVersionForDisplay(status.Version);
                ProviderLabel = "Browser: " + (string.IsNullOrWhiteSpace(status.ProviderLabel) || status.ProviderLabel == "Unknown" ? "Not Available" : status.ProviderLabel);
                ProviderStatusText = status.BrowserProviderConnected ? "Online" : "Offline";
                ProviderStatusColor = status.BrowserProviderConnected
                    ? new SolidColorBrush(Color.Parse("#4caf7d"))
                    : new SolidColorBrush(Color.Parse("#e05c5c"));
                // The provider message replaces MaintenanceStatus only when the agent is reachable
                // and the provider is disconnected. Any message containing "404" becomes a fixed
                // hint.
                if (!status.BrowserProviderConnected && !string.IsNullOrWhiteSpace(status.ProviderMessage))
                {
                    MaintenanceStatus = status.ProviderMessage.Contains("404")
                        ? "Browser provider test failed: Not found (404). Check provider config and API status."
                        : status.ProviderMessage;
                }
            }
            else
            {
                    // When unreachable, uptime, version and provider label keep their previous
                    // values.
                    AgentStatusText = string.IsNullOrWhiteSpace(status.AgentMessage) ? (OperatingSystem.IsLinux() ? "Live state unavailable" : "Local API optional (offline)") : status.AgentMessage;
                AgentStatusColor = new SolidColorBrush(Color.Parse("#f0a030"));
                ProviderStatusText = "Not Available";
                ProviderStatusColor = new SolidColorBrush(Color.Parse("#8892a0"));
            }

            UpdateDoctor();
        });
    }

    private void OnHealthSnapshotChanged(HealthSnapshot snapshot)
    {
        // Runs on the UI thread. A recovered snapshot does not clear an earlier MaintenanceStatus.
        Dispatcher.UIThread.Post(() =>
        {
            RuntimeState = snapshot.IsDegraded ? "Degraded" : "Nominal";
            HeartbeatState = snapshot.IsStaleHeartbeat ? "Stale" : "Fresh";
            RebuildHealthRows();

            if (snapshot.IsDegraded)
            {
                MaintenanceStatus = snapshot.Details;
            }
        });
    }

    /// <summary>
    /// Each case returns after SetDoctor, so the order sets priority: probe error, probe warning,
    /// provider offline, unreadable config, missing credentials, newer SaaS failure, no success in
    /// 10 minutes, then healthy.
    /// </summary>
    private void UpdateDoctor()
    {
        // The config is reread on every pass, so edits show up on the next status event.
        var configSnapshot = AgentConfigProbe.ReadDefault();
        var utcNow = DateTime.UtcNow;
        // Must run before the severity checks and BuildLinuxDoctorHint. It leaves
        // _linuxRuntimeProbe set: NotApplicable off Linux, or at least a placeholder on Linux.
        EnsureLinuxRuntimeProbeFresh();
        var apiStatus = _lastApiStatus is null
            ? (OperatingSystem.IsLinux() ? "Live state snapshot not checked yet." : "Local API not checked yet (optional).")
            : _lastApiStatus.IsReachable
                ? (OperatingSystem.IsLinux() ? "Live state snapshot reachable." : "Local API reachable.")
                : (OperatingSystem.IsLinux() ? "Live state snapshot unavailable." : "Local API unavailable (optional for CLI operations).");
        var linuxHint = BuildLinuxDoctorHint();

        ConfigState = configSnapshot.IsReadable ? "Ready" : "Needs review";
        // On Linux the tile always reads "Tail". Elsewhere it reads "Detected" when any candidate
        // folder exists.
        LogPathState = OperatingSystem.IsLinux()
            ? "Tail"
            : ResolveCandidateLogDirectories(SettingsLogDir).Any(Directory.Exists)
                ? "Detected"
                : "Missing";
        // Local time is used only for display; comparisons use utcNow.
        DoctorUpdatedAt = $"checked {DateTime.Now:HH:mm:ss}";

        if (_linuxRuntimeProbe.Severity == LinuxRuntimeSeverity.Error)
        {
            SetDoctor(
                "Linux service permissions need attention",
                _linuxRuntimeProbe.Message + " " + apiStatus,
                "#e05c5c");
            return;
        }

        if (_linuxRuntimeProbe.Severity == LinuxRuntimeSeverity.Warning)
        {
            SetDoctor("Linux runtime needs review", _linuxRuntimeProbe.Message ?? "", "#f0a030");
            return;
        }

        // Only a reachable agent can trigger this, so an unreachable status skips to the config
        // checks.
        if ((_lastApiStatus?.IsReachable ?? false) && !_lastApiStatus.BrowserProviderConnected)
        {
            // The config's provider name is preferred. Otherwise the status label is used, with
            // "Not Available" for a blank or "Unknown" label.
            var providerName = configSnapshot.IsReadable
                ? configSnapshot.BrowserProviderDisplayName()
                : string.IsNullOrWhiteSpace(_lastApiStatus.ProviderLabel) || _lastApiStatus.ProviderLabel == "Unknown"
                    ? "Not Available"
                    : _lastApiStatus.ProviderLabel;
            SetDoctor(
                providerName + " is offline",
                (_lastApiStatus.ProviderMessage ?? "Selected provider is " + providerName + ".") + " " + apiStatus + " " + linuxHint,
                "#e05c5c");
            return;
        }

        if (!configSnapshot.IsReadable)
        {
            var parseError = string.IsNullOrWhiteSpace(configSnapshot.Error) ? "unknown error" : configSnapshot.Error;
            SetDoctor(
                "Agent config is not readable",
                string.Format(
                    "Cannot read {0}. Error: {1}. CLI actions may still work, but credential/provider checks are limited. {2} {3}",
                    configSnapshot.Path,
                    parseError,
                    apiStatus,
                    linuxHint),
                "#f0a030");
            return;
        }

        // IsReadable is always true here because the case above returned.
        if (configSnapshot.IsReadable && (string.IsNullOrWhiteSpace(configSnapshot.SaasBaseUrl) || !configSnapshot.HasAgentKey))
        {
            SetDoctor(
                "ArticleOps credentials missing",
                string.Format(
                    "Edit {0}. SaasBaseUrl set: {1}, AgentKey set: {2}. {3} {4}",
                    configSnapshot.Path,
                    !string.IsNullOrWhiteSpace(configSnapshot.SaasBaseUrl),
                    configSnapshot.HasAgentKey,
                    apiStatus,
                    linuxHint),
                "#e05c5c");
            return;
        }

        // A failure counts only when newer than the last success. Example: ok at 10:00 and a
        // failure at 10:05 mean failing; a later ok at 10:06 clears it.
        if (_lastSaasFailureUtc is not null && (_lastSaasOkUtc is null || _lastSaasFailureUtc > _lastSaasOkUtc))
        {
            SetDoctor(
                "ArticleOps connection failing",
                _lastSaasMessage + " " + apiStatus + " " + linuxHint,
                "#e05c5c");
            return;
        }

        // Example: last ok at 10:00 and now 10:11 gives this warning. Having never seen a success
        // gives it too.
        if (_lastSaasOkUtc is null || utcNow - _lastSaasOkUtc.Value > TimeSpan.FromMinutes(10))
        {
            SetDoctor(
                "ArticleOps not recently confirmed",
                "No successful ArticleOps request has been seen in the logs during the last 10 minutes. " + apiStatus + " " + linuxHint,
                "#f0a030");
            return;
        }

        SetDoctor(
            "All systems look healthy",
            "ArticleOps recently reached, " + (configSnapshot.IsReadable ? configSnapshot.BrowserProviderDisplayName() : _lastApiStatus?.ProviderLabel ?? "browser provider") + " connected. " + apiStatus + " " + linuxHint,
            "#4caf7d");
    }

    /// <summary>
    /// UpdateDoctor calls this on every pass, so it never blocks: a probe older than a minute is
    /// redone in the background and UpdateDoctor runs again when it lands. Until the first result
    /// an Info placeholder stands in, so the probe is never null after this call.
    /// </summary>
    private void EnsureLinuxRuntimeProbeFresh()
    {
        if (!OperatingSystem.IsLinux())
        {
            // Off Linux the probe is reset on every call and never run.
            _linuxRuntimeProbe = LinuxRuntimeProbe.NotApplicable;
            return;
        }

        // The placeholder is Info, so none of the error or warning cases fire before the first
        // real result.
        _linuxRuntimeProbe ??= LinuxRuntimeProbe.Info("Checking the Linux agent runtime...");
        // Skips while a probe is running, or while the last result is under a minute old.
        if (_linuxRuntimeProbeRefreshInFlight || DateTime.UtcNow - _linuxRuntimeProbeUpdatedUtc < TimeSpan.FromMinutes(1))
        {
            return;
        }

        // Set before starting so repeated passes cannot launch overlapping probes. It is cleared
        // only in the continuation.
        _linuxRuntimeProbeRefreshInFlight = true;
        // The continuation runs for success and failure alike. A faulted probe becomes a Warning.
        // The rerun of UpdateDoctor sees a fresh timestamp and so does not start another probe.
        _ = Task.Run(ProbeLinuxRuntime).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            _linuxRuntimeProbe = task.IsCompletedSuccessfully
                ? task.Result
                : LinuxRuntimeProbe.Warning("Linux runtime check failed: " + task.Exception?.GetBaseException().Message);
            _linuxRuntimeProbeUpdatedUtc = DateTime.UtcNow;
            _linuxRuntimeProbeRefreshInFlight = false;
            UpdateDoctor();
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// The watcher needs to read the agent's logs and live state. A missing log folder means the
    /// agent is not installed or has not started; an unreadable one means this user is not in the
    /// agent's group. Ownership other than the service account is only noted.
    /// </summary>
    private static LinuxRuntimeProbe ProbeLinuxRuntime()
    {
        const string logDirectory = "/var/log/brarevel-agent";
        if (!Directory.Exists(logDirectory))
        {
            return LinuxRuntimeProbe.Warning($"{logDirectory} does not exist yet. Install or start the brarevel-agent service.");
        }

        try
        {
            // The enumeration only triggers the access check; its result is discarded.
            _ = Directory.EnumerateFiles(logDirectory, "*.log").Any();
            // Opening and closing the live-state file tests read permission without reading it.
            File.OpenRead(ResolveBestLiveStatePath()).Dispose();
        }
        catch (UnauthorizedAccessException)
        {
            return LinuxRuntimeProbe.Error(
                $"This user cannot read the agent's files. Run: sudo usermod -aG {LinuxExpectedServiceGroup} $USER, then sign in again.");
        }
        catch (IOException)
        {
            // No live-state file yet: the agent has not written one, which the status shows.
        }

        // Ownership is checked only when access succeeded. A mismatch is still reported as Info.
        var owner = ReadLinuxOwner(logDirectory);
        // A null owner, when stat failed, falls through to the readable message.
        return owner is not null && (owner.User != LinuxExpectedServiceUser || owner.Group != LinuxExpectedServiceGroup)
            ? LinuxRuntimeProbe.Info($"{logDirectory} belongs to {owner.User}:{owner.Group}; the service account is {LinuxExpectedServiceUser}:{LinuxExpectedServiceGroup}.")
            : LinuxRuntimeProbe.Info($"Agent logs are readable in {logDirectory}.");
    }

    private static LinuxServiceIdentity? ReadLinuxOwner(string path)
    {
        try
        {
            // Runs stat with format "%U %G" to print the user and group names. ArgumentList passes
            // each argument separately, with no shell quoting.
            var startInfo = new ProcessStartInfo("stat") { RedirectStandardOutput = true, UseShellExecute = false };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add("%U %G");
            startInfo.ArgumentList.Add(path);
            using var process = Process.Start(startInfo);
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child process.
            var parts = process?.StandardOutput.ReadToEnd().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            process?.WaitForExit();
            // Anything other than exactly two tokens gives null, as do a failed start and any
            // exception.
            return parts is { Length: 2 } ? new LinuxServiceIdentity(parts[0], parts[1]) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Warnings and errors are reported by UpdateDoctor itself; an Info probe is added to the
    /// other findings as a hint.
    /// </summary>
    private string BuildLinuxDoctorHint() =>
        OperatingSystem.IsLinux() && _linuxRuntimeProbe?.Severity == LinuxRuntimeSeverity.Info
            ? _linuxRuntimeProbe.Message
            : string.Empty;

    private void SetDoctor(string summary, string details, string color)
    {
        DoctorSummary = summary;
        DoctorDetails = details;
        // The color is set before the rows are rebuilt because the first row copies
        // DoctorStatusColor.
        DoctorStatusColor = new SolidColorBrush(Color.Parse(color));
        RebuildHealthRows();
    }

    private void RebuildHealthRows()
    {
        // The five rows are rebuilt from the current property values, so callers must set those
        // properties first.
        HealthRows.Clear();
        HealthRows.Add(new HealthStatusRowVm
        {
            IconGlyph = "MS",
            Label = "Main status",
            Status = DoctorSummary,
            Details = DoctorDetails,
            ToneBrush = DoctorStatusColor
        });
        HealthRows.Add(new HealthStatusRowVm
        {
            IconGlyph = "RT",
            Label = "Runtime",
            Status = RuntimeState,
            Details = "Current watcher runtime health derived from live source reachability and service checks.",
            ToneBrush = RuntimeState == "Nominal"
                ? new SolidColorBrush(Color.Parse("#5cc98a"))
                : new SolidColorBrush(Color.Parse("#f6c453"))
        });
        // The heartbeat row borrows the SaaS status text and color as its details and tone.
        HealthRows.Add(new HealthStatusRowVm
        {
            IconGlyph = "HB",
            Label = "Heartbeat",
            Status = HeartbeatState,
            Details = SaasStatusText,
            ToneBrush = SaasStatusColor
        });
        HealthRows.Add(new HealthStatusRowVm
        {
            IconGlyph = "CF",
            Label = "Config",
            Status = ConfigState,
            Details = WatchConfig.ConfigFilePath,
            ToneBrush = ConfigState == "Ready"
                ? new SolidColorBrush(Color.Parse("#5cc98a"))
                : new SolidColorBrush(Color.Parse("#f6c453"))
        });
        HealthRows.Add(new HealthStatusRowVm
        {
            IconGlyph = "LG",
            Label = "Log path",
            Status = LogPathState,
            Details = OperatingSystem.IsLinux()
                ? "tail -f /var/log/brarevel-agent/agent-all.log"
                : string.Join(Environment.NewLine, ResolveCandidateLogDirectories(SettingsLogDir)),
            ToneBrush = LogPathState is "Detected" or "Tail"
                ? new SolidColorBrush(Color.Parse("#5cc98a"))
                : new SolidColorBrush(Color.Parse("#f6c453"))
        });
    }

    private void RestartJobTracking(WatchConfig config)
    {
        // Each handler is removed before disposal so a late event cannot reach this view model.
        if (_profileTracking is not null)
        {
            _profileTracking.SnapshotUpdated -= OnProfileSnapshotUpdated;
            _profileTracking.Dispose();
            _profileTracking = null;
        }

        if (_accountImportTracking is not null)
        {
            _accountImportTracking.SnapshotUpdated -= OnAccountImportSnapshotUpdated;
            _accountImportTracking.Dispose();
            _accountImportTracking = null;
        }

        if (_jobTracking is not null)
        {
            _jobTracking.StatusChanged -= OnStatusUpdated;
            _jobTracking.SnapshotChanged -= OnJobTrackingSnapshotChanged;
            // Blocks on DisposeAsync so the old service is fully stopped before a new one
            // subscribes the same handlers.
            _jobTracking.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _jobTracking = null;
        }

        // On Linux, job tracking comes from the live-state file whether or not an API base is set.
        if (OperatingSystem.IsLinux())
        {
            var statePath = ResolveBestLiveStatePath();
            _jobTracking = new AgentLiveStatePollingService(statePath);
            _jobTracking.StatusChanged += OnStatusUpdated;
            _jobTracking.SnapshotChanged += OnJobTrackingSnapshotChanged;
            _jobTracking.Start();
            AgentStatusText = "Live snapshot connecting...";
            AgentStatusColor = new SolidColorBrush(Color.Parse("#8892a0"));
        }

        // Without an API base the profile and import services stay null. Off Linux, no job
        // tracking runs either.
        if (string.IsNullOrWhiteSpace(config.ApiBase))
        {
            ProfileSyncText = "Profiles API not configured";
            ProfileControlStatus = "Profiles page needs the local API endpoint.";
            if (!OperatingSystem.IsLinux())
            {
                AgentStatusText = "Local API not configured";
                AgentStatusColor = new SolidColorBrush(Color.Parse("#8892a0"));
            }
            return;
        }

        // Both API services share the same base URL and key. Each is subscribed before Start.
        _profileTracking = new ProfileOperationsApiService(config.ApiBase, config.ApiKey);
        _profileTracking.SnapshotUpdated += OnProfileSnapshotUpdated;
        _profileTracking.Start();
        _accountImportTracking = new AccountImportsApiService(config.ApiBase, config.ApiKey);
        _accountImportTracking.SnapshotUpdated += OnAccountImportSnapshotUpdated;
        _accountImportTracking.Start();

        // Off Linux, job status comes only through the local API. The text reads "connecting"
        // until the first status event replaces it.
        if (!OperatingSystem.IsLinux())
        {
            _jobTracking = new JobTrackingService(config.ApiBase, config.ApiKey);
            _jobTracking.StatusChanged += OnStatusUpdated;
            _jobTracking.SnapshotChanged += OnJobTrackingSnapshotChanged;
            _jobTracking.Start();
            AgentStatusText = "Local API connecting...";
            AgentStatusColor = new SolidColorBrush(Color.Parse("#8892a0"));
        }
        ProfileSyncText = "Refreshing from API...";
    }
}
