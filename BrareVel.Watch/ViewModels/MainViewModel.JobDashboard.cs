/*
 * Builds the watcher's job dashboard from two sources: job lists pushed in through OnJobsUpdated,
 * and job states rebuilt from the last 24 hours of log lines. TrackRecentJobLogLine keeps those
 * lines in _recentJobLogLines. RequestJobDashboardRefresh queues a single background pass on the
 * UI thread, which replays the lines in time order through a chain of regex patterns into per-job
 * states, maps them to JobSummaryEntry values in _logJobs and hands them to RenderJobDashboard.
 * RenderLiveJobs turns _liveJobsSource into table rows, 24 hourly chart counts, today's totals and
 * the active-job banner; the idle banner text depends on the last API status and on the time of
 * the last log batch. The rest holds the settings, page-switching and profile paging commands,
 * plus handlers that apply profile and account-import snapshots on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using BrareVel.Watch.Services;
using BrareVel.Watch.Views;
namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Builds a key for a job in three steps: a trimmed id when present; otherwise the lower-cased
    /// type joined by "::" to the round-trip ("O") start time; otherwise the bare start time. If
    /// the start time is also default, the key is empty, so all such jobs would share the same key.
    /// </summary>
    private static string NormalizeJobKey(string? jobId, DateTime startedAt, string? jobType)
    {
        if (!string.IsNullOrWhiteSpace(jobId))
            return jobId.Trim();

        if (!string.IsNullOrWhiteSpace(jobType))
            return $"{jobType.Trim().ToLowerInvariant()}::{startedAt:O}";

        return startedAt != default ? startedAt.ToString("O") : string.Empty;
    }

    /// <summary>
    /// JobId always comes from primary. StartedAt keeps the earlier of the two. Duration and every
    /// nullable number or time take secondary when it has a value, so later data overrides. Text
    /// fields go through PreferSecondNonEmpty with primary listed before secondary.
    /// </summary>
    private static JobSummaryEntry MergeJobEntries(JobSummaryEntry primary, JobSummaryEntry secondary)
    {
        // Both helpers let a non-null second value replace the first, so a null in the later entry
        // never erases a value the earlier one had.
        static int? PickInt(int? first, int? second) => second ?? first;
        static DateTime? PickDateTime(DateTime? first, DateTime? second) => second ?? first;

        return new JobSummaryEntry(
            JobId: primary.JobId,
            JobType: PreferSecondNonEmpty(primary.JobType, secondary.JobType, "Facebook post"),
            Status: PreferSecondNonEmpty(primary.Status, secondary.Status, "unknown"),
            StartedAt: primary.StartedAt <= secondary.StartedAt ? primary.StartedAt : secondary.StartedAt,
            Duration: secondary.Duration ?? primary.Duration,
            LastProgressAt: PickDateTime(primary.LastProgressAt, secondary.LastProgressAt),
            LastProgressStage: PreferSecondNonEmpty(primary.LastProgressStage, secondary.LastProgressStage),
            LastProgressMessage: PreferSecondNonEmpty(primary.LastProgressMessage, secondary.LastProgressMessage),
            TotalFacebookGroups: PickInt(primary.TotalFacebookGroups, secondary.TotalFacebookGroups),
            CompletedFacebookGroups: PickInt(primary.CompletedFacebookGroups, secondary.CompletedFacebookGroups),
            CurrentFacebookGroupIndex: PickInt(primary.CurrentFacebookGroupIndex, secondary.CurrentFacebookGroupIndex),
            CurrentFacebookGroupUrl: PreferSecondNonEmpty(primary.CurrentFacebookGroupUrl, secondary.CurrentFacebookGroupUrl),
            CurrentAdsPowerGroupName: PreferSecondNonEmpty(primary.CurrentAdsPowerGroupName, secondary.CurrentAdsPowerGroupName));
    }

    private void OnJobsUpdated(IReadOnlyList<JobSummaryEntry> jobs)
    {
        // Posted to the UI thread because the bound properties changed by RenderLiveJobs must
        // be set there. The list is copied before use.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                _liveJobsSource = jobs.ToList();
                // One instant is taken for the whole render, so every row's duration, heartbeat,
                // chart slot and the today/yesterday split are measured against the same "now".
                _liveJobSnapshotAtUtc = DateTime.UtcNow;
                RenderLiveJobs();
                // The status pill is applied again after the rows are rebuilt, using the last
                // status already received; a null status leaves the pill unchanged.
                SetApiConnectionState(_lastApiStatus);
            }
            catch
            {
                // ignore UI errors
            }
        });
    }

    /// <summary>
    /// Draws the dashboard from _liveJobsSource: one row per job, the 24 hourly chart slots
    /// (slot 23 is the hour up to now, as in _hourLabels), today's counts against yesterday's,
    /// and the active-job banner. "Today" starts at UTC midnight, as in the log time ranges.
    /// </summary>
    private void RenderLiveJobs()
    {
        // The rows are rebuilt from scratch on every render, so a job missing from the new list
        // drops out of the table.
        RecentJobs.Clear();
        foreach (var job in _liveJobsSource)
        {
            // With no Duration the job is treated as open and measured from its UTC start to the
            // snapshot; a start later than the snapshot is shown as zero rather than negative.
            var duration = job.Duration ?? _liveJobSnapshotAtUtc - NormalizeToUtc(job.StartedAt);
            // The heartbeat is the age of the last progress report, rounded to whole seconds and
            // floored at zero. For example, 59.6 s rounds to 60 and shows as "1m 0s ago"; a job
            // with no progress time shows "--".
            RecentJobs.Add(new JobRowVm
            {
                JobId = job.JobId,
                ActionName = job.JobType,
                Duration = FormatDuration(duration < TimeSpan.Zero ? TimeSpan.Zero : duration),
                Status = job.Status,
                Heartbeat = job.LastProgressAt is { } lastProgressAt
                    ? FormatDuration(TimeSpan.FromSeconds(Math.Max(0, Math.Round((_liveJobSnapshotAtUtc - NormalizeToUtc(lastProgressAt)).TotalSeconds)))) + " ago"
                    : "--",
                Details = BuildJobRowDetails(job)
            });
        }

        var successPerHour = new int[24];
        var failedPerHour = new int[24];
        foreach (var job in _liveJobsSource)
        {
            // A job's slot comes from the whole hours elapsed since it started. For example,
            // started 10 minutes ago gives floor(0.17) = 0 and slot 23; 90 minutes ago gives
            // floor(1.5) = 1 and slot 22; 24.5 hours ago gives slot -1. A start after the snapshot
            // gives floor of a negative number, so the slot is 24. Both -1 and 24 fall outside
            // 0–23 and are skipped.
            var slot = 23 - (int)Math.Floor((_liveJobSnapshotAtUtc - NormalizeToUtc(job.StartedAt)).TotalHours);
            if (slot is < 0 or > 23)
                continue;
            // Jobs that are neither succeeded nor failed, such as Running, add to neither series.
            if (IsSucceededStatus(job.Status))
                successPerHour[slot]++;
            else if (IsFailedStatus(job.Status))
                failedPerHour[slot]++;
        }

        for (var i = 0; i < 24; i++)
        {
            // Assigned only on change, so the chart animates just the slots that moved.
            if (_successValues[i].Value != successPerHour[i])
                _successValues[i].Value = successPerHour[i];
            if (_failValues[i].Value != failedPerHour[i])
                _failValues[i].Value = failedPerHour[i];
        }

        // Date on the UTC snapshot yields UTC midnight, which is the start of "today".
        var todayUtc = _liveJobSnapshotAtUtc.Date;
        var today = _liveJobsSource.Where(job => NormalizeToUtc(job.StartedAt) >= todayUtc).ToList();
        // Log history reaches back 24 hours only, so yesterday counts just the part still held.
        var yesterdayCount = _liveJobsSource.Count(job => NormalizeToUtc(job.StartedAt) is var startedUtc &&
                                                          startedUtc >= todayUtc.AddDays(-1) && startedUtc < todayUtc);
        var succeededToday = today.Count(job => IsSucceededStatus(job.Status));
        var failedToday = today.Count(job => IsFailedStatus(job.Status));
        // The delta is signed: 5 today against 8 yesterday shows "-3 vs yesterday", and equal
        // counts show "+0 vs yesterday".
        var delta = today.Count - yesterdayCount;
        JobsToday = today.Count.ToString(CultureInfo.InvariantCulture);
        JobsTodayDelta = $"{(delta >= 0 ? "+" : string.Empty)}{delta} vs yesterday";
        // Running jobs are left out of the rate until they finish. 2 of 3 finished gives "66%".
        SuccessRate = succeededToday + failedToday == 0
            ? "--"
            : $"{succeededToday * 100 / (succeededToday + failedToday)}%";
        FailedToday = failedToday.ToString(CultureInfo.InvariantCulture);
        // A job counts as active when its status is "Running" in any letter case. The banner below
        // picks the first such job.
        HasActiveJobs = _liveJobsSource.Any(job => IsStatus(job.Status, "Running"));
        UpdateActiveJobBanner(_liveJobsSource);
    }

    /// <summary>
    /// PartialSuccess counts as a success in the chart, the daily count and the rate.
    /// </summary>
    private static bool IsSucceededStatus(string? status) =>
        IsStatus(status, "Completed") || IsStatus(status, "PartialSuccess");

    /// <summary>
    /// An abandoned job counts as failed, as the abandon prompt tells the user.
    /// </summary>
    private static bool IsFailedStatus(string? status) =>
        IsStatus(status, "Failed") || IsStatus(status, "Abandoned");

    /// <summary>
    /// Re-applies the header pill for the last status after a job render, in OnStatusUpdated's
    /// words and colours. Before the first status it keeps its "connecting" text.
    /// </summary>
    private void SetApiConnectionState(AgentApiStatus? status)
    {
        if (status is null)
            return;

        // A non-blank agent message takes priority. Otherwise the text depends on reachability and
        // on the OS: Linux reports the live state, other systems report the local API. The colour
        // is set from reachability alone.
        AgentStatusText = !string.IsNullOrWhiteSpace(status.AgentMessage)
            ? status.AgentMessage
            : status.IsReachable
                ? (OperatingSystem.IsLinux() ? "Live state online" : "Local API online")
                : (OperatingSystem.IsLinux() ? "Live state unavailable" : "Local API optional (offline)");
        AgentStatusColor = new SolidColorBrush(Color.Parse(status.IsReachable ? "#4caf7d" : "#f0a030"));
    }

    private static string BuildJobRowDetails(JobSummaryEntry job)
    {
        // The pattern "is > 0" rejects both null and zero. The completed count is clamped into
        // 0..total, so 7 completed of 5 shows "5/5 Facebook groups", and a missing count shows
        // "0/5".
        if (job.TotalFacebookGroups is > 0)
        {
            var completed = Math.Clamp(job.CompletedFacebookGroups ?? 0, 0, job.TotalFacebookGroups.Value);
            return $"{completed}/{job.TotalFacebookGroups.Value} Facebook groups";
        }

        if (!string.IsNullOrWhiteSpace(job.LastProgressMessage))
            return job.LastProgressMessage;

        if (!string.IsNullOrWhiteSpace(job.JobId))
            return $"Job {job.JobId[..Math.Min(8, job.JobId.Length)]}";

        return "Tracking active work for this agent job.";
    }

    private void UpdateActiveJobBanner(IEnumerable<JobSummaryEntry> jobs)
    {
        // In list order, the first Running job drives the banner. RenderLiveJobs passes the source
        // list as received, so the order of that list decides which of several running jobs is
        // shown.
        var activeJob = jobs.FirstOrDefault(j => IsStatus(j.Status, "Running"));
        if (activeJob is null)
        {
            ActiveJobAction = "Watcher state";
            ActiveJobHeadline = "No active job detected.";
            ActiveJobSubline = BuildIdleJobSubline();
            ActiveJobStatus = ResolveIdleJobStatus();
            return;
        }

        ActiveJobAction = string.IsNullOrWhiteSpace(activeJob.JobType) ? "Active job" : activeJob.JobType!;
        ActiveJobHeadline = BuildActiveJobHeadline(activeJob);
        ActiveJobSubline = BuildActiveJobSubline(activeJob);
        ActiveJobStatus = activeJob.Status;
    }

    private string ResolveIdleJobStatus()
    {
        // Log activity counts as recent when the last batch arrived under two minutes ago;
        // BuildIdleJobSubline uses the same test.
        var hasRecentLogActivity = _lastLogBatchUtc is { } last && (DateTime.UtcNow - last) < TimeSpan.FromMinutes(2);
        // When the API is reachable, the choice between "Live" and "Waiting for work" depends only
        // on log activity. When it is not reachable, recent logs still give "Live", no status yet
        // gives "Watching", and a known unreachable status gives an OS-dependent answer.
        if (_lastApiStatus?.IsReachable == true)
            return hasRecentLogActivity ? "Live" : "Waiting for work";

        if (hasRecentLogActivity)
            return "Live";

        if (_lastApiStatus is null)
            return "Watching";

        return OperatingSystem.IsLinux() ? "Waiting for work" : "Disconnected";
    }

    private string BuildIdleJobSubline()
    {
        var parts = new List<string>();
        var hasRecentLogActivity = _lastLogBatchUtc is { } last && (DateTime.UtcNow - last) < TimeSpan.FromMinutes(2);
        // The first part describes the connection: reachable, still connecting (no status received
        // yet), or offline. The offline wording differs between Linux and other systems.
        if (_lastApiStatus?.IsReachable == true)
            parts.Add(hasRecentLogActivity
                ? "The watcher is connected and receiving live updates."
                : "The watcher is connected and waiting for the next assigned run.");
        else if (_lastApiStatus is null)
            parts.Add(OperatingSystem.IsLinux()
                ? "The watcher is still connecting to the live agent snapshot."
                : "The watcher is still connecting to the local API.");
        else
            parts.Add(OperatingSystem.IsLinux()
                ? "The live agent snapshot is offline, so live job detection is limited."
                : "The local API is offline, so live job detection is limited.");

        if (hasRecentLogActivity)
            parts.Add("Recent journal activity is flowing, even if no job has been identified yet.");

        // The time of the last log batch is shown in local time whenever one has arrived, even if
        // it is older than the two-minute window.
        if (_lastLogBatchUtc is not null)
            parts.Add($"Last live update {_lastLogBatchUtc.Value.ToLocalTime():HH:mm:ss}");

        return string.Join(" · ", parts);
    }

    private static string BuildActiveJobHeadline(JobSummaryEntry job)
    {
        // Missing totals are treated as zero, so without a known group total the headline falls
        // back to the progress message, then the stage, then a fixed text.
        var total = job.TotalFacebookGroups ?? 0;
        var completed = job.CompletedFacebookGroups ?? 0;
        if (total > 0)
        {
            var clampedCompleted = Math.Clamp(completed, 0, total);
            // A job with groups but no completions yet, such as 0 of 5, reads "Working through 5
            // Facebook groups" rather than "0/5".
            return clampedCompleted > 0
                ? $"{clampedCompleted}/{total} Facebook groups completed"
                : $"Working through {total} Facebook groups";
        }

        if (!string.IsNullOrWhiteSpace(job.LastProgressMessage))
            return job.LastProgressMessage;

        if (!string.IsNullOrWhiteSpace(job.LastProgressStage))
            return HumanizeProgressLabel(job.LastProgressStage);

        return "Job is still running.";
    }

    private static string BuildActiveJobSubline(JobSummaryEntry job)
    {
        var parts = new List<string>();

        // When the total is known, the current index is clamped into 1..total: index 9 of 5 reads
        // "group 5/5". Without a total, the raw index is shown alone.
        if ((job.TotalFacebookGroups ?? 0) > 0 && (job.CurrentFacebookGroupIndex ?? 0) > 0)
        {
            var totalGroupsCount = job.TotalFacebookGroups ?? 0;
            var currentGroup = Math.Clamp(job.CurrentFacebookGroupIndex ?? 0, 1, totalGroupsCount);
            parts.Add($"working on Facebook group {currentGroup}/{totalGroupsCount}");
        }
        else if ((job.CurrentFacebookGroupIndex ?? 0) > 0)
        {
            parts.Add($"working on Facebook group {job.CurrentFacebookGroupIndex}");
        }

        // The message wins over the stage; the stage is used only when the message is blank.
        if (!string.IsNullOrWhiteSpace(job.LastProgressMessage))
            parts.Add(job.LastProgressMessage!);
        else if (!string.IsNullOrWhiteSpace(job.LastProgressStage))
            parts.Add(HumanizeProgressLabel(job.LastProgressStage!));

        if (!string.IsNullOrWhiteSpace(job.CurrentAdsPowerGroupName))
            parts.Add($"AdsPower group {job.CurrentAdsPowerGroupName}");

        // The update time is converted to local time and shown as hours and minutes only.
        if (job.LastProgressAt != null)
            parts.Add($"updated {job.LastProgressAt.Value.ToLocalTime():HH:mm}");

        return parts.Count == 0 ? "No detailed progress has been reported yet." : string.Join(" · ", parts);
    }

    private static string HumanizeProgressLabel(string value)
    {
        // Underscores and dashes become spaces before trimming, so "_wait_budget-check" becomes
        // "wait budget check" and then "Wait budget check". A label made only of those characters
        // and spaces falls back to the fixed running text.
        var normalized = value.Replace('_', ' ').Replace('-', ' ').Trim();
        if (normalized.Length == 0)
            return "Job is still running.";

        // Only the first character is upper-cased; the rest keeps its original case.
        return char.ToUpperInvariant(normalized[0]) + normalized[1..];
    }

    private void TrackRecentJobLogLine(LogLine line)
    {
        // Every call first drops lines older than 24 hours, so the list ages out even when the new
        // line is itself rejected as too old.
        var cutoff = DateTime.UtcNow.AddHours(-24);
        _recentJobLogLines.RemoveAll(existing => existing.Timestamp.ToUniversalTime() < cutoff);

        if (line.Timestamp.ToUniversalTime() >= cutoff)
            _recentJobLogLines.Add(line);

        // Past the cap, the earliest-added lines are removed from the front of the list. That
        // follows insertion order, not timestamp order.
        if (_recentJobLogLines.Count > MaxTrackedJobLogLines)
            _recentJobLogLines.RemoveRange(0, _recentJobLogLines.Count - MaxTrackedJobLogLines);
    }

    private void RequestJobDashboardRefresh()
    {
        // The flag coalesces requests: while a rebuild is queued, further calls return at once and
        // are absorbed by that pending pass, which reads the line list when it runs.
        if (Interlocked.Exchange(ref _jobDashboardRefreshQueued, 1) == 1)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                RebuildJobsFromLogHistory();
            }
            finally
            {
                // The flag is cleared in finally so that a failed rebuild does not block every
                // later refresh.
                Interlocked.Exchange(ref _jobDashboardRefreshQueued, 0);
            }
        }, DispatcherPriority.Background);
    }

    private void RebuildJobsFromLogHistory()
    {
        // Ids are compared without regard to case, so log lines whose ids differ only in letter
        // case update the same job.
        var liveStates = new Dictionary<string, DerivedJobState>(StringComparer.OrdinalIgnoreCase);

        // Lines are replayed oldest first so later events overwrite earlier ones. OrderBy is
        // stable, so lines with equal timestamps keep their stored order.
        var orderedLines = _recentJobLogLines
            .OrderBy(line => line.Timestamp.ToUniversalTime())
            .ToList();

        foreach (var line in orderedLines)
        {
            var text = line.Details;
            var timestampUtc = line.Timestamp.ToUniversalTime();

            // Each line updates at most one job, through the first pattern that matches, so the
            // order of these checks decides which meaning wins when a line fits several patterns.
            if (TryMatchJobState(JobExecutionStartedRegex, text, out var jobId, out _))
            {
                var state = GetOrCreateDerivedJob(liveStates, jobId, timestampUtc);
                state.Status = "Running";
                state.LastProgressAt = timestampUtc;
                state.LastProgressStage = "starting";
                state.LastProgressMessage = "Job execution started";
                continue;
            }

            if (TryMatchJobState(JobProgressRegex, text, out var progressJobId, out var progressStatus))
            {
                var state = GetOrCreateDerivedJob(liveStates, progressJobId, timestampUtc);
                // A progress line that comes after a terminal status leaves that status alone, so
                // a finished job is not shown as Running again.
                if (!IsTerminalStatus(state.Status))
                    state.Status = "Running";
                state.LastProgressAt = timestampUtc;
                // The progress pattern's group is "stage", which TryMatchJobState does not return.
                state.LastProgressStage = JobProgressRegex.Match(text).Groups["stage"].Value;
                state.LastProgressMessage = ExtractProgressMessage(text, line.Metadata) ?? "Job progress updated";
                // A key that is missing, not a number or negative leaves the earlier value in
                // place.
                if (TryGetMetadataInt(line.Metadata, "progress_total", out var total))
                    state.TotalFacebookGroups = total;
                if (TryGetMetadataInt(line.Metadata, "progress_completed", out var completed))
                    state.CompletedFacebookGroups = completed;
                if (TryGetMetadataInt(line.Metadata, "current_facebook_group_index", out var currentFacebookGroupIndex))
                    state.CurrentFacebookGroupIndex = currentFacebookGroupIndex;
                // Blank values and the literal "(none)" are ignored, so the last real group URL is
                // kept.
                if (line.Metadata.TryGetValue("current_facebook_group_url", out var currentFacebookGroupUrl) &&
                    !string.IsNullOrWhiteSpace(currentFacebookGroupUrl) &&
                    !string.Equals(currentFacebookGroupUrl, "(none)", StringComparison.OrdinalIgnoreCase))
                {
                    state.CurrentFacebookGroupUrl = currentFacebookGroupUrl;
                }
                continue;
            }

            if (TryMatchJobState(LocalJobStartedRegex, text, out var localStartedJobId, out _))
            {
                var state = GetOrCreateDerivedJob(liveStates, localStartedJobId, timestampUtc);
                state.Status = "Running";
                state.LastProgressAt = timestampUtc;
                state.LastProgressStage = "local job started";
                state.LastProgressMessage = "Agent picked up the local publish job";
                continue;
            }

            if (TryMatchJobState(WaitingForLocalJobRegex, text, out var waitingJobId, out _))
            {
                var state = GetOrCreateDerivedJob(liveStates, waitingJobId, timestampUtc);
                state.Status = "Running";
                state.LastProgressAt = timestampUtc;
                state.LastProgressStage = "waiting";
                state.LastProgressMessage = "Waiting for the local publish job to finish";
                continue;
            }

            if (TryMatchJobState(LocalJobWaitBudgetRegex, text, out var waitBudgetJobId, out _))
            {
                var state = GetOrCreateDerivedJob(liveStates, waitBudgetJobId, timestampUtc);
                state.Status = "Running";
                state.LastProgressAt = timestampUtc;
                state.LastProgressStage = "wait budget";
                state.LastProgressMessage = "Local publish job started with a wait budget";
                continue;
            }

            if (TryMatchJobState(JobCompletedRegex, text, out var completedJobId, out var completedStatus))
            {
                var state = GetOrCreateDerivedJob(liveStates, completedJobId, timestampUtc);
                // A missing status group is treated as Completed. Values outside the known set
                // pass through unchanged and are then counted as neither succeeded nor failed.
                state.Status = NormalizeWatcherJobStatus(completedStatus) ?? "Completed";
                state.EndedAt = timestampUtc;
                state.LastProgressAt = timestampUtc;
                state.LastProgressStage = "finished";
                state.LastProgressMessage = $"Finished with status {state.Status}";
                continue;
            }

            if (TryMatchJobState(JobFinalizedRegex, text, out var finalizedJobId, out var finalizedStatus))
            {
                var state = GetOrCreateDerivedJob(liveStates, finalizedJobId, timestampUtc);
                // With no status in the line, the job keeps its current status. An end time is
                // recorded only when the resulting status is not Running.
                state.Status = NormalizeWatcherJobStatus(finalizedStatus) ?? state.Status;
                if (!string.Equals(state.Status, "Running", StringComparison.OrdinalIgnoreCase))
                    state.EndedAt = timestampUtc;
                state.LastProgressAt = timestampUtc;
                state.LastProgressStage = string.Equals(state.Status, "Running", StringComparison.OrdinalIgnoreCase) ? "running" : "finished";
                state.LastProgressMessage = string.Equals(state.Status, "Running", StringComparison.OrdinalIgnoreCase)
                    ? "Job is still running"
                    : $"Finished with status {state.Status}";
                continue;
            }

            // Handled like the finalized pattern, but the wording for a job that is still running
            // is different.
            if (TryMatchJobState(LocalJobFinishedRegex, text, out var localFinishedJobId, out var localFinishedStatus))
            {
                var state = GetOrCreateDerivedJob(liveStates, localFinishedJobId, timestampUtc);
                state.Status = NormalizeWatcherJobStatus(localFinishedStatus) ?? state.Status;
                if (!string.Equals(state.Status, "Running", StringComparison.OrdinalIgnoreCase))
                    state.EndedAt = timestampUtc;
                state.LastProgressAt = timestampUtc;
                state.LastProgressStage = string.Equals(state.Status, "Running", StringComparison.OrdinalIgnoreCase) ? "running" : "finished";
                state.LastProgressMessage = string.Equals(state.Status, "Running", StringComparison.OrdinalIgnoreCase)
                    ? "The agent is still waiting for the job to finish"
                    : $"Finished with status {state.Status}";
                continue;
            }

            if (TryMatchJobState(LocalJobTimeoutRegex, text, out var timedOutJobId, out _))
            {
                // A timeout is recorded as Failed, so it counts in the failed chart series and in
                // the daily failure count.
                var state = GetOrCreateDerivedJob(liveStates, timedOutJobId, timestampUtc);
                state.Status = "Failed";
                state.EndedAt = timestampUtc;
                state.LastProgressAt = timestampUtc;
                state.LastProgressStage = "timeout";
                state.LastProgressMessage = "The job timed out before it reached a terminal result";
            }
        }

        // Jobs are listed newest start first; the start of each job is the first log line seen for
        // it.
        _logJobs = liveStates.Values
            .OrderByDescending(state => state.StartedAt)
            .Select(MapDerivedJobState)
            .ToList();

        RenderJobDashboard();
    }

    private static DerivedJobState GetOrCreateDerivedJob(IDictionary<string, DerivedJobState> states, string jobId, DateTime timestampUtc)
    {
        if (states.TryGetValue(jobId, out var existing))
            return existing;

        // A job first seen through any pattern, even a completion line, starts as Running at that
        // line's time. The matching branch then overwrites the status.
        var state = new DerivedJobState
        {
            JobId = jobId,
            StartedAt = timestampUtc,
            Status = "Running",
            LastProgressAt = timestampUtc
        };
        states[jobId] = state;
        return state;
    }

    private static bool TryMatchJobState(Regex regex, string text, out string jobId, out string? status)
    {
        var match = regex.Match(text);
        if (!match.Success)
        {
            jobId = string.Empty;
            status = null;
            return false;
        }

        // A match whose "id" group is blank or whitespace counts as no match, so such lines never
        // create a job. The status is null when the pattern has no "status" group or the group did
        // not take part in the match.
        jobId = match.Groups["id"].Value;
        status = match.Groups["status"].Success ? match.Groups["status"].Value : null;
        return !string.IsNullOrWhiteSpace(jobId);
    }

    /// <summary>
    /// Only exact, case-sensitive names (after trimming) map to the canonical spelling: " Failed "
    /// becomes "Failed". Any other value, such as "failed", is returned as given and untrimmed.
    /// </summary>
    private static string? NormalizeWatcherJobStatus(string? value) => value?.Trim() switch
    {
        "Completed" => "Completed",
        "Failed" => "Failed",
        "PartialSuccess" => "PartialSuccess",
        "Abandoned" => "Abandoned",
        "Running" => "Running",
        _ => value
    };

    private static string? ExtractProgressMessage(string text, IReadOnlyDictionary<string, string> metadata)
    {
        var match = JobProgressRegex.Match(text);
        if (!match.Success)
            return null;

        // Every "key=value" pair from the metadata is cut out of the text, then whitespace is
        // collapsed and spaces, dashes and semicolons are trimmed from both ends. For example,
        // "Posting - progress_total=5; progress_completed=2" with those two keys becomes
        // "Posting". A message that ends up empty returns null, and callers fall back to a
        // default.
        var message = match.Groups["message"].Value.Trim();
        foreach (var kvp in metadata)
            message = message.Replace($"{kvp.Key}={kvp.Value}", string.Empty, StringComparison.Ordinal);

        message = Regex.Replace(message, "\\s+", " ").Trim(' ', '-', ';');
        return string.IsNullOrWhiteSpace(message) ? null : message;
    }

    private static bool TryGetMetadataInt(IReadOnlyDictionary<string, string> metadata, string key, out int value)
    {
        value = 0;
        // A negative number returns false even though it parsed, so callers never store it.
        return metadata.TryGetValue(key, out var raw) &&
               int.TryParse(raw, out value) &&
               value >= 0;
    }

    /// <summary>
    /// Running and any unrecognised status are non-terminal.
    /// </summary>
    private static bool IsTerminalStatus(string? status) =>
        string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "PartialSuccess", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, "Abandoned", StringComparison.OrdinalIgnoreCase);

    private static JobSummaryEntry MapDerivedJobState(DerivedJobState state)
    {
        // A running job is measured up to the current time. A finished job is measured up to its
        // end time, or else its last progress time, or else its start. For example, start 10:00
        // and end 10:03 gives 3 minutes; a negative span is clamped to zero.
        var end = string.Equals(state.Status, "Running", StringComparison.OrdinalIgnoreCase)
            ? DateTime.UtcNow
            : state.EndedAt ?? state.LastProgressAt ?? state.StartedAt;

        var duration = end - state.StartedAt;
        // Log-derived jobs always carry the type "Facebook post". A blank stage is filled with
        // "running" or "finished" to match the status.
        return new JobSummaryEntry(
            JobId: state.JobId,
            JobType: "Facebook post",
            Status: state.Status,
            StartedAt: state.StartedAt,
            Duration: duration < TimeSpan.Zero ? TimeSpan.Zero : duration,
            LastProgressAt: state.LastProgressAt,
            LastProgressStage: string.IsNullOrWhiteSpace(state.LastProgressStage)
                ? (string.Equals(state.Status, "Running", StringComparison.OrdinalIgnoreCase) ? "running" : "finished")
                : state.LastProgressStage,
            LastProgressMessage: state.LastProgressMessage,
            TotalFacebookGroups: state.TotalFacebookGroups,
            CompletedFacebookGroups: state.CompletedFacebookGroups,
            CurrentFacebookGroupIndex: state.CurrentFacebookGroupIndex,
            CurrentFacebookGroupUrl: state.CurrentFacebookGroupUrl,
            CurrentAdsPowerGroupName: state.CurrentAdsPowerGroupName);
    }

    private static bool IsStatus(string? value, string expected) =>
        string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

    private static string FormatDuration(TimeSpan ts)
    {
        // One minute or more shows whole minutes and the seconds part: 125 s gives "2m 5s". Below
        // one minute, seconds are shown to one decimal place in the current culture: 42.37 s gives
        // "42.4s".
        if (ts.TotalMinutes >= 1)
            return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";

        return ts.TotalSeconds.ToString("F1") + "s";
    }

    private void RefreshHourLabels()
    {
        for (var i = 0; i < 24; i++)
        {
            // Label i is the UTC time (23 − i) hours ago, so label 23 is the current time and
            // label 0 is 23 hours earlier. This matches the chart slots filled in RenderLiveJobs.
            _hourLabels[i] = DateTime.UtcNow.AddHours(i - 23).ToString("HH:mm");
        }

        // The clock text uses local time with invariant-culture formatting, so the AM/PM marker
        // and month names stay in English.
        var local = DateTime.Now;
        CurrentTimeText = local.ToString("hh:mm:ss tt", CultureInfo.InvariantCulture);
        CurrentDateText = local.ToString("MMM dd, yyyy", CultureInfo.InvariantCulture);
        RebuildLogFilter();
    }
    [RelayCommand]
    private async Task OpenSettings()
    {
        // Simply forwards to the agent settings command.
        await OpenAgentSettings();
    }

    [RelayCommand]
    private void ReloadSettings()
    {
        ReloadSettingsFromDisk();
    }

    [RelayCommand]
    private async Task OpenAgentSettings()
    {
        // Without a classic desktop lifetime that has a main window, there is no owner for the
        // modal dialog, so the command does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime ||
            lifetime.MainWindow is null)
        {
            return;
        }

        var snapshot = ResolveAgentSettingsSnapshot();
        // The command stops only when a config file exists but cannot be read; a missing config
        // still opens the dialog with the snapshot as resolved.
        if (!snapshot.IsReadable && snapshot.ConfigExists)
        {
            MaintenanceStatus = $"Cannot open agent settings: {snapshot.Error ?? "config file not readable."}";
            await ShowActionResultDialog("Agent Settings", false, "The agent config could not be loaded.", MaintenanceStatus);
            return;
        }

        var vm = new AgentSettingsViewModel(snapshot);

        var window = new AgentSettingsWindow
        {
            DataContext = vm
        };

        var result = await window.ShowDialog<AgentSettingsDialogResult?>(lifetime.MainWindow);
        // A null result means the dialog was closed without choosing save, and nothing is applied.
        if (result is null)
            return;

        MaintenanceStatus = "Applying agent settings...";
        // The save runs behind a busy dialog. The restart flag is true only when the user chose
        // SaveAndRestart.
        var applyResult = await RunWithBusyDialogAsync(
            "Apply Agent Settings",
            "Queuing the config update for the agent service.",
            () => SaveAgentSettingsAsync(snapshot.ConfigPath, vm.ToValues(), result.Value == AgentSettingsDialogResult.SaveAndRestart));
        MaintenanceStatus = applyResult.Details;

        if (!applyResult.Success)
        {
            await ShowActionResultDialog(
                "Agent Settings",
                false,
                "Agent settings could not be applied cleanly.",
                applyResult.Details);
        }

        // The doctor view is refreshed whether or not the save succeeded.
        UpdateDoctor();
    }

    private void OnProfileSnapshotUpdated(ProfileOperationsSnapshot snapshot)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // An unreachable snapshot leaves the loaded profiles in place. The control status is
            // overwritten only when nothing has been loaded yet, so a message from an earlier
            // action stays visible otherwise.
            if (!snapshot.IsReachable)
            {
                ProfileSyncText = snapshot.Message ?? "Profiles API unavailable";
                if (_allProfiles.Count == 0)
                    ProfileControlStatus = ProfileSyncText;
                return;
            }

            ProfileSyncText = $"Last sync {snapshot.RetrievedAtUtc.ToLocalTime():HH:mm:ss}";
            // The list is copied. The filter options are refreshed before the summary and the
            // filtered view are rebuilt from it.
            _allProfiles = snapshot.Profiles.ToList();
            RefreshProfileFilterOptions();
            UpdateProfileSummary();
            ApplyProfileFilters();
        });
    }

    private void OnAccountImportSnapshotUpdated(AccountImportsSnapshot snapshot)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!snapshot.IsReachable)
            {
                // When the API is unreachable, the imports already listed are kept.
                AccountImportsSyncText = snapshot.Message ?? "Account Imports API unavailable";
                return;
            }

            AccountImportsSyncText = $"Last sync {snapshot.RetrievedAtUtc.ToLocalTime():HH:mm:ss}";
            AccountImports.Clear();
            foreach (var item in snapshot.AccountImports)
            {
                AccountImports.Add(new AccountImportRowVm { Source = item });
            }

            // The rebuilt collection does not raise this computed property by itself, so it is
            // raised here to update the empty-state binding.
            OnPropertyChanged(nameof(HasNoAccountImports));
        });
    }

    [RelayCommand]
    private void ShowDashboard()
    {
        // With both page flags false, the dashboard is the page shown.
        IsProfilesPage = false;
        IsAccountImportsPage = false;
    }

    [RelayCommand]
    private void ShowProfiles()
    {
        IsProfilesPage = true;
        IsAccountImportsPage = false;
    }

    [RelayCommand]
    private void ShowAccountImports()
    {
        IsProfilesPage = false;
        IsAccountImportsPage = true;
    }

    [RelayCommand]
    private void SetProfileSummaryFilter(string? filter)
    {
        // A null or blank filter resets to "all". The page goes back to 1 so that a smaller result
        // set does not leave the view past its last page.
        ProfileSummaryFilter = string.IsNullOrWhiteSpace(filter) ? "all" : filter;
        ProfilePage = 1;
        ApplyProfileFilters();
    }

    [RelayCommand]
    private void ClearProfileFilters()
    {
        // Each filter returns to its "All …" option, and paging restarts at the first page.
        ProfileSearchText = string.Empty;
        SelectedProfileCapabilityFilter = "All Capabilities";
        SelectedProfileStateFilter = "All States";
        SelectedProfileGroupFilter = "All Groups";
        SelectedProfileSourceFilter = "All Sources";
        SelectedProfileInUseFilter = "All Status";
        ProfileSummaryFilter = "all";
        ProfilePage = 1;
        ApplyProfileFilters();
    }

    [RelayCommand]
    private void PreviousProfilePage()
    {
        // Paging stops at page 1 and at ProfilePageCount; ApplyProfileFilters runs only when the
        // page actually changes.
        if (ProfilePage <= 1)
            return;

        ProfilePage--;
        ApplyProfileFilters();
    }

    [RelayCommand]
    private void NextProfilePage()
    {
        if (ProfilePage >= ProfilePageCount)
            return;

        ProfilePage++;
        ApplyProfileFilters();
    }

    [RelayCommand]
    private async Task ApplyProfileControl(string action)
    {
        // Without a selected profile or a non-blank action, the command does nothing and shows no
        // message.
        if (SelectedProfile is null || string.IsNullOrWhiteSpace(action))
            return;

        if (_profileTracking is null)
        {
            ProfileControlStatus = "Profiles API is not available.";
            return;
        }

        // Only "DisableAll", matched exactly, asks for confirmation; any other action string is
        // sent without a prompt.
        if (string.Equals(action, "DisableAll", StringComparison.Ordinal) &&
            !await ConfirmSensitiveAction("Disable profile", $"Disable both posting and commenting for {SelectedProfile.ProfileName}?"))
        {
            return;
        }

        ProfileControlStatus = $"Applying {action} to {SelectedProfile.ProfileName}...";
        // The operator note draft is sent along with the action, and the service's reply message
        // replaces the "Applying…" text.
        var result = await _profileTracking.ApplyOperatorActionAsync(SelectedProfile.ProfileId, action, OperatorNoteDraft);
        ProfileControlStatus = result.Message;
    }
}
