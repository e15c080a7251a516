using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BrareVel.Configuration;
using BrareVel.Docker;
using BrareVel.Security;

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private async Task CliQuickSetupWizard()
    {
        Sys("Quick Setup opens the CLI wizard. Follow prompts to clone/configure.");
        await RunCommand(["setup"]);
    }

    [RelayCommand]
    private async Task CliStatusBrareVel()
    {
        Sys("Checking active installation and Docker result.");
        await RunCommand(["status"]);
    }

    [RelayCommand]
    private async Task CliDoctor()
    {
        Sys("Running diagnostics.");
        // Diagnostics get an explicit two-minute limit; the advanced menus below get three.
        await RunCommand(["doctor"], TimeSpan.FromMinutes(2));
    }

    [RelayCommand]
    private async Task CliConfigureBrareVel()
    {
        Sys("Opening configure wizard.");
        await RunCommand(["configure"]);
        // The agent is started only if it is unhealthy after the wizard. Config is reloaded before
        // the dashboard refresh so the refresh sees the new settings.
        if (!IsAgentHealthy)
        {
            await StartAgent();
        }

        await LoadConfig();
        await RefreshDashboard();
    }

    [RelayCommand]
    private async Task CliUpdateBrareVel()
    {
        Sys("Opening update wizard.");
        await RunCommand(["update"]);
        if (!IsAgentHealthy)
        {
            await StartAgent();
        }

        await LoadConfig();
        await RefreshDashboard();
    }

    [RelayCommand]
    private async Task CliRestartBrareVel()
    {
        Sys("Opening restart wizard.");
        await RunCommand(["restart"]);
        await RefreshAll();
    }

    [RelayCommand]
    private async Task CliRepairBrareVel()
    {
        Sys("Opening repair wizard.");
        await RunCommand(["repair"]);
        await RefreshAll();
    }

    [RelayCommand]
    private async Task CliAdvancedMenu()
    {
        Sys("Advanced menu opens in CLI fullscreen mode for accessibility.");
        await RunCommand(["advanced"], TimeSpan.FromMinutes(3));
    }

    [RelayCommand]
    private async Task CliListRemoteDesktops()
    {
        Sys("Listing remote desktops.");
        await RunCommand(["remote-desktop", "list"]);
    }

    [RelayCommand]
    private async Task CliLogsRecent()
    {
        Sys("Reading recent logs.");
        await RunCommand(["logs"]);
    }

    [RelayCommand]
    private async Task CliInstall()
    {
        Sys("Install opens the CLI wizard.");
        await RunCommand(["install", "--path", GetCliInstallRoot()]);
        await LoadConfig();
        await RefreshDashboard();
    }

    [RelayCommand]
    private async Task CliCreateRemoteDesktop()
    {
        Sys("Creating remote desktop instance.");
        var result = await RunCommand(["remote-desktop", "create"]);
        if (result.ExitCode == 0)
        {
            // The instance id is cached only when create exits with 0, so a failed create keeps
            // the earlier id.
            CachedRemoteInstanceId = ExtractInstanceId(result.Output);
        }

        await RefreshRemoteDesktops();
    }

    [RelayCommand]
    private async Task CliShowRemoteCredentials()
    {
        Sys("Fetching remote desktop credentials.");
        var result = await RunCommand(BuildRemoteInstanceArgs("credentials"));
        if (result.ExitCode == 0)
        {
            var username = ExtractCredentialValue(result.Output, "Username");
            var password = ExtractCredentialValue(result.Output, "Password");
            // A blank extracted value leaves the earlier username or password in place.
            if (!string.IsNullOrWhiteSpace(username))
            {
                RemoteDesktopUsername = username;
            }

            if (!string.IsNullOrWhiteSpace(password))
            {
                RemoteDesktopPassword = password;
            }
        }
    }

    [RelayCommand]
    private async Task CliRemoteDesktopStatus()
    {
        Sys("Checking remote desktop status.");
        await RunCommand(BuildRemoteInstanceArgs("status"));
        await RefreshRemoteDesktops();
    }

    [RelayCommand]
    private async Task CliRestartRemoteDesktop()
    {
        Sys("Restarting remote desktop.");
        await RunCommand(BuildRemoteInstanceArgs("restart"));
        await RefreshRemoteDesktops();
    }

    [RelayCommand]
    private async Task CliDestroyRemoteDesktop()
    {
        Sys("Destroying remote desktop.");
        await RunCommand(BuildRemoteInstanceArgs("destroy"));
        // Cleared whatever exit code destroy returned.
        CachedRemoteInstanceId = string.Empty;
        await RefreshRemoteDesktops();
    }

    [RelayCommand]
    private async Task CliRemoteDesktopTools()
    {
        Sys("Opening remote desktop advanced tools.");
        await RunCommand(["remote-desktop", "tools"], TimeSpan.FromMinutes(3));
    }

    [ObservableProperty] private string profilesPostBlockedText = "0";
    [ObservableProperty] private string profilesCommentBlockedText = "0";
    [ObservableProperty] private string profilesCooldownText = "0";
    [ObservableProperty] private string profilesVerificationText = "0";
    [ObservableProperty] private string profilesDisabledText = "0";
    partial void OnLogFilterChanged(string value) => RebuildLogFilter();
    partial void OnSelectedLogTimeRangeChanged(string value) => _ = ReloadLogsForSelectedTimeRange();
    partial void OnSelectedLogLevelFilterChanged(string value) => RebuildLogFilter();
    partial void OnIsClearCacheQueuedChanged(bool value) => OnPropertyChanged(nameof(ClearCacheButtonText));
    partial void OnIsResetRotationQueuedChanged(bool value) => OnPropertyChanged(nameof(ResetRotationButtonText));
    partial void OnMaintenanceStatusChanged(string value) => OnPropertyChanged(nameof(HasMaintenanceStatus));
    partial void OnHasActiveJobsChanged(bool value) => OnPropertyChanged(nameof(HasNoActiveJobs));
    partial void OnHasScriptResultsChanged(bool value) => OnPropertyChanged(nameof(HasNoScriptResults));
    partial void OnHasLogsChanged(bool value) => OnPropertyChanged(nameof(HasNoLogs));
    partial void OnSelectedLogLineChanged(LogLineVm? value) => OnPropertyChanged(nameof(HasSelectedLogLine));
    partial void OnIsProfilesPageChanged(bool value) => OnPropertyChanged(nameof(IsDashboardPage));
    partial void OnIsAccountImportsPageChanged(bool value) => OnPropertyChanged(nameof(IsDashboardPage));
    /// <summary>
    /// Each search, filter or sort change reapplies the filters.
    /// </summary>
    partial void OnProfileSearchTextChanged(string value) => ApplyProfileFilters(true);
    partial void OnSelectedProfileCapabilityFilterChanged(string value) => ApplyProfileFilters(true);
    partial void OnSelectedProfileStateFilterChanged(string value) => ApplyProfileFilters(true);
    partial void OnSelectedProfileGroupFilterChanged(string value) => ApplyProfileFilters(true);
    partial void OnSelectedProfileSourceFilterChanged(string value) => ApplyProfileFilters(true);
    partial void OnSelectedProfileInUseFilterChanged(string value) => ApplyProfileFilters(true);
    partial void OnSelectedProfileSortChanged(string value) => ApplyProfileFilters(true);

    partial void OnSelectedProfileChanged(ProfileRowVm? value)
    {
        // Changing the selection replaces the note draft, so unsaved draft text is discarded. No
        // selection gives an empty draft.
        OperatorNoteDraft = value?.OperatorNote ?? string.Empty;
        OnPropertyChanged(nameof(HasSelectedProfile));
    }

    partial void OnProfileControlStatusChanged(string value)
    {
        OnPropertyChanged(nameof(HasProfileControlStatus));
        OnPropertyChanged(nameof(ProfileStatusSummary));
    }

    partial void OnProfileSyncTextChanged(string value) => OnPropertyChanged(nameof(ProfileStatusSummary));

    [RelayCommand]
    private async Task OpenSettings()
    {
        await _enhancedSettingsService.LoadAsync();
        SettingsSearch = string.Empty;
        // Falls back to an empty category when none are active.
        SelectedSettingsCategory = _enhancedSettingsService.ActiveCategories.FirstOrDefault() ?? string.Empty;
        GlobalSearch = string.Empty;
        GlobalContentSearch = string.Empty;
        RefreshSettingsView();
        IsSettingsOpen = true;
    }

    [RelayCommand]
    private void ReloadSettings()
    {
        LoadConfig();
    }

    [RelayCommand]
    private async Task OpenAgentSettings()
    {
        await GetAgentSettings();
        // An empty settings list counts as unavailable, and the settings panel stays closed.
        if (AgentSettings.Count == 0)
        {
            StatusText = "Agent settings are not available. The agent may be outdated or stopped; update or restart BrareVel, then try again.";
            Notify("Agent settings are not available. The agent may be outdated or stopped; update or restart BrareVel, then try again.", true);
            return;
        }

        SettingsSearch = string.Empty;
        SelectedSettingsCategory = "Agent";
        GlobalSearch = string.Empty;
        GlobalContentSearch = string.Empty;
        RefreshSettingsView();
        IsSettingsOpen = true;
    }

    [RelayCommand] private void ShowDashboard() => IsDashboardPage = true;

    [RelayCommand]
    private void ShowProfiles()
    {
        MarkPageChanging();
        IsProfilesPage = true;
        // The first visit resets sort and summary filter, which also applies the filters. Later
        // visits reapply the filters to the rows already loaded.
        if (!_loadedProfilesPage)
        {
            SelectedProfileSortIndex = 0;
            SetProfileSummaryFilter("All");
        }
        else
        {
            ApplyProfileFilters();
        }

        if (!_loadedProfilesPage)
        {
            // The flag is set before the background load starts, so repeated clicks start only one
            // load. It stays set even if that load fails.
            _loadedProfilesPage = true;
            _ = LoadProfileDataAsync();
        }
    }

    [RelayCommand]
    private void ShowAccountImports()
    {
        MarkPageChanging();
        IsAccountImportsPage = true;
        if (!_loadedAccountImportsPage)
        {
            // Uses its own flag, so the first visit to each page starts its own
            // LoadProfileDataAsync.
            _loadedAccountImportsPage = true;
            _ = LoadProfileDataAsync();
        }
    }

    [RelayCommand]
    private void SetProfileSummaryFilter(string? summaryKey)
    {
        var normalized = (summaryKey ?? "All").Trim().ToLowerInvariant();
        // Null, blank or unknown keys become "All". Valid keys are stored lowercase, so "Blocked"
        // is stored as "blocked".
        if (normalized is not ("all" or "blocked" or "backoff" or "disabled"))
        {
            normalized = "All";
        }

        SelectedProfileSummaryFilter = normalized;
        // Any earlier state filter choice is dropped whenever a summary filter is chosen.
        SelectedProfileStateFilterIndex = 0;

        ProfileQuickFilters.Clear();
        ActiveProfileFilterText = normalized switch
        {
            "blocked" => "Showing profiles blocked by Facebook safety checks",
            "backoff" => "Showing profiles cooling down after activity",
            "disabled" => "Showing manually disabled profiles",
            _ => "Showing all profiles"
        };
        ApplyProfileFilters();
    }

    [RelayCommand]
    private void ClearProfileFilters()
    {
        SelectedProfileSummaryFilter = "All";
        ActiveProfileFilterText = "Showing all profiles";
        ProfileQuickFilters.Clear();
        ProfileSearchText = string.Empty;
        SelectedProfileCapabilityFilterIndex = 0;
        SelectedProfileStateFilterIndex = 0;
        SelectedProfileGroupFilterIndex = 0;
        SelectedProfileSourceFilterIndex = 0;
        SelectedProfileInUseFilterIndex = 0;
        SelectedProfileSortIndex = 0;
        ProfilePageIndex = 0;
        SelectedProfile = null;
        SelectedProfiles.Clear();
        ProfileControlStatus = string.Empty;
    }

    [RelayCommand]
    private void PreviousProfilePage()
    {
        // Never goes below the first page.
        ProfilePageIndex = Math.Max(0, ProfilePageIndex - 1);
        RefreshProfilesView();
    }

    [RelayCommand]
    private void NextProfilePage()
    {
        // Clamps to the last page, e.g. with 5 pages index 4 stays at 4. With no pages, Math.Max
        // keeps the index at 0.
        ProfilePageIndex = Math.Min(Math.Max(0, TotalProfilePages - 1), ProfilePageIndex + 1);
        RefreshProfilesView();
    }

    [RelayCommand]
    private async Task ApplyProfileControl(string? action)
    {
        if (string.IsNullOrWhiteSpace(action) || SelectedProfilesForBulk.Count == 0)
        {
            return;
        }

        try
        {
            IsProfileLoading = true;
            var updated = 0;
            // Iterates over a copy so the selection can change during the awaits without breaking
            // the loop. Profiles are updated one at a time, and a failure stops the rest while
            // earlier ones stay applied.
            foreach (var profile in SelectedProfilesForBulk.ToList())
            {
                await _profileControlService.ApplyProfileControlAsync(
                    ConnectionStatus.DatabasePath,
                    profile.DatabaseId,
                    action);
                updated++;
            }

            ProfileControlStatus = $"Applied {action} to {updated} selected profiles.";
            SelectedProfiles.Clear();
            await LoadProfileDataAsync();
        }
        catch (Exception ex)
        {
            // On failure the selection is kept and the status shows the error instead of a count.
            ProfileControlStatus = ex.Message;
        }
        finally
        {
            // Clears the loading flag on both the success and the failure path.
            IsProfileLoading = false;
        }
    }

    [RelayCommand]
    private async Task CopySelectedProfileInfo()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        await ClipboardService.SetTextAsync(BuildProfileInfoText(SelectedProfile));
        ProfileControlStatus = $"Copied {SelectedProfile.Name} profile to clipboard.";
    }

    [RelayCommand]
    private async Task CopyProfileRowInfo(ProfileRowVm? profile)
    {
        // A row command without a parameter falls back to the selected profile.
        var target = profile ?? SelectedProfile;
        if (target is null)
        {
            return;
        }

        await ClipboardService.SetTextAsync(BuildProfileInfoText(target));
        ProfileControlStatus = $"Copied {target.Name} profile to clipboard.";
    }

    [RelayCommand]
    private async Task RefreshProfiles()
    {
        await LoadProfileDataAsync();
    }

    [RelayCommand]
    private async Task ExportProfilesCsv()
    {
        // Export does nothing while no profile is selected. The rows come from ProfilesView, and
        // the selection only decides whether to export and builds the relative path.
        var groups = SelectedProfiles.ToList();
        if (groups.Count == 0)
        {
            return;
        }

        // Column order must match the fields array below, one entry per header name.
        const string header = "Id,Name,Badge,Status,Eligibility,Activity,IsEnabled,PostCooldownUntil,CommentCooldownUntil,PostBlockedUntil,CommentBlockedUntil,LoginStatus,VerificationState,TwoFactorState,ProxyStatus,ProfileDirectory,SessionDirectory,OperatorNote,Notes,LastActivityAt";
        var rows = new StringBuilder();
        rows.AppendLine(header);

        foreach (var profile in ProfilesView)
        {
            var fields = new[]
            {
                Csv(profile.DatabaseId.ToString()),
                Csv(profile.Name),
                Csv(profile.Badge),
                Csv(profile.Status),
                Csv(profile.EligibilityLabel),
                Csv(profile.ActivityStatus),
                Csv(profile.IsEnabled ? "Yes" : "No"),
                Csv(profile.PostCooldownUntil),
                Csv(profile.CommentCooldownUntil),
                Csv(profile.PostBlockedUntil),
                Csv(profile.CommentBlockedUntil),
                Csv(profile.LoginStatus),
                Csv(profile.VerificationState),
                Csv(profile.TwoFactorState),
                Csv(profile.ProxyStatus),
                Csv(profile.ProfileDirectory),
                Csv(profile.SessionDirectory),
                Csv(profile.OperatorNote),
                Csv(profile.Notes),
                Csv(profile.LastActivityAt.ToString("yyyy-MM-dd HH:mm:ss"))
            };
            rows.AppendLine(string.Join(",", fields));
        }

        // Names resolve only to the second, and File.WriteAllTextAsync replaces an existing file,
        // so a second export within the same second overwrites the first.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var csvDirectory = GetProfileCsvDirectory();
        // This path is only shown in the status message. The file itself is written under
        // csvDirectory, and both use the same timestamped file name.
        var relativeCsvPath = Path.Combine(ProfileCsvRoot, BuildCsvRelativePath(groups), $"social_profile_showcase_{timestamp}.csv");
        var outputPath = Path.Combine(csvDirectory, $"social_profile_showcase_{timestamp}.csv");

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            // Encoding.UTF8 writes a byte-order mark at the start of the file, ahead of the header
            // row.
            await File.WriteAllTextAsync(outputPath, rows.ToString(), Encoding.UTF8);
            TitleStatus.Text = $"Profiles exported: {relativeCsvPath}";
        }
        catch (Exception ex)
        {
            TitleStatus.Text = $"CSV export failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void SelectProfileRow(ProfileRowVm? profile)
    {
        SelectedProfile = profile;
    }

    [RelayCommand]
    private async Task RestartAgent()
    {
        try
        {
            StatusText = "Restarting agent...";
            ShowTitleToast("BrareVel agent is restarting.");
            Sys("Restarting the BrareVel Agent.");
            StopExistingApiOnConfiguredPort();
            await TryStopAgent();
            // Gives the stopped agent a moment to exit before checking whether its process is
            // still running.
            await Task.Delay(350);

            // If the process survived, the Windows service is stopped and the process is killed as
            // a last resort.
            if (TryProcess(_agentProcess))
            {
                await AgentWindowsService.StopAsync();
                KillProcess(_agentProcess);
                await Task.Delay(350);
            }

            StartAgent();
            // Dashboard data is refreshed only after the agent reports ready.
            await WaitForAgentReady();
            await RefreshAll();
            ShowTitleToast("BrareVel agent restarted successfully.");
            Sys($"Agent restarted on {_enhancedSettingsService.ApiUrl}.");
        }
        catch (Exception ex)
        {
            Sys($"Agent restart failed: {ex.Message}");
            StatusText = "Agent restart needs attention before dashboard data can load.";
        }
    }
}
