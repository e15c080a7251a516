using System;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel
{
    [ObservableProperty]
    private string _configState = "No file selected";

    [ObservableProperty]
    private string _logPathState = "No logs folder selected";

    [ObservableProperty]
    private bool _hasActiveJobs;

    /// <summary>
    /// Tracked job activity stays true after the active jobs clear, for as long as a latest tracked
    /// job is kept.
    /// </summary>
    partial void OnHasActiveJobsChanged(bool value) => HasTrackedJobActivity = value || LatestTrackedJob is not null;

    [ObservableProperty]
    private bool _hasScriptResults;

    partial void OnHasScriptResultsChanged(bool value) => RefreshScriptSummary();

    [ObservableProperty]
    private bool _hasLogs;

    partial void OnHasLogsChanged(bool value) => RefreshLogSummary();

    [ObservableProperty]
    private LogLineVm? _selectedLogLine;

    partial void OnSelectedLogLineChanged(LogLineVm? value)
    {
        // StatusMessage is computed, so it has to be raised by hand when the selected line
        // changes.
        OnPropertyChanged(nameof(StatusMessage));
        RefreshSummaries();
    }

    [ObservableProperty]
    private string _activeJobAction = "Loading";

    [ObservableProperty]
    private string _activeJobHeadline = "Getting things ready...";

    [ObservableProperty]
    private string _activeJobSubline = "Starting the desktop UI.";

    [ObservableProperty]
    private string _activeJobStatus = "Idle";

    [ObservableProperty]
    private bool _isProfilesPage;

    /// <summary>
    /// The activity page flag follows this page and the timeline page, but not the account imports
    /// page.
    /// </summary>
    partial void OnIsProfilesPageChanged(bool value) => IsActivityPage = value || IsTimelinePage;

    [ObservableProperty]
    private bool _isAccountImportsPage;

    /// <summary>
    /// The activity page flag follows this page and the timeline page, but not the profiles page.
    /// </summary>
    partial void OnIsAccountImportsPageChanged(bool value) => IsActivityPage = value || IsTimelinePage;

    [ObservableProperty]
    private string _accountImportsSyncText = "Pick a config file first, then you can import accounts and sync profiles.";

    [ObservableProperty]
    private string _currentTimeText = DateTimeOffset.Now.ToString("HH:mm:ss");

    /// <summary>
    /// Uses local time and current culture names, and is set once at construction.
    /// </summary>
    [ObservableProperty]
    private string _currentDateText = DateTimeOffset.Now.ToString("dddd, dd MMMM yyyy");

    [ObservableProperty]
    private string _profileSearchText = string.Empty;

    /// <summary>
    /// Every search, filter and sort setter calls the same method, so each keystroke filters the
    /// list again.
    /// </summary>
    partial void OnProfileSearchTextChanged(string value) => ApplyFilterAndReset();

    [ObservableProperty]
    private string _selectedProfileCapabilityFilter = "All";

    partial void OnSelectedProfileCapabilityFilterChanged(string value) => ApplyFilterAndReset();

    [ObservableProperty]
    private string _selectedProfileStateFilter = "All";

    partial void OnSelectedProfileStateFilterChanged(string value) => ApplyFilterAndReset();

    [ObservableProperty]
    private string _selectedProfileGroupFilter = "All";

    partial void OnSelectedProfileGroupFilterChanged(string value) => ApplyFilterAndReset();

    [ObservableProperty]
    private string _selectedProfileSourceFilter = "All";

    partial void OnSelectedProfileSourceFilterChanged(string value) => ApplyFilterAndReset();

    [ObservableProperty]
    private string _selectedProfileInUseFilter = "All";

    partial void OnSelectedProfileInUseFilterChanged(string value) => ApplyFilterAndReset();

    [ObservableProperty]
    private string _selectedProfileSort = "Network";

    partial void OnSelectedProfileSortChanged(string value) => ApplyFilterAndReset();

    [ObservableProperty]
    private string _profileSummaryFilter = "";

    [ObservableProperty]
    private ProfileRowVm? _selectedProfile;

    partial void OnSelectedProfileChanged(ProfileRowVm? value)
    {
        syncSelectedProfileAudit(value?.Record);
        // The operator note is preferred, then the remote note, then an empty draft.
        OperatorNoteDraft = value?.Record.OperatorNote
            ?? value?.Record.RemoteNote
            ?? string.Empty;

        bool canUseSelectedProfileControls = CanUseSelectedProfileControls;
        // Close the action menu when the new selection cannot use the profile controls, so no menu
        // stays open for it. This runs before the CanExecute refresh below, so it checks the
        // command state left by the previous selection.
        if (!canUseSelectedProfileControls && OpenProfileActionMenuCommand.CanExecute(null))
        {
            CloseProfileActionsCommand.Execute(null);
        }

        OnPropertyChanged(nameof(SelectedProfileDiagnosticsText));
        OpenProfileActionMenuCommand.NotifyCanExecuteChanged();
        CloseProfileActionsCommand.NotifyCanExecuteChanged();
        RefreshSummaries();
    }

    [ObservableProperty]
    private string _operatorNoteDraft = string.Empty;

    [ObservableProperty]
    private string _profileControlStatus = "Select a profile to use local controls.";

    partial void OnProfileControlStatusChanged(string value) => OnPropertyChanged(nameof(SelectedProfileDiagnosticsText));

    /// <summary>
    /// Pages count from 1, matching the "Page 1 of 1" default text.
    /// </summary>
    [ObservableProperty]
    private int _profilePage = 1;

    [ObservableProperty]
    private int _profilePageCount = 1;

    [ObservableProperty]
    private string _profilePageText = "Page 1 of 1";

    [ObservableProperty]
    private string _profileSyncText = "Pick a config file first, then you can list the profiles.";

    partial void OnProfileSyncTextChanged(string value) => OnPropertyChanged(nameof(VisibleProfileOpsText));

    [ObservableProperty]
    private string _profilesTotalText = "0";

    [ObservableProperty]
    private string _profilesCanPostText = "0";

    [ObservableProperty]
    private string _profilesCanCommentText = "0";
}
