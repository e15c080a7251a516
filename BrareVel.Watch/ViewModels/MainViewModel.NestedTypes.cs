/*
 * Provides the shared helpers and nested types behind the main view model: rules for choosing
 * between two string values, JSON shapes for job and doctor status replies, and compiled patterns
 * that pull job ids, stages and final statuses out of log text. Timer and file-watcher callbacks
 * here only forward to refresh or reload methods. The settings reload path stops its timer before
 * reloading. Linux runtime checks report through a small record that carries a severity and a
 * message.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using BrareVel.Watch.Services;

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Prefers second unless it is blank or equals "unknown" in any letter case, then falls back to
    /// first, then to fallback. For example, ("linux", "Unknown") gives "linux", and ("", " ")
    /// gives the default "".
    /// </summary>
    internal static string PreferSecondNonEmpty(string first, string second, string fallback = "")
    {
        if (!string.IsNullOrWhiteSpace(second) && !string.Equals(second, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return second;
        }

        return string.IsNullOrWhiteSpace(first)
            ? fallback
            : first;
    }

    /// <summary>
    /// A non-blank status value always wins. Otherwise the snapshot value is returned as is, which
    /// may itself be null or blank.
    /// </summary>
    internal static string? SelectPreferredRemoteValue(string? snapshotValue, string? statusValue)
    {
        return string.IsNullOrWhiteSpace(statusValue)
            ? snapshotValue
            : statusValue;
    }

    private sealed record CommandRunResult(bool Success, string Details);

    private sealed class JobStatusDto
    {
        /// <summary>
        /// Binds the lower-case "status" JSON member to this property.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string? Status { get; set; }
    }

    /// <summary>
    /// Accepts 1 to 63 characters: a leading letter or digit, then letters, digits, underscores or
    /// hyphens.
    /// </summary>
    private static readonly Regex ClientIdRegex = new("^[A-Za-z0-9][A-Za-z0-9_-]{0,62}$", RegexOptions.Compiled);
    /// <summary>
    /// Anchored at both ends, so only the whole string can match four dot-separated octets in the
    /// range 0 to 255.
    /// </summary>
    private static readonly Regex Ipv4Regex = new("^(25[0-5]|2[0-4][0-9]|1?[0-9]{1,2})(\\.(25[0-5]|2[0-4][0-9]|1?[0-9]{1,2})){3}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches ANSI CSI escape sequences: ESC and '[', then parameter bytes, intermediate bytes and
    /// one final byte.
    /// </summary>
    private static readonly Regex AnsiEscapeRegex = new("\\x1B\\[[0-?]*[ -/]*[@-~]", RegexOptions.Compiled);
    /// <summary>
    /// Each id group takes exactly 36 hex digits or hyphens, the length of a hyphenated GUID;
    /// hyphen positions are not checked. Status groups take letters only.
    /// </summary>
    private static readonly Regex JobExecutionStartedRegex = new("Job (?<id>[0-9a-fA-F-]{36}) execution started\\.", RegexOptions.Compiled);
    private static readonly Regex JobCompletedRegex = new("Job (?<id>[0-9a-fA-F-]{36}) completed\\. Final status=(?<status>[A-Za-z]+)", RegexOptions.Compiled);
    private static readonly Regex JobFinalizedRegex = new("Job (?<id>[0-9a-fA-F-]{36}) finalized with status (?<status>[A-Za-z]+)", RegexOptions.Compiled);
    /// <summary>
    /// The lazy stage group ends at the first " - ". "Job &lt;id&gt; progress: Upload - step 2 -
    /// ok" gives stage "Upload" and message "step 2 - ok".
    /// </summary>
    private static readonly Regex JobProgressRegex = new("Job (?<id>[0-9a-fA-F-]{36}) progress: (?<stage>.+?) - (?<message>.+)", RegexOptions.Compiled);
    private static readonly Regex LocalJobStartedRegex = new("Started local job (?<id>[0-9a-fA-F-]{36}) for remote job", RegexOptions.Compiled);
    private static readonly Regex WaitingForLocalJobRegex = new("Waiting for local publish job (?<id>[0-9a-fA-F-]{36}) to finish", RegexOptions.Compiled);
    private static readonly Regex LocalJobWaitBudgetRegex = new("Local publish job (?<id>[0-9a-fA-F-]{36}) wait budget", RegexOptions.Compiled);
    /// <summary>
    /// The greedy .* lets any text sit between the id and "remained Running" on the same line.
    /// </summary>
    private static readonly Regex LocalJobTimeoutRegex = new("Local job (?<id>[0-9a-fA-F-]{36}).*remained Running", RegexOptions.Compiled);
    private static readonly Regex LocalJobFinishedRegex = new("Publish finished or failed for remote job .* localJobId=(?<id>[0-9a-fA-F-]{36}), status=(?<status>[A-Za-z]+)", RegexOptions.Compiled);

    /// <summary>
    /// Status starts as "Running". The nullable members stay null until a value is known.
    /// </summary>
    private sealed class DerivedJobState
    {
        public string JobId { get; set; } = string.Empty;
        public string Status { get; set; } = "Running";
        public DateTime StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
        public DateTime? LastProgressAt { get; set; }
        public string? LastProgressStage { get; set; }
        public string? LastProgressMessage { get; set; }
        public int? TotalFacebookGroups { get; set; }
        public int? CompletedFacebookGroups { get; set; }
        public int? CurrentFacebookGroupIndex { get; set; }
        public string? CurrentFacebookGroupUrl { get; set; }
        public string? CurrentAdsPowerGroupName { get; set; }
    }

    private void OnClockIntervalElapsed(object? sender, EventArgs e)
    {
        RefreshHourLabels();
    }

    private void OnStatsRefreshIntervalElapsed(object? sender, EventArgs e)
    {
        UpdateResourceStats();
    }

    private void OnDoctorRefreshIntervalElapsed(object? sender, EventArgs e)
    {
        UpdateDoctor();
    }

    private void OnDelayedSettingsReloadIntervalElapsed(object? sender, EventArgs e)
    {
        // Stopping before the reload means each start of this timer yields at most one reload.
        _settingsReloadTimer.Stop();
        ReloadSettingsFromDisk();
    }

    /// <summary>
    /// Configuration and local settings changes both go through the same scheduling call.
    /// </summary>
    private void OnConfigurationChanged(object sender, FileSystemEventArgs e)
    {
        ScheduleSettingsReload();
    }

    private void OnLocalSettingsChanged(object sender, FileSystemEventArgs e)
    {
        ScheduleSettingsReload();
    }

    /// <summary>
    /// Members missing from the JSON stay null here, while the non-nullable Reachable below
    /// defaults to false.
    /// </summary>
    private sealed class DoctorStatusDto
    {
        public string? ProviderLabel { get; set; }
        public bool? AdsPowerConnected { get; set; }
        public DoctorProviderDto? AdsPower { get; set; }
        public DoctorProviderDto? BrowserProvider { get; set; }
    }

    private sealed class DoctorProviderDto
    {
        public string? Provider { get; set; }
        public bool Reachable { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Keeps the formatted lines and the raw lines they came from side by side.
    /// </summary>
    private sealed record LogHistorySnapshot(IReadOnlyList<LogLineVm> Presented, IReadOnlyList<LogLine> Raw);

    private sealed record LinuxServiceIdentity(string User, string Group);

    private sealed record LinuxRuntimeProbe(LinuxRuntimeSeverity Severity, string Message)
    {
        /// <summary>
        /// One shared Info-level instance serves every call on systems other than Linux.
        /// </summary>
        public static LinuxRuntimeProbe NotApplicable { get; } = new(
            LinuxRuntimeSeverity.Info,
            "Linux runtime checks are not applicable on this OS.");

        public static LinuxRuntimeProbe Info(string message) => new(LinuxRuntimeSeverity.Info, message);
        public static LinuxRuntimeProbe Warning(string message) => new(LinuxRuntimeSeverity.Warning, message);
        public static LinuxRuntimeProbe Error(string message) => new(LinuxRuntimeSeverity.Error, message);
    }
}
