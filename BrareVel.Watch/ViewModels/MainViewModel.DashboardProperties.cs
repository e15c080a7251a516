/*
 * Holds the dashboard state of the main view model as observable fields. The CommunityToolkit
 * source generator turns each [ObservableProperty] field into a public property that raises change
 * notifications, so the view binds to those properties rather than to the fields. The fields cover
 * provider status, job counts, log filters, maintenance flags, doctor results, CPU, RAM and disk
 * usage, settings and runtime heartbeat text. One shared JSON options instance serves runtime
 * payloads.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrareVel.Watch.Services;

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Static, so every parse reuses one options object. Case-insensitive matching lets keys such
    /// as "state" and "State" bind to the same property.
    /// </summary>
    private static readonly JsonSerializerOptions RuntimeJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// [NotNull] on these nullable fields lets nullable analysis treat reads as non-null. Any path
    /// that leaves one unset yields a null the compiler will not warn about.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private IBrush? _providerStatusColor;

    [ObservableProperty]
    [NotNull]
    private string? _providerStatusText;

    [ObservableProperty]
    [NotNull]
    private string? _jobsToday;

    [ObservableProperty]
    [NotNull]
    private string? _jobsTodayDelta;

    [ObservableProperty]
    [NotNull]
    private string? _successRate;

    [ObservableProperty]
    [NotNull]
    private string? _failedToday;

    [ObservableProperty]
    [NotNull]
    private string? _uptimeText;

    [ObservableProperty]
    [NotNull]
    private string? _logFilter;

    [ObservableProperty]
    [NotNull]
    private string? _selectedLogTimeRange;

    [ObservableProperty]
    [NotNull]
    private string? _selectedLogLevelFilter;

    [ObservableProperty]
    private bool _autoScroll;

    [ObservableProperty]
    private bool _isClearCacheQueued;

    [ObservableProperty]
    private bool _isResetRotationQueued;

    [ObservableProperty]
    [NotNull]
    private string? _maintenanceStatus;

    [ObservableProperty]
    [NotNull]
    private string? _doctorSummary;

    [ObservableProperty]
    [NotNull]
    private string? _doctorDetails;

    [ObservableProperty]
    [NotNull]
    private IBrush? _doctorStatusColor;

    [ObservableProperty]
    [NotNull]
    private string? _doctorUpdatedAt;

    /// <summary>
    /// Each percent value pairs with a text field and a brush field. The generator raises a
    /// separate notification for each one, so updating the percent does not refresh its text or
    /// colour.
    /// </summary>
    [ObservableProperty]
    private double _cpuUsagePercent;

    [ObservableProperty]
    [NotNull]
    private string? _cpuUsageText;

    [ObservableProperty]
    [NotNull]
    private IBrush? _cpuUsageColor;

    [ObservableProperty]
    private double _ramUsagePercent;

    [ObservableProperty]
    [NotNull]
    private string? _ramUsageText;

    [ObservableProperty]
    [NotNull]
    private IBrush? _ramUsageColor;

    [ObservableProperty]
    private double _diskUsagePercent;

    [ObservableProperty]
    [NotNull]
    private string? _diskUsageText;

    [ObservableProperty]
    [NotNull]
    private IBrush? _diskUsageColor;

    [ObservableProperty]
    [NotNull]
    private string? _settingsApiBase;

    [ObservableProperty]
    [NotNull]
    private string? _settingsApiKey;

    [ObservableProperty]
    [NotNull]
    private string? _settingsLogDir;

    [ObservableProperty]
    [NotNull]
    private string? _lastActionTitle;

    [ObservableProperty]
    [NotNull]
    private string? _lastActionSummary;

    [ObservableProperty]
    [NotNull]
    private string? _runtimeState;

    [ObservableProperty]
    [NotNull]
    private string? _heartbeatState;
}
