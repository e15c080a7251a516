/*
 * Startup for the main view model: the constructor builds the collections and filter choices,
 * loads the saved config, sets up a 24-slot job chart, and starts health monitoring, log
 * streaming, job tracking and several UI-thread timers. Streamed log batches arrive off the UI
 * thread and are posted to it, where they are presented, filtered by level, text and time window,
 * capped at MaxLogLines, and passed to MireRio status and job tracking. Picking a time range
 * reloads history on a background task. A version counter drops snapshots that a newer reload has
 * superseded, and a kept snapshot is merged into the current lists before the filtered view and
 * job rows are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System.IO.Compression;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
using BrareVel.Application.DTOs;
using BrareVel.Watch.Services;
using BrareVel.Watch.Views;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.Defaults;

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    public MainViewModel()
    {
        _allLogLines = [];
        _recentJobLogLines = [];
        _logPresentation = new LogPresentationService();
        _scriptResultInterpreter = new ScriptResultInterpreter();
        _desktopIntegrationService = new DesktopIntegrationService();
        FilteredLogLines = new ObservableCollection<LogLineVm>();
        RecentJobs = new ObservableCollection<JobRowVm>();
        ScriptResults = new ObservableCollection<ScriptResultVm>();
        HealthRows = new ObservableCollection<HealthStatusRowVm>();
        Profiles = new ObservableCollection<ProfileRowVm>();
        AccountImports = new ObservableCollection<AccountImportRowVm>();
        ProfileSummaryCards = new ObservableCollection<ProfileSummaryCardVm>();
        ProfileProviderGroups = new ObservableCollection<string> { "All Groups" };
        ProfileProviderSources = new ObservableCollection<string> { "All Sources" };
        // These strings must match the cases in ResolveSelectedTimeWindowCutoffUtc and IsVisible
        // exactly. An unmatched range falls back to today, and an unmatched level shows nothing.
        LogTimeRanges = new[] { "Today", "Last 1h", "Last 6h", "Last 24h", "Last 7d", "All" };
        LogLevelFilters = new[] { "All", "Info", "Warning", "Error", "Debug" };
        // The feed shows nothing until a range and a level are chosen, so it starts on the first
        // of each: today's lines, every level.
        SelectedLogTimeRange = LogTimeRanges[0];
        SelectedLogLevelFilter = LogLevelFilters[0];
        ProfileCapabilityFilters = new[] { "All Capabilities", "Can post", "Can comment", "Post blocked", "Comment blocked", "Unknown" };
        ProfileStateFilters = new[] { "All States", "Healthy", "Cooldown", "Needs verification", "Needs review", "Disabled", "Banned", "Spam quarantine" };
        ProfileInUseFilters = new[] { "All Status", "Available", "In use" };
        ProfileSortOptions = new[] { "Name", "Last used", "State", "Provider group", "Failures" };
        // The same loaded config feeds the settings fields, the log directories for streaming and
        // job tracking.
        var cfg = WatchConfig.Load();
        SettingsApiBase = cfg.ApiBase;
        SettingsApiKey = cfg.ApiKey;
        SettingsLogDir = cfg.LogDirectory;

        // i runs 0..23, so the offsets run -23..0 and the last label is the current time. At 14:07
        // UTC the labels run from 15:07 on the previous day up to 14:07, all in UTC.
        _hourLabels = Enumerable.Range(0, 24)
            .Select(i => DateTime.UtcNow.AddHours(i - 23).ToString("HH:mm"))
            .ToArray();
        // One zero-valued point per hour slot. These arrays are handed to the series below, so
        // changing an element's value changes the plotted column.
        _successValues = Enumerable.Range(0, 24).Select(_ => new ObservableValue(0)).ToArray();
        _failValues = Enumerable.Range(0, 24).Select(_ => new ObservableValue(0)).ToArray();

        JobChartSeries = new ISeries[]
        {
            new ColumnSeries<ObservableValue>
            {
                Name = "Success",
                Values = _successValues,
                Fill = new SolidColorPaint(SKColor.Parse("#4caf7d")),
                Stroke = null,
                MaxBarWidth = 12,
            },
            new ColumnSeries<ObservableValue>
            {
                Name = "Failed",
                Values = _failValues,
                Fill = new SolidColorPaint(SKColor.Parse("#e05c5c")),
                Stroke = null,
                MaxBarWidth = 12,
            },
        };

        JobChartXAxes = new Axis[]
        {
            new Axis
            {
                Labels = _hourLabels,
                TextSize = 9,
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#8892a0")),
                SeparatorsPaint = null,
                ShowSeparatorLines = false,
            },
        };

        // MinLimit = 0 pins the count axis to zero, so the columns start from the baseline even
        // when every value is zero.
        JobChartYAxes = new Axis[]
        {
            new Axis
            {
                TextSize = 9,
                LabelsPaint = new SolidColorPaint(SKColor.Parse("#8892a0")),
                SeparatorsPaint = new SolidColorPaint(SKColor.Parse("#2a2d35")),
                MinLimit = 0,
            },
        };

        _healthMonitoring = new HealthMonitoringService(TimeSpan.FromMinutes(10));
        // The handler is attached before Start, so snapshots raised from Start onward reach
        // OnHealthSnapshotChanged.
        _healthMonitoring.SnapshotChanged += OnHealthSnapshotChanged;
        _healthMonitoring.Start();

        // Only log lines naming MireRio set its status (UpdateSaasStatusFromLog); until the first one
        // the header and the Heartbeat row say it is not known yet rather than showing nothing.
        SaasStatusText = "MireRio: Unknown";
        SaasStatusColor = new SolidColorBrush(Color.Parse("#8892a0"));

        // Both handlers are subscribed and a history reload is queued before Start. The reload
        // uses SettingsLogDir, which was set from the same cfg.LogDirectory just above.
        _logStreaming = new LogStreamingService(ResolveCandidateLogDirectories(cfg.LogDirectory));
        _logStreaming.BatchReceived += OnLogBatchReceived;
        _logStreaming.StreamWarning += OnLogStreamWarning;
        ReloadLogsForSelectedTimeRange();
        _logStreaming.Start();

        RestartJobTracking(cfg);

        _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Every 30 s the hour labels are refreshed so the chart axis keeps moving with the clock.
        _clockTimer.Tick += (_, _) => { RefreshHourLabels(); };
        _clockTimer.Start();

        _resourceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _resourceTimer.Tick += (_, _) => UpdateResourceStats();
        _resourceTimer.Start();
        // Called once directly so resource stats appear before the first 2 s tick.
        UpdateResourceStats();

        _doctorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _doctorTimer.Tick += (_, _) => UpdateDoctor();
        _doctorTimer.Start();

        EnsureLinuxRuntimeProbeFresh();
        ApplyPendingUpdateMarker();
        if (OperatingSystem.IsLinux())
        {
            EnsureDesktopIntegrationAsync();
        }

        // Watch config file changes and reload settings
        _settingsReloadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // The timer stops itself before reloading, so a burst of file events produces one reload
        // rather than one every 500 ms.
        _settingsReloadTimer.Tick += (_, _) =>
        {
            _settingsReloadTimer!.Stop();
            ReloadSettingsFromDisk();
        };
        // The watcher is created only if the config directory exists at startup, and it is
        // filtered to the config file's name alone.
        if (Directory.Exists(WatchConfig.ConfigDirectory))
        {
            _settingsWatcher = new FileSystemWatcher(
                WatchConfig.ConfigDirectory,
                Path.GetFileName(WatchConfig.ConfigFilePath))
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
            };
            _settingsWatcher.Changed += (_, _) => ScheduleSettingsReload();
            _settingsWatcher.Created += (_, _) => ScheduleSettingsReload();
        }

        UpdateDoctor();
    }

    /// <summary>
    /// Watcher events are raised off the UI thread, so the restart is posted to the dispatcher that
    /// owns the timer. Stop then Start resets the 500 ms countdown: three writes 100 ms apart give
    /// one reload 500 ms after the last write.
    /// </summary>
    private void ScheduleSettingsReload()
    {
        Dispatcher.UIThread.Post(() =>
        {
            _settingsReloadTimer!.Stop();
            _settingsReloadTimer.Start();
        });
    }

    private void OnLogBatchReceived(IReadOnlyList<LogLine> lines)
    {
        // Empty batches return before anything is posted, so they never touch _lastLogBatchUtc or
        // the doctor.
        if (lines.Count == 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            _lastLogBatchUtc = DateTime.UtcNow;
            foreach (var presented in _logPresentation.PresentBatch(lines, _allLogLines, MaxLogLines))
            {
                // Only lines passing the level, text and time-window filters reach the visible
                // feed. Each is appended at the end, in batch order.
                if (!IsVisible(presented.Level) || !_logPresentation.MatchesFilter(presented, LogFilter) || !IsWithinSelectedTimeWindow(presented.TimestampUtc))
                    continue;

                FilteredLogLines.Add(presented);
            }

            // New lines go at the end, so removing index 0 drops the oldest until the count is
            // back to MaxLogLines.
            while (FilteredLogLines.Count > MaxLogLines)
                FilteredLogLines.RemoveAt(0);

            // The raw batch is used here, not the filtered lines, so MireRio status and job
            // tracking ignore whatever filters the feed has set.
            foreach (var line in lines)
            {
                UpdateSaasStatusFromLog(line);
                TrackRecentJobLogLine(line);
            }

            HasLogs = FilteredLogLines.Count > 0;
            RequestJobDashboardRefresh();
            UpdateDoctor();
        });
    }

    private void OnLogStreamWarning(string warning)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Each warning overwrites the previous maintenance status rather than adding to it.
            MaintenanceStatus = warning;
        });
    }

    private void UpdateSaasStatusFromLog(LogLine line)
    {
        // Only lines naming MireRio in their category or message, in any letter case, are
        // considered. Every other line leaves the status as it was.
        if (!line.Category.Contains("MireRio", StringComparison.OrdinalIgnoreCase) &&
            !line.Message.Contains("MireRio", StringComparison.OrdinalIgnoreCase))
            return;

        // Errors are checked first, so an Error line that also says "accepted" still marks MireRio
        // offline. A MireRio line matching none of the three phrases changes nothing.
        if (line.Level is LogLevel.Error or LogLevel.Critical)
        {
            _lastSaasFailureUtc = DateTime.UtcNow;
            _lastSaasMessage = line.Message;
            _healthMonitoring.MarkSaasFailure(line.Message);
            SaasStatusText = "MireRio: Offline";
            SaasStatusColor = new SolidColorBrush(Color.Parse("#e05c5c"));
        }
        else if (line.Message.Contains("accepted", StringComparison.OrdinalIgnoreCase) ||
                 line.Message.Contains("assigned a job", StringComparison.OrdinalIgnoreCase) ||
                 line.Message.Contains("reported success", StringComparison.OrdinalIgnoreCase))
        {
            _lastSaasOkUtc = DateTime.UtcNow;
            _lastSaasMessage = line.Message;
            _healthMonitoring.MarkSaasSuccess(line.Message);
            SaasStatusText = "MireRio: Online";
            SaasStatusColor = new SolidColorBrush(Color.Parse("#4caf7d"));
        }
    }

    private bool IsVisible(LogLevel level)
    {
        // Error and Critical share the "Error" choice, and Trace and Debug share "Debug". Every
        // other level, Info included, shows under "Info". "All" shows every level.
        return level switch
        {
            LogLevel.Error or LogLevel.Critical => SelectedLogLevelFilter is "All" or "Error",
            LogLevel.Warn => SelectedLogLevelFilter is "All" or "Warning",
            LogLevel.Trace or LogLevel.Debug => SelectedLogLevelFilter is "All" or "Debug",
            _ => SelectedLogLevelFilter is "All" or "Info",
        };
    }

    /// <summary>
    /// Rebuilds the visible feed from scratch out of _allLogLines. The selection is cleared when
    /// the feed is empty or the selected line no longer passes the filters.
    /// </summary>
    private void RebuildLogFilter()
    {
        FilteredLogLines.Clear();
        foreach (var line in _allLogLines.Where(v => IsVisible(v.Level) && _logPresentation.MatchesFilter(v, LogFilter) && IsWithinSelectedTimeWindow(v.TimestampUtc)))
            FilteredLogLines.Add(line);
        HasLogs = FilteredLogLines.Count > 0;
        if (!HasLogs)
        {
            SelectedLogLine = null;
            return;
        }

        if (SelectedLogLine is not null && !FilteredLogLines.Contains(SelectedLogLine))
            SelectedLogLine = null;
    }

    private bool IsWithinSelectedTimeWindow(DateTime timestampUtc)
    {
        // The cutoff is recomputed on each call, so it moves with the clock. A null cutoff means
        // "All", and every timestamp then passes.
        var cutoffUtc = ResolveSelectedTimeWindowCutoffUtc();
        return cutoffUtc is null || timestampUtc >= cutoffUtc.Value;
    }

    private DateTime? ResolveSelectedTimeWindowCutoffUtc()
    {
        // Cutoffs are in UTC: at 09:30 UTC, "Last 1h" gives 08:30 UTC and "Today" gives 00:00 UTC
        // of that day, not local midnight.
        return SelectedLogTimeRange switch
        {
            "Today" => DateTime.UtcNow.Date,
            "Last 1h" => DateTime.UtcNow.AddHours(-1),
            "Last 6h" => DateTime.UtcNow.AddHours(-6),
            "Last 24h" => DateTime.UtcNow.AddHours(-24),
            "Last 7d" => DateTime.UtcNow.AddDays(-7),
            "All" => null,
            _ => DateTime.UtcNow.Date,
        };
    }

    private void ReloadLogsForSelectedTimeRange()
    {
        // The version, cutoff and directories are captured before the background work starts. Only
        // the snapshot whose version is still current gets applied, so if the range is switched
        // twice quickly, the first result is dropped even if it arrives last.
        var reloadVersion = Interlocked.Increment(ref _logHistoryReloadVersion);
        var cutoffUtc = ResolveSelectedTimeWindowCutoffUtc();
        var directories = ResolveCandidateLogDirectories(SettingsLogDir);

        _ = Task.Run(() => LoadLogHistorySnapshot(directories, cutoffUtc)).ContinueWith(task =>
        {
            // A cancelled task matches neither branch and is silently ignored. A faulted one
            // leaves the live feed running and reports through MaintenanceStatus.
            if (task.Status == TaskStatus.RanToCompletion)
            {
                Dispatcher.UIThread.Post(() => ApplyLogHistorySnapshot(reloadVersion, task.Result));
            }
            else if (task.IsFaulted)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    MaintenanceStatus = "Log history could not be loaded. Live logs are still active.";
                    UpdateDoctor();
                });
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// The presented history follows the selected cutoff, but the raw history for job tracking is
    /// always the last 24 h, capped at MaxTrackedJobLogLines. This keeps job rows independent of
    /// the feed's time range.
    /// </summary>
    private LogHistorySnapshot LoadLogHistorySnapshot(
        IReadOnlyList<string> directories,
        DateTime? cutoffUtc)
    {
        var presentedSnapshot = _logPresentation.LoadHistory(
            directories,
            cutoffUtc,
            MaxLogLines);

        var rawSnapshot = _logPresentation.LoadRawHistory(
            directories,
            DateTime.UtcNow.AddHours(-24),
            MaxTrackedJobLogLines);

        return new LogHistorySnapshot(presentedSnapshot, rawSnapshot);
    }

    private void ApplyLogHistorySnapshot(int reloadVersion, LogHistorySnapshot snapshot)
    {
        // Runs on the UI thread, where the version was incremented, so a newer reload started
        // after this one makes the comparison fail and the snapshot is discarded.
        if (reloadVersion != _logHistoryReloadVersion)
            return;

        // The snapshot is merged with the lists as they are now, because live batches may have
        // been added to them while the history was loading.
        var mergedPresented = MergePresentedLogLines(
            snapshot.Presented,
            _allLogLines,
            MaxLogLines);
        var mergedRaw = MergeRawLogLines(
            snapshot.Raw,
            _recentJobLogLines,
            MaxTrackedJobLogLines);

        // The lists are refilled in place, so the same instances that PresentBatch and job
        // tracking use keep holding the data.
        _allLogLines.Clear();
        _allLogLines.AddRange(mergedPresented);

        _recentJobLogLines.Clear();
        _recentJobLogLines.AddRange(mergedRaw);

        RebuildLogFilter();
        RebuildJobsFromLogHistory();
        UpdateDoctor();
    }

    private static string CreatePresentedLogIdentity(LogLineVm line)
    {
        // Joins the round-trip ("O") timestamp, numeric level, source, message, metadata and
        // details with '|'. Two lines equal in all six fields get the same key.
        return $"{line.TimestampUtc:O}|{(int)line.Level}|{line.TechnicalSource}|{line.MessageText}|{line.MetadataText}|{line.DetailsText}";
    }
}
