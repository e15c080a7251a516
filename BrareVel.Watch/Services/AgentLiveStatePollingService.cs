using System.Text.Json;
using BrareVel.Application.DTOs;

namespace BrareVel.Watch.Services;

/// <summary>
/// Reads the agent's live-state file once a second and raises status and jobs from it.
/// Used on Linux, where the agent writes this file and no local API needs to run.
///
/// The file is one JSON object, property names in camelCase, times ISO-8601 in UTC:
/// <code>
/// {
///   "updatedAtUtc": "2025-05-01T10:00:05Z",      // when the agent last wrote the file
///   "agentStartedAtUtc": "2025-05-01T08:00:00Z", // uptime runs from here to updatedAtUtc
///   "version": "1.4.2",
///   "agentMessage": "Agent running",             // the header's agent text
///   "providerLabel": "AdsPower",                 // AdsPower, GoLogin or IXBrowser
///   "browserProviderConnected": true,
///   "providerMessage": "Connected — 12 profile(s) available",
///   "jobs": [                                    // JobSummaryEntry, one per recent job
///     {
///       "jobId": "0b6f7c1e-2d4a-4f0e-9a51-8c3d2e1f4a7b",
///       "jobType": "Facebook post",
///       "status": "Running",                     // Running, Completed, PartialSuccess, Failed, Abandoned
///       "startedAt": "2025-05-01T09:58:00Z",
///       "duration": "00:02:05",                  // [d.]hh:mm:ss, or null while running
///       "lastProgressAt": "2025-05-01T10:00:03Z",
///       "lastProgressStage": "posting",
///       "lastProgressMessage": "Posting to group 3 of 5",
///       "totalFacebookGroups": 5,
///       "completedFacebookGroups": 2,
///       "currentFacebookGroupIndex": 3,
///       "currentFacebookGroupUrl": "https://www.facebook.com/groups/example",
///       "currentAdsPowerGroupName": "Group A"
///     }
///   ]
/// }
/// </code>
/// Every member may be missing; the job members not known to the agent are left out or
/// null. The agent replaces the file whole (write a temp file beside it, then rename), so a read
/// never meets half a document, and rewrites it at least every few seconds: a file whose
/// updatedAtUtc is older than <see cref="StaleAfter"/> means the agent has stopped, and is reported
/// as unreachable with no jobs.
/// </summary>
public sealed class AgentLiveStatePollingService(string statePath) : IJobTrackingSource
{
    public static TimeSpan StaleAfter { get; } = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly CancellationTokenSource _cts = new();
    private Task? _task;
    private AgentApiStatus? _lastStatus;
    private JobTrackingSnapshot? _lastSnapshot;

    public event Action<AgentApiStatus>? StatusChanged;
    public event Action<JobTrackingSnapshot>? SnapshotChanged;

    /// <summary>
    /// Profiles come from the API, which ProfileOperationsApiService polls, so this source never
    /// raises profiles.
    /// </summary>
    public event Action<IReadOnlyList<AgentProfileLiveStateDto>>? ProfilesChanged
    {
        add { }
        remove { }
    }

