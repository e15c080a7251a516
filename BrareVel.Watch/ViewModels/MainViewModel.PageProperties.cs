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

    [ObservableProperty]
    private bool _hasScriptResults;

    [ObservableProperty]
    private bool _hasLogs;

    [ObservableProperty]
    private LogLineVm? _selectedLogLine;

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

    [ObservableProperty]
    private bool _isAccountImportsPage;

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

    [ObservableProperty]
    private string _selectedProfileCapabilityFilter = "All Capabilities";

    [ObservableProperty]
    private string _selectedProfileStateFilter = "All States";

    [ObservableProperty]
    private string _selectedProfileGroupFilter = "All Groups";

    [ObservableProperty]
    private string _selectedProfileSourceFilter = "All Sources";

    [ObservableProperty]
    private string _selectedProfileInUseFilter = "All Status";

    [ObservableProperty]
    private string _selectedProfileSort = "Name";

    [ObservableProperty]
    private string _profileSummaryFilter = "";

    [ObservableProperty]
    private ProfileRowVm? _selectedProfile;

    [ObservableProperty]
    private string _operatorNoteDraft = string.Empty;

    [ObservableProperty]
    private string _profileControlStatus = "Select a profile to use local controls.";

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

    [ObservableProperty]
    private string _profilesTotalText = "0";

    [ObservableProperty]
    private string _profilesCanPostText = "0";

    [ObservableProperty]
    private string _profilesCanCommentText = "0";
}
