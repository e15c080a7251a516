/*
 * Holds the state behind the watch window's dashboard, profile and account-import pages:
 * constants, the services that feed data in, timers, buffered log lines, job lists, health and
 * profile state, and the series and axes for the job chart. Several values appear twice, once from
 * the API and once parsed from logs, and are kept in separate fields. The generated observable
 * properties and the computed flags together decide what the view shows, for example which page is
 * visible and which placeholders appear when a collection is empty.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using BrareVel.Watch.Services;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using BrareVel.Application.DTOs;

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private const string LinuxExpectedServiceUser = "brarevel-agent";
    private const string LinuxExpectedServiceGroup = "brarevel-agent";
    private const string LinuxUpdateScriptUrl =
        "https://storage.example/storage/v1/object/public/BrareVel/update.sh";
    private const string LinuxManualUpdateCommand = "sudo mirerio update brarevel";
    private const string WindowsUpdateInstallerUrl =
        "https://downloads.example/releases/latest/download/brarevel-windows-x64-setup.exe";
    private const string CliInstallCommandLine =
        "curl -fsSL https://app.example/brarevel/setup-cli.sh | sudo bash";
    private const string LinuxWatchHelperPath = "/usr/local/libexec/brarevel/watch-helper";
    private const string LinuxWatchUpdateMarkerPath = "/tmp/brarevel-watch-updated.message";
    /// <summary>
    /// Two line counts, 2000 for the log view and 4000, twice that, for the tracked job log lines.
    /// </summary>
    private const int MaxLogLines = 2000;
    private const int MaxTrackedJobLogLines = 4000;

    /// <summary>
    /// These four services are not readonly, so they can be replaced after construction, unlike the
    /// readonly services that follow.
    /// </summary>
    private LogStreamingService _logStreaming;
    private IJobTrackingSource _jobTracking;
    private ProfileOperationsApiService _profileTracking;
    private AccountImportsApiService _accountImportTracking;
    private readonly HealthMonitoringService _healthMonitoring;
    private readonly LogPresentationService _logPresentation;
    private readonly ScriptResultInterpreter _scriptResultInterpreter;
    private readonly DesktopIntegrationService _desktopIntegrationService;
    private readonly FileSystemWatcher _settingsWatcher;
    private readonly DispatcherTimer _clockTimer;
    private readonly DispatcherTimer _resourceTimer;
    private readonly DispatcherTimer _settingsReloadTimer;
    private readonly DispatcherTimer _doctorTimer;
    private string? _sudoPasswordCache;

    /// <summary>
    /// Log lines are kept in two forms: view-model rows for display and raw LogLine records tied to
    /// job tracking.
    /// </summary>
    private readonly List<LogLineVm> _allLogLines;
    private readonly List<LogLine> _recentJobLogLines;
    /// <summary>
    /// Jobs from the API and jobs parsed from logs are kept apart and start as empty lists rather
    /// than null.
    /// </summary>
    private List<JobSummaryEntry> _apiJobs = [];
    private List<JobSummaryEntry> _logJobs = [];
    /// <summary>
    /// The merged job list the dashboard last rendered, and when it arrived; row heartbeats are
    /// measured against that time so every row of one render shares the same clock.
    /// </summary>
    private List<JobSummaryEntry> _liveJobsSource = [];
    /// <summary>
    /// Starts at construction time, so a timestamp exists before the first job snapshot arrives.
    /// </summary>
    private DateTime _liveJobSnapshotAtUtc = DateTime.UtcNow;
    private List<AgentProfileLiveStateDto> _allProfiles = [];
    private AgentApiStatus? _lastApiStatus;
    private DateTime? _lastSaasOkUtc;
    private DateTime? _lastSaasFailureUtc;
    private string? _lastSaasMessage;
    private LinuxRuntimeProbe? _linuxRuntimeProbe;
    /// <summary>
    /// DateTime.MinValue marks that no probe has been recorded yet, since it is earlier than any
    /// real timestamp.
    /// </summary>
    private DateTime _linuxRuntimeProbeUpdatedUtc = DateTime.MinValue;
    private bool _linuxRuntimeProbeRefreshInFlight;
    /// <summary>
    /// Nullable because no earlier CPU sample exists before the first reading.
    /// </summary>
    private long? _lastCpuIdleTicks;
    private long? _lastCpuTotalTicks;
    private DateTime? _lastLogBatchUtc;
    private int _jobDashboardRefreshQueued;
    private int _logHistoryReloadVersion;

    /// <summary>
    /// CommunityToolkit generates a public MachineName property with change notification from this
    /// field; the same applies to each field marked this way below.
    /// </summary>
    [ObservableProperty]
    private string _machineName;

    [ObservableProperty]
    private string _agentStatusText;

    [ObservableProperty]
    private IBrush _agentStatusColor;

    [ObservableProperty]
    private string _saasStatusText;

    [ObservableProperty]
    private IBrush _saasStatusColor;

    [ObservableProperty]
    private string _brareVelVersion;

    [ObservableProperty]
    private string _providerLabel;

    /// <summary>
    /// Per-hour success and failure values paired with the hour labels, which together supply the
    /// job chart.
    /// </summary>
    private readonly ObservableValue[] _successValues;
    private readonly ObservableValue[] _failValues;
    private readonly string[] _hourLabels;

    public ObservableCollection<LogLineVm> FilteredLogLines { get; }

    public ObservableCollection<JobRowVm> RecentJobs { get; }

    public ObservableCollection<ScriptResultVm> ScriptResults { get; }

    public ObservableCollection<HealthStatusRowVm> HealthRows { get; }

    public ObservableCollection<ProfileRowVm> Profiles { get; }

    public ObservableCollection<AccountImportRowVm> AccountImports { get; }

    public ObservableCollection<ProfileSummaryCardVm> ProfileSummaryCards { get; }

    public ObservableCollection<string> ProfileProviderGroups { get; }

    public ObservableCollection<string> ProfileProviderSources { get; }

    public IReadOnlyList<string> LogTimeRanges { get; }

    public IReadOnlyList<string> LogLevelFilters { get; }

    public bool HasNoActiveJobs => !HasActiveJobs;

    public bool HasNoScriptResults => !HasScriptResults;

    public bool HasNoLogs => !HasLogs;

    public bool HasMaintenanceStatus => !string.IsNullOrWhiteSpace(MaintenanceStatus);

    public bool HasSelectedLogLine => SelectedLogLine is not null;

    /// <summary>
    /// The dashboard is the fallback page: when neither the profiles page nor the account-imports
    /// page is selected, this is true.
    /// </summary>
    public bool IsDashboardPage => !IsProfilesPage && !IsAccountImportsPage;

    public bool HasNoAccountImports => AccountImports.Count == 0;

    public bool HasSelectedProfile => SelectedProfile is not null;

    public bool HasProfileControlStatus => !string.IsNullOrWhiteSpace(ProfileControlStatus);

    /// <summary>
    /// Falls back to the sync text when the control status is null, empty or only whitespace.
    /// </summary>
    public string ProfileStatusSummary =>
        HasProfileControlStatus
            ? ProfileControlStatus
            : ProfileSyncText;

    /// <summary>
    /// Profile pages are numbered from 1. For example, on page 1 of 3, previous is false and next
    /// is true; on page 3 of 3, only previous is true.
    /// </summary>
    public bool CanGoToPreviousProfilePage => ProfilePage > 1;

    public bool CanGoToNextProfilePage => ProfilePage < ProfilePageCount;

    public IReadOnlyList<string> ProfileCapabilityFilters { get; }

    public IReadOnlyList<string> ProfileStateFilters { get; }

    public IReadOnlyList<string> ProfileInUseFilters { get; }

    public IReadOnlyList<string> ProfileSortOptions { get; }

    /// <summary>
    /// Shows a progress label while the cache clear is queued.
    /// </summary>
    public string ClearCacheButtonText => IsClearCacheQueued
        ? "Clearing..."
        : "Clear Cache";

    public string ResetRotationButtonText => IsResetRotationQueued
        ? "Resetting..."
        : "Reset Rotation";

    public ISeries[] JobChartSeries { get; }

    public Axis[] JobChartXAxes { get; }

    public Axis[] JobChartYAxes { get; }
}
