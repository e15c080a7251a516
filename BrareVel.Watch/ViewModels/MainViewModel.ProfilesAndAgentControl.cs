/*
 * Backs the profile table and the agent maintenance actions of the main window. Profile rows come
 * from _allProfiles: GetFilteredProfiles applies the search text, the summary card, the dropdown
 * filters and the chosen sort. ApplyProfileFilters cuts that list into pages of ten for Profiles,
 * and UpdateProfileSummary counts the whole set for the summary cards and totals. Maintenance
 * commands restart the agent service through OS commands, or queue request files through
 * AgentJobControlRequestWriter. MonitorQueuedControlRequest then waits on a background task for
 * each queued file to disappear, giving up after 30 seconds, and reports back on the UI thread.
 * Dispose unhooks and shuts down the timers and trackers the view model owns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BrareVel.Application.DTOs;
using Avalonia.Controls;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using BrareVel.Watch.Views;
using BrareVel.Watch.Services;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private async Task CopySelectedProfileInfo()
    {
        // With nothing selected the command returns without changing ProfileControlStatus.
        if (SelectedProfile is null)
        {
            return;
        }
        // TrySetClipboard reports false instead of throwing, so a missing or failing clipboard
        // only changes the status text.
        var copied = await TrySetClipboard(SelectedProfile.CopyPayload);
        ProfileControlStatus = copied ? "Profile details copied." : "Clipboard is not available.";
    }

    [RelayCommand]
    private async Task CopyProfileRowInfo(ProfileRowVm profile)
    {
        if (profile is null)
        {
            return;
        }
        // The clicked row becomes the selection first, so the details pane shows the profile that
        // was just copied.
        SelectedProfile = profile;
        var copied = await TrySetClipboard(profile.CopyPayload);
        ProfileControlStatus = copied ? $"Copied {profile.ProfileName}." : "Clipboard is not available.";
    }

    [RelayCommand]
    private async Task RefreshProfiles()
    {
        // _profileTracking can be null, as Dispose also allows, and then the command only reports
        // that in the status line.
        if (_profileTracking is null)
        {
            ProfileControlStatus = "Profiles API is not available.";
            return;
        }
        ProfileControlStatus = "Refreshing profiles...";
        await _profileTracking.RefreshNowAsync();
        // Cleared once the refresh is done, so the status line falls back to the sync time
        // (ProfileStatusSummary) instead of reading "Refreshing" for good.
        ProfileControlStatus = string.Empty;
    }

    [RelayCommand]
    private async Task ExportProfilesCsv()
    {
        // The export takes the whole filtered and sorted list, not only the ten rows on the
        // current page.
        var rows = GetFilteredProfiles();
        var csv = new StringBuilder();
        // The header order must match the order of the values joined below, one column each.
        csv.AppendLine("ProfileName,ProfileId,Email,Group,Source,PostCapability,CommentCapability,WarmupCapability,State,LastUsed,LastPostTarget,LastCommentTarget,Verification");
        foreach (var profile in rows)
        {
            // Every cell goes through EscapeCsv, so every field is quoted and missing optional
            // values become empty quoted strings.
            csv.AppendLine(string.Join(",",
                EscapeCsv(profile.ProfileName),
                EscapeCsv(profile.ProfileId),
                EscapeCsv(profile.Email ?? string.Empty),
                EscapeCsv(profile.ProviderGroup),
                EscapeCsv(profile.ProviderSource),
                EscapeCsv(profile.PostCapabilityState),
                EscapeCsv(profile.CommentCapabilityState),
                EscapeCsv(profile.WarmupCapabilityState),
                EscapeCsv(profile.State),
                EscapeCsv(profile.LastUsedAtUtc?.ToString("O") ?? string.Empty),
                EscapeCsv(profile.LastPostTarget ?? string.Empty),
                EscapeCsv(profile.LastCommentTarget ?? string.Empty),
                EscapeCsv(profile.NeedsVerification ? "Needs Verification" : profile.ManualReviewRequired ? "Needs Review" : "Verified")));
        }

        // The save dialog is used only under the classic desktop lifetime with a main window whose
        // storage provider can save; otherwise, or when the user cancels the picker, the CSV goes
        // to the clipboard instead.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
            desktop.MainWindow?.StorageProvider is { CanSave: true } storageProvider)
        {
            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Profiles CSV",
                DefaultExtension = "csv",
                SuggestedFileName = $"brarevel-profiles-{DateTime.Now:yyyyMMdd-HHmmss}",
                FileTypeChoices = [new FilePickerFileType("CSV") { Patterns = ["*.csv"] }]
            });
            if (file is not null)
            {
                // The writer is disposed before the stream, because it was declared after it, so
                // its buffered text is flushed while the stream is still open.
                await using var stream = await file.OpenWriteAsync();
                // UTF8Encoding(false) writes the file without a byte-order mark.
                await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                await writer.WriteAsync(csv.ToString());
                ProfileControlStatus = $"Exported {rows.Count} profiles.";
                return;
            }
        }

        var copied = await TrySetClipboard(csv.ToString());
        ProfileControlStatus = copied ? $"CSV copied for {rows.Count} profiles." : "Could not export the CSV.";
    }

    [RelayCommand]
    private void SelectProfileRow(ProfileRowVm profile)
    {
        // A null row is ignored, so the current selection is never cleared by this command.
        if (profile is not null)
        {
            SelectedProfile = profile;
        }
    }

    private void RefreshProfileFilterOptions()
    {
        // The current choices are read before the option lists are rebuilt, so they can be
        // restored when they still exist. If a group vanishes from the data, the filter falls back
        // to "All Groups".
        var selectedGroup = SelectedProfileGroupFilter;
        var selectedSource = SelectedProfileSourceFilter;
        ReplaceFilterOptions(ProfileProviderGroups, "All Groups", _allProfiles.Select(profile => profile.ProviderGroup));
        ReplaceFilterOptions(ProfileProviderSources, "All Sources", _allProfiles.Select(profile => profile.ProviderSource));

        SelectedProfileGroupFilter = ProfileProviderGroups.Contains(selectedGroup) ? selectedGroup : "All Groups";
        SelectedProfileSourceFilter = ProfileProviderSources.Contains(selectedSource) ? selectedSource : "All Sources";
    }

    private static void ReplaceFilterOptions(ObservableCollection<string> target, string defaultLabel, IEnumerable<string?> values)
    {
        // This is a deferred query, so it runs again for the comparison and for the fill. Blank
        // values are dropped, case-only duplicates keep their first spelling, and the rest are
        // sorted with the default string comparer.
        var normalizedValues = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value);
        // Left as it is when nothing changed: clearing it makes the window's filter ComboBox drop
        // its selection and write null back, which refilters and loses the selected profile.
        if (target.SequenceEqual(normalizedValues.Prepend(defaultLabel)))
            return;
        target.Clear();
        target.Add(defaultLabel);
        foreach (var value in normalizedValues)
        {
            // The null-forgiving operator holds because the whitespace filter above already
            // removed null values.
            target.Add(value!);
        }
    }

    private void UpdateProfileSummary()
    {
        // The counts cover every known profile, not the filtered list, and one profile can fall
        // into several cards.
        var totalProfiles = _allProfiles.Count;
        var canPostCount = _allProfiles.Count(profile => CapabilityMatches(profile.PostCapabilityState, "allowed"));
        var canCommentCount = _allProfiles.Count(profile => CapabilityMatches(profile.CommentCapabilityState, "allowed"));
        var postBlockedCount = _allProfiles.Count(profile => CapabilityMatches(profile.PostCapabilityState, "blocked"));
        var commentBlockedCount = _allProfiles.Count(profile => CapabilityMatches(profile.CommentCapabilityState, "blocked"));
        var cooldownCount = _allProfiles.Count(HasProfileCooldown);
        var verificationCount = _allProfiles.Count(profile => profile.NeedsVerification || profile.ManualReviewRequired);
        // A profile counts as disabled only when both manual post and manual comment are turned
        // off.
        var disabledCount = _allProfiles.Count(profile => profile.ManualPostDisabled && profile.ManualCommentDisabled);

        ProfilesTotalText = totalProfiles.ToString(CultureInfo.InvariantCulture);
        ProfilesCanPostText = FormatProfileCount(canPostCount);
        ProfilesCanCommentText = FormatProfileCount(canCommentCount);
        ProfilesPostBlockedText = FormatProfileCount(postBlockedCount);
        ProfilesCommentBlockedText = FormatProfileCount(commentBlockedCount);
        ProfilesCooldownText = FormatProfileCount(cooldownCount);
        ProfilesVerificationText = FormatProfileCount(verificationCount);
        ProfilesDisabledText = FormatProfileCount(disabledCount);
        // The eight cards are rebuilt on every call. Their filter keys must match the cases in
        // MatchesProfileSummary.
        ProfileSummaryCards.Clear();
        ProfileSummaryCards.Add(CreateProfileSummaryCard("All Profiles", totalProfiles, "all", "#F4F8FF", "#171E2A"));
        ProfileSummaryCards.Add(CreateProfileSummaryCard("Can Post", canPostCount, "can-post", "#42D483", "#14261D"));
        ProfileSummaryCards.Add(CreateProfileSummaryCard("Can Comment", canCommentCount, "can-comment", "#36B8FF", "#132334"));
        ProfileSummaryCards.Add(CreateProfileSummaryCard("Post Blocked", postBlockedCount, "post-blocked", "#FF6D62", "#321C20"));
        ProfileSummaryCards.Add(CreateProfileSummaryCard("Comment Blocked", commentBlockedCount, "comment-blocked", "#B987FF", "#261C37"));
        ProfileSummaryCards.Add(CreateProfileSummaryCard("In Cooldown", cooldownCount, "cooldown", "#F5C24B", "#312713"));
        ProfileSummaryCards.Add(CreateProfileSummaryCard("Needs Verification", verificationCount, "needs-verification", "#FF7F74", "#331E21"));
        ProfileSummaryCards.Add(CreateProfileSummaryCard("Disabled", disabledCount, "disabled", "#C7CFDB", "#202633"));
    }

    private string FormatProfileCount(int count)
    {
        // Integer division truncates the percentage: 2 of 3 profiles gives 66%. An empty list
        // gives 0% instead of dividing by zero.
        var percent = _allProfiles.Count == 0 ? 0 : count * 100 / _allProfiles.Count;
        return $"{count} ({percent}%)";
    }

    private ProfileSummaryCardVm CreateProfileSummaryCard(string title, int count, string filterKey, string accentBrush, string accentBackground)
    {
        // Same truncating percentage as FormatProfileCount: 1 of 8 profiles shows 12%.
        var percent = _allProfiles.Count == 0 ? 0 : count * 100 / _allProfiles.Count;
        return new ProfileSummaryCardVm
        {
            Title = title,
            CountText = count.ToString(CultureInfo.InvariantCulture),
            PercentText = $"{percent}%",
            FilterKey = filterKey,
            AccentBrush = new SolidColorBrush(Color.Parse(accentBrush)),
            AccentBackground = new SolidColorBrush(Color.Parse(accentBackground))
        };
    }

    /// <summary>
    /// Values are trimmed and lower-cased before an ordinal comparison, so " Allowed " matches
    /// "allowed". A null state is read as "unknown".
    /// </summary>
    private static bool CapabilityMatches(string? capabilityState, string expected)
        => string.Equals(capabilityState?.Trim().ToLowerInvariant() ?? "unknown", expected, StringComparison.Ordinal);

    /// <summary>
    /// Any of the four until-times lying in the future counts as cooldown, and so does a State of
    /// "Cooldown" in any letter case.
    /// </summary>
    private static bool HasProfileCooldown(AgentProfileLiveStateDto profile)
        => profile.PostCooldownUntilUtc > DateTime.UtcNow ||
           profile.CommentCooldownUntilUtc > DateTime.UtcNow ||
           profile.PostSpamBlockUntilUtc > DateTime.UtcNow ||
           profile.CommentSpamBlockUntilUtc > DateTime.UtcNow ||
           string.Equals(profile.State, "Cooldown", StringComparison.OrdinalIgnoreCase);

    private void ApplyProfileFilters(bool resetPage = false)
    {
        // A reset sends the view back to the first page, for example after the search text or a
        // filter changed.
        if (resetPage)
        {
            ProfilePage = 1;
        }

        // Fresh row wrappers are created on every call, so the selection is carried over by
        // ProfileId below, not by reference.
        var filtered = GetFilteredProfiles().Select(profile => new ProfileRowVm { Source = profile }).ToList();
        // An empty result still has one page: 0 rows give 1 page, and 25 rows give ceil(2.5) = 3
        // pages.
        ProfilePageCount = Math.Max(1, (int)Math.Ceiling(filtered.Count / 10.0));
        // Clamping keeps the page valid when the list shrinks. Page 3 with only 12 rows left
        // becomes page 2.
        ProfilePage = Math.Clamp(ProfilePage, 1, ProfilePageCount);
        // With 25 rows on page 3: first = (3 - 1) * 10 + 1 = 21 and last = min(25, 30) = 25, so
        // the text reads "Showing 21 to 25 of 25 profiles".
        var firstItem = filtered.Count == 0 ? 0 : ((ProfilePage - 1) * 10) + 1;
        var lastItem = filtered.Count == 0 ? 0 : Math.Min(filtered.Count, ProfilePage * 10);
        ProfilePageText = $"Showing {firstItem} to {lastItem} of {filtered.Count} profiles";

        // The id is read before the rows are replaced, because Profiles is cleared right after.
        var selectedId = SelectedProfile?.ProfileId;
        Profiles.Clear();
        foreach (var row in filtered.Skip((ProfilePage - 1) * 10).Take(10))
        {
            Profiles.Add(row);
        }

        // The same profile stays selected if it is on the new page; otherwise the first row is
        // selected, or nothing when the page is empty.
        SelectedProfile = Profiles.FirstOrDefault(row => row.ProfileId == selectedId) ?? Profiles.FirstOrDefault();
        // The two paging flags depend on ProfilePage and ProfilePageCount, so bindings are
        // notified by hand after each rebuild.
        OnPropertyChanged(nameof(CanGoToPreviousProfilePage));
        OnPropertyChanged(nameof(CanGoToNextProfilePage));
    }

    private List<AgentProfileLiveStateDto> GetFilteredProfiles()
    {
        IEnumerable<AgentProfileLiveStateDto> filtered = _allProfiles;
        var search = ProfileSearchText.Trim();
        if (search.Length > 0)
        {
            // The search is a case-insensitive substring match over name, email, login, id and
            // provider group; null fields never match.
            filtered = filtered.Where(profile =>
                new[] { profile.ProfileName, profile.Email, profile.Login, profile.ProfileId, profile.ProviderGroup }
                    .Any(value => value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true));
        }

        // All filters must pass together. Each "All ..." label switches its own filter off.
        filtered = filtered
            .Where(MatchesProfileSummary)
            .Where(MatchesProfileCapability)
            .Where(profile => SelectedProfileStateFilter == "All States" || string.Equals(profile.State, SelectedProfileStateFilter, StringComparison.OrdinalIgnoreCase))
            .Where(profile => SelectedProfileGroupFilter == "All Groups" || string.Equals(profile.ProviderGroup, SelectedProfileGroupFilter, StringComparison.OrdinalIgnoreCase))
            .Where(profile => SelectedProfileSourceFilter == "All Sources" || string.Equals(profile.ProviderSource, SelectedProfileSourceFilter, StringComparison.OrdinalIgnoreCase))
            .Where(profile => SelectedProfileInUseFilter == "All Status" ||
                              (SelectedProfileInUseFilter == "In use" && profile.IsInUse) ||
                              (SelectedProfileInUseFilter == "Available" && !profile.IsInUse));

        // "Last used" puts profiles with no last-used time last, because null sorts lowest, and
        // ties keep their _allProfiles order since OrderBy is stable. Any other sort name falls
        // back to ordering by profile name.
        filtered = SelectedProfileSort switch
        {
            "Last used" => filtered.OrderByDescending(profile => profile.LastUsedAtUtc),
            "State" => filtered.OrderBy(profile => profile.State).ThenBy(profile => profile.ProfileName),
            "Provider group" => filtered.OrderBy(profile => profile.ProviderGroup).ThenBy(profile => profile.ProfileName),
            "Failures" => filtered.OrderByDescending(profile => profile.ConsecutiveFailures).ThenBy(profile => profile.ProfileName),
            _ => filtered.OrderBy(profile => profile.ProfileName)
        };

        return filtered.ToList();
    }

    /// <summary>
    /// Uses the same keys as the summary cards. "all" and any other key let every profile through.
    /// </summary>
    private bool MatchesProfileSummary(AgentProfileLiveStateDto profile)
        => ProfileSummaryFilter switch
        {
            "can-post" => CapabilityMatches(profile.PostCapabilityState, "allowed"),
            "can-comment" => CapabilityMatches(profile.CommentCapabilityState, "allowed"),
            "post-blocked" => CapabilityMatches(profile.PostCapabilityState, "blocked"),
            "comment-blocked" => CapabilityMatches(profile.CommentCapabilityState, "blocked"),
            "cooldown" => HasProfileCooldown(profile),
            "needs-verification" => profile.NeedsVerification || profile.ManualReviewRequired,
            "disabled" => profile.ManualPostDisabled && profile.ManualCommentDisabled,
            _ => true
        };

    /// <summary>
    /// "Unknown" passes a profile when either capability is unknown, and a null state counts as
    /// unknown.
    /// </summary>
    private bool MatchesProfileCapability(AgentProfileLiveStateDto profile)
        => SelectedProfileCapabilityFilter switch
        {
            "Can post" => CapabilityMatches(profile.PostCapabilityState, "allowed"),
            "Can comment" => CapabilityMatches(profile.CommentCapabilityState, "allowed"),
            "Post blocked" => CapabilityMatches(profile.PostCapabilityState, "blocked"),
            "Comment blocked" => CapabilityMatches(profile.CommentCapabilityState, "blocked"),
            "Unknown" => CapabilityMatches(profile.PostCapabilityState, "unknown") || CapabilityMatches(profile.CommentCapabilityState, "unknown"),
            _ => true
        };

    private static string EscapeCsv(string value)
    {
        // Embedded quotes are doubled and the value is wrapped in quotes, so He said "hi" becomes
        // "He said ""hi""". Commas and line breaks then stay inside one field.
        var safeValue = value.Replace("\"", "\"\"", StringComparison.Ordinal);
        return $"\"{safeValue}\"";
    }

    [RelayCommand]
    private async Task RestartAgent()
    {
        MaintenanceStatus = "Restarting agent service...";
        bool restarted;
        // Linux goes through the helper or systemctl. Every other OS takes the net/sc pair below.
        if (OperatingSystem.IsLinux())
        {
            restarted = await TryRestartLinuxService();
        }
        else
        {
            // Start runs only if stop reported success, so a failed stop leaves the service
            // untouched. net stop, unlike sc stop, returns once the service has stopped, so start
            // does not find it still stopping.
            restarted = await TryRunProcess("net", "stop brarevel-agent", admin: true);
            if (restarted)
            {
                restarted = await TryRunProcess("sc", "start brarevel-agent", admin: true);
            }
        }

        MaintenanceStatus = restarted
            ? "Agent restart requested."
            : "Could not restart agent automatically. Run: sudo systemctl restart brarevel-agent";
        // The doctor checks are refreshed after both success and failure.
        UpdateDoctor();
    }

    [RelayCommand]
    private async Task AbandonJob(string? jobId)
    {
        // Surrounding whitespace is dropped before the id is checked and sent. A null or blank id
        // ends with a status message.
        var trimmedJobId = jobId?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedJobId))
        {
            MaintenanceStatus = "Could not abandon job: missing job id.";
            return;
        }

        // Only the first eight characters are shown: "abcdef1234" appears as "abcdef12", and
        // shorter ids appear in full.
        var confirmed = await ConfirmSensitiveAction(
            "Abandon Job",
            $"Stop local processing for job {trimmedJobId[..Math.Min(8, trimmedJobId.Length)]}? This marks the job as failed and asks the agent to stop immediately.");
        if (!confirmed)
        {
            return;
        }

        var shortJobId = trimmedJobId[..Math.Min(8, trimmedJobId.Length)];
        MaintenanceStatus = $"Requesting abandon for job {shortJobId}...";
        // The full trimmed id is sent; the short form is only for display.
        var request = await AgentJobControlRequestWriter.RequestAbandonAsync(trimmedJobId, "Stopped from watcher UI.");
        // The writer's message is shown in every case, and a dialog is added only on failure.
        MaintenanceStatus = request.Message;
        if (!request.Success)
        {
            await ShowActionResultDialog("Abandon Job", success: false, title: "Could not send the abandon request.", details: request.Message);
        }
    }

    [RelayCommand]
    private async Task ClearCache()
    {
        // The flag is set before the first await, so a second click while the request is being
        // written returns here. Unlike reset rotation, no confirmation is asked.
        if (IsClearCacheQueued)
        {
            return;
        }
        IsClearCacheQueued = true;
        MaintenanceStatus = "Action queued. Processing may take a few moments.";
        var request = await AgentJobControlRequestWriter.RequestClearCacheAsync();
        if (!request.Success)
        {
            // On failure the flag is cleared at once, because no monitor will run to clear it.
            IsClearCacheQueued = false;
            MaintenanceStatus = request.Message;
            await ShowActionResultDialog("Clear Cache", success: false, title: "Could not queue the cache clear.", details: request.Message);
            return;
        }

        // From here on the flag stays set until the monitor sees the request taken, or it times
        // out.
        MonitorQueuedControlRequest("Clear Cache", request.RequestPath, () => IsClearCacheQueued = false, "Cache clear completed.");
    }

    [RelayCommand]
    private async Task ResetRotation()
    {
        if (IsResetRotationQueued)
        {
            return;
        }

        var confirmed = await ConfirmSensitiveAction(
            "Reset Rotation",
            "Clear automatic cooldown, spam, verification, and ban state for all known profiles? Use this only after you have checked the affected accounts.");

        if (!confirmed)
        {
            return;
        }

        // The flag is set only after the user confirms. A cancelled dialog leaves the command free
        // to run again.
        IsResetRotationQueued = true;
        MaintenanceStatus = "Action queued. Processing may take a few moments.";
        var request = await AgentJobControlRequestWriter.RequestResetRotationAsync();
        if (!request.Success)
        {
            IsResetRotationQueued = false;
            MaintenanceStatus = request.Message;
            await ShowActionResultDialog("Reset Rotation", success: false, title: "Could not queue the rotation reset.", details: request.Message);
            return;
        }

        MonitorQueuedControlRequest("Reset Rotation", request.RequestPath, () => IsResetRotationQueued = false, "Rotation reset completed.");
    }

    private void MonitorQueuedControlRequest(string actionName, string? requestPath, Action clearLoadingState, string completedMessage)
    {
        // Without a request path there is nothing to watch, so the busy flag is cleared at once.
        if (string.IsNullOrWhiteSpace(requestPath))
        {
            clearLoadingState();
            return;
        }

        // The wait runs on the thread pool, and every UI change is marshalled back through
        // Dispatcher.UIThread.
        _ = Task.Run(async () =>
        {
            try
            {
                // The first check comes after one second, then one each second until the agent
                // picks the request up or the 30 seconds named in the timeout text have passed.
                await Task.Delay(TimeSpan.FromSeconds(1));
                for (var waited = 1; waited < 30 && File.Exists(requestPath); waited++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }

                // A missing file is taken to mean that the agent picked the request up.
                if (!File.Exists(requestPath))
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        clearLoadingState();
                        // Clear Cache always gets its own fixed message; other actions show the
                        // completedMessage they passed in.
                        MaintenanceStatus = actionName == "Clear Cache" ? "Queued cache already cleared." : completedMessage;
                        UpdateDoctor();
                    });
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // The file is checked again, because it may already be gone. Delete errors are
                    // ignored and the timeout is reported anyway.
                    if (File.Exists(requestPath))
                    {
                        try { File.Delete(requestPath); }
                        catch { }
                    }

                    clearLoadingState();
                    MaintenanceStatus = $"{actionName} timed out. The watcher cancelled the queued request after 30 seconds.";
                    UpdateDoctor();
                    await ShowActionResultDialog(actionName, success: false, title: $"{actionName} timed out.", details: "The watcher cancelled the queued request after 30 seconds.");
                });
            }
            catch (Exception exception)
            {
                // Failures in the monitor are only written to the host log.
                AppendHostLog("error", $"{actionName} monitor failed: {exception.Message}");
            }
        });
    }

    private async Task<bool> TryRestartLinuxService()
    {
        // A null helper result leads to the systemctl fallback below. Otherwise the helper's own
        // result is final, even when it failed.
        var helperResult = await TryRunLinuxHelperDetailed("restart-agent", ["restart-agent"]);
        if (helperResult is not null)
        {
            return helperResult.Success;
        }

        return await TryRunProcess("systemctl", "restart brarevel-agent", admin: true);
    }

    /// <summary>
    /// True when the command exits with 0. Admin rights come from UAC on Windows and from sudo
    /// elsewhere, unless the watcher already has them.
    /// </summary>
    private async Task<bool> TryRunProcess(string fileName, string arguments, bool admin)
    {
        // Declining the UAC prompt throws, and the catch below turns that into false.
        if (admin && OperatingSystem.IsWindows())
        {
            try
            {
                // Elevation needs the shell, which cannot redirect output; the exit code is all
                // there is to read.
                using var elevated = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true, Verb = "runas" });
                if (elevated is null)
                {
                    return false;
                }

                await elevated.WaitForExitAsync();
                return elevated.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        // Each space-separated word becomes one argument, so an argument cannot contain a space.
        var args = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // No elevation is needed when admin is false or the process is already privileged;
        // otherwise the command runs through sudo.
        if (!admin || Environment.IsPrivilegedProcess)
        {
            return (await RunProcessWithOutput(CreateCommandStartInfo(fileName, args), $"{fileName} {arguments}", redirectInput: true, stdin: null)).Success;
        }

        return (await RunSudoCommandDetailed($"{fileName} {arguments}", fileName, args)).Success;
    }

    /// <summary>
    /// Reads the agent config the same way the control-request writer finds it: the path set in
    /// the watcher config, else the default.
    /// </summary>
    private static AgentSettingsFileStore.AgentSettingsSnapshot ResolveAgentSettingsSnapshot()
    {
        // A blank configured path counts as unset and falls back to AgentConfigProbe.DefaultPath.
        var configured = WatchConfig.TryLoad()?.AgentConfigPath?.Trim();
        return AgentSettingsFileStore.Load(string.IsNullOrWhiteSpace(configured) ? AgentConfigProbe.DefaultPath : configured);
    }

    /// <summary>
    /// The config file belongs to the agent service, which may run as another user, so the
    /// watcher builds the new file and queues it for the agent to apply (and restart if asked).
    /// </summary>
    private static async Task<CommandRunResult> SaveAgentSettingsAsync(string configPath, AgentSettingsFileStore.AgentSettingsValues values, bool restartAfterApply)
    {
        string json;
        try
        {
            // The new contents are built from the current file, so a read failure stops the save
            // before anything is queued.
            json = AgentSettingsFileStore.BuildFileContents(configPath, values);
        }
        catch (Exception ex)
        {
            return new CommandRunResult(false, $"The current agent config could not be read, so nothing was saved: {ex.Message}");
        }

        var request = await AgentJobControlRequestWriter.RequestApplyAgentSettingsAsync(json, configPath, restartAfterApply);
        return new CommandRunResult(request.Success, request.Message);
    }

    private static async Task<bool> TrySetClipboard(string text)
    {
        // False is returned when the app has no classic desktop lifetime or its main window offers
        // no clipboard.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow.Clipboard: { } clipboard })
        {
            return false;
        }

        try
        {
            await clipboard.SetTextAsync(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Serialises appends from threads inside this process only.
    /// </summary>
    private static readonly Lock HostLogLock = new();

    /// <summary>
    /// The watcher's own problems go to watch-host.log beside its config, in the agent's log line
    /// format, so the same tools read both. Writing is best effort and may run on any thread.
    /// </summary>
    private static void AppendHostLog(string level, string message)
    {
        // Levels map case-insensitively: "Warning" becomes "warn", "error" becomes "fail", and
        // anything else becomes "info".
        var shortLevel = level.ToLowerInvariant() switch
        {
            "error" => "fail",
            "warn" or "warning" => "warn",
            _ => "info"
        };
        try
        {
            lock (HostLogLock)
            {
                // The directory is created before every write, so the log still works if the
                // config folder was removed.
                Directory.CreateDirectory(WatchConfig.ConfigDirectory);
                File.AppendAllText(
                    Path.Combine(WatchConfig.ConfigDirectory, "watch-host.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{shortLevel}] BrareVel.Watch: {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Nowhere left to report a failed log write.
        }
    }

    /// <summary>
    /// Stops the timers and every poller, and unhooks their events first so a late callback
    /// cannot touch the view model while it goes away.
    /// </summary>
    public void Dispose()
    {
        _clockTimer.Stop();
        _resourceTimer.Stop();
        _doctorTimer.Stop();
        _settingsReloadTimer.Stop();
        _settingsWatcher?.Dispose();

        // Each handler is unhooked before its source is disposed.
        _healthMonitoring.SnapshotChanged -= OnHealthSnapshotChanged;
        _healthMonitoring.Dispose();

        _logStreaming.BatchReceived -= OnLogBatchReceived;
        _logStreaming.StreamWarning -= OnLogStreamWarning;
        // The async disposal is waited on synchronously, because IDisposable.Dispose cannot be
        // awaited.
        _logStreaming.DisposeAsync().AsTask().GetAwaiter().GetResult();

        // The profile, account import and job trackers may be null and are checked; health
        // monitoring and log streaming are not.
        if (_profileTracking is not null)
        {
            _profileTracking.SnapshotUpdated -= OnProfileSnapshotUpdated;
            _profileTracking.Dispose();
        }

        if (_accountImportTracking is not null)
        {
            _accountImportTracking.SnapshotUpdated -= OnAccountImportSnapshotUpdated;
            _accountImportTracking.Dispose();
        }

        if (_jobTracking is not null)
        {
            _jobTracking.StatusChanged -= OnStatusUpdated;
            _jobTracking.SnapshotChanged -= OnJobTrackingSnapshotChanged;
            _jobTracking.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