    public void Start()
    {
        _task = Task.Run(() => PollLoopAsync(_cts.Token));
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                PollOnce(DateTime.UtcNow);
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private void PollOnce(DateTime utcNow)
    {
        LiveStateFile? state;
        try
        {
            if (!File.Exists(statePath))
            {
                Publish(Unavailable("Agent live state missing", $"Live state file {statePath} was not found. Is the agent running?"), null);
                return;
            }

            // ReadWrite sharing lets the agent replace the file while the watcher holds it open.
            using var stream = new FileStream(statePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            state = JsonSerializer.Deserialize<LiveStateFile>(stream, JsonOptions);
        }
        catch (Exception ex)
        {
            Publish(Unavailable("Agent live state unreadable", $"Live state file {statePath} could not be read: {ex.Message}"), null);
            return;
        }

        if (state is null)
        {
            Publish(Unavailable("Agent live state unreadable", $"Live state file {statePath} is empty."), null);
            return;
        }

        var updatedAtUtc = AsUtc(state.UpdatedAtUtc);
        if (updatedAtUtc is null || utcNow - updatedAtUtc.Value > StaleAfter)
        {
            var lastWrite = updatedAtUtc is null ? "at an unknown time" : $"at {updatedAtUtc.Value:yyyy-MM-dd HH:mm:ss} UTC";
            Publish(
                Unavailable("Agent live state stale", $"The agent last wrote {statePath} {lastWrite}. It may have stopped.") with { LastSeen = updatedAtUtc },
                null);
            return;
        }

        var startedAtUtc = AsUtc(state.AgentStartedAtUtc);
        // Uptime is measured to the file's own write time, so polling one unchanged file gives
        // equal statuses and raises no event.
        var uptimeText = startedAtUtc is null ? "--" : FormatUptime(updatedAtUtc.Value - startedAtUtc.Value);

        var status = new AgentApiStatus(
            IsReachable: true,
            UptimeText: uptimeText,
            BrowserProviderConnected: state.BrowserProviderConnected,
            ProviderLabel: string.IsNullOrWhiteSpace(state.ProviderLabel) ? "Unknown" : state.ProviderLabel,
            Version: state.Version ?? string.Empty,
            ApiMessage: $"Live state updated {updatedAtUtc.Value:HH:mm:ss} UTC.",
            ProviderMessage: state.ProviderMessage ?? string.Empty,
            AgentMessage: state.AgentMessage ?? string.Empty,
            LastSeen: updatedAtUtc);

        var jobs = (state.Jobs ?? [])
            .Where(job => job is not null && !string.IsNullOrWhiteSpace(job.JobId))
            .ToList();

        Publish(status, jobs);
    }

    /// <summary>
    /// Null jobs stand for an unreadable source: the snapshot is degraded and carries the status's
    /// own explanation.
    /// </summary>
    private void Publish(AgentApiStatus status, IReadOnlyList<JobSummaryEntry>? jobs)
    {
        if (status != _lastStatus)
        {
            _lastStatus = status;
            StatusChanged?.Invoke(status);
        }

        var snapshot = jobs is null
            ? new JobTrackingSnapshot([], true, status.ApiMessage)
            : new JobTrackingSnapshot(jobs, false, string.Empty);

        if (snapshot != _lastSnapshot)
        {
            _lastSnapshot = snapshot;
            SnapshotChanged?.Invoke(snapshot);
        }
    }

    private static AgentApiStatus Unavailable(string agentMessage, string detail) => new(
        IsReachable: false,
        UptimeText: "--",
        BrowserProviderConnected: false,
        ProviderLabel: "Unknown",
        Version: string.Empty,
        ApiMessage: detail,
        ProviderMessage: string.Empty,
        AgentMessage: agentMessage,
        LastSeen: null);

    /// <summary>
    /// A time written without an offset is taken as UTC, which is what the agent writes.
    /// </summary>
    private static DateTime? AsUtc(DateTime? value) => value?.Kind switch
    {
        null => null,
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.Value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
    };

    /// <summary>
    /// Same form as the local API's uptime: "1d 3h 5m", "1h 30m 4s", "5m 2s", "9s".
    /// </summary>
    private static string FormatUptime(TimeSpan ts)
    {
        if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
        if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}d {ts.Hours}h {ts.Minutes}m";
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m {ts.Seconds}s";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
        return $"{ts.Seconds}s";
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_task is not null)
        {
            await _task.ConfigureAwait(false);
        }

        _cts.Dispose();
    }

    private sealed class LiveStateFile
    {
        public DateTime? UpdatedAtUtc { get; set; }
        public DateTime? AgentStartedAtUtc { get; set; }
        public string? Version { get; set; }
        public string? AgentMessage { get; set; }
        public string? ProviderLabel { get; set; }
        public bool BrowserProviderConnected { get; set; }
        public string? ProviderMessage { get; set; }
        public List<JobSummaryEntry?>? Jobs { get; set; }
    }
}
