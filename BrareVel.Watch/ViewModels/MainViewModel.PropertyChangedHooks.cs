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

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private string profilesPostBlockedText = "0";
    [ObservableProperty] private string profilesCommentBlockedText = "0";
    [ObservableProperty] private string profilesCooldownText = "0";
    [ObservableProperty] private string profilesVerificationText = "0";
    [ObservableProperty] private string profilesDisabledText = "0";
    partial void OnLogFilterChanged(string value) => RebuildLogFilter();
    partial void OnSelectedLogTimeRangeChanged(string value) => ReloadLogsForSelectedTimeRange();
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

    partial void OnSelectedProfileChanged(ProfileRowVm? oldValue, ProfileRowVm? value)
    {
        // Changing the selection replaces the note draft, so unsaved draft text is discarded. No
        // selection gives an empty draft.
        // A poll's new row for the same profile is no change of selection, so the draft stays.
        if (oldValue?.ProfileId != value?.ProfileId)
            OperatorNoteDraft = value?.OperatorNote ?? string.Empty;
        OnPropertyChanged(nameof(HasSelectedProfile));
    }

    partial void OnProfileControlStatusChanged(string value)
    {
        OnPropertyChanged(nameof(HasProfileControlStatus));
        OnPropertyChanged(nameof(ProfileStatusSummary));
    }

    partial void OnProfileSyncTextChanged(string value) => OnPropertyChanged(nameof(ProfileStatusSummary));
}
