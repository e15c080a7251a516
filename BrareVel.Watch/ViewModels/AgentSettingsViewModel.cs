/*
 * Backs an agent settings screen. The constructor copies a loaded AgentSettingsSnapshot into
 * bindable properties and turns stored speed preset codes into display names. Each editable number
 * or preset property has a generated change hook that calls NotifyWarningsChanged. That method
 * raises PropertyChanged for every derived warning and preset summary, so bound views read them
 * again. Warnings are advisory text built from thresholds; neither CanSave nor ToValues reads
 * them. ToValues collects the edited values, turns preset names back into stored form and runs the
 * record through AgentSettingsFileStore.Sanitize.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using BrareVel.Watch.Services;
using static BrareVel.Watch.Services.AgentSettingsFileStore;

namespace BrareVel.Watch.ViewModels;

public sealed partial class AgentSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Assigned once in the constructor and never changed. For that reason the provider label
    /// properties built from it are never re-raised in NotifyWarningsChanged.
    /// </summary>
    private readonly string _browserProvider;

    [ObservableProperty]
    private int _maxConcurrentJobs;

    [ObservableProperty]
    private int _facebookGroupMemberCountMaxConcurrentJobs;

    [ObservableProperty]
    private int _longPollTimeoutSeconds;

    /// <summary>
    /// Unlike the other editable properties, this one has no change hook, because no warning or
    /// summary reads it.
    /// </summary>
    [ObservableProperty]
    private bool _pauseJobIntakeWhenBrowserProviderUnavailable;

    [ObservableProperty]
    private int _browserProviderHealthProbeIntervalSeconds;

    [ObservableProperty]
    private int _browserProviderHealthProbeTimeoutSeconds;

    [ObservableProperty]
    private int _localJobWaitTimeoutMinutes;

    [ObservableProperty]
    private int _localJobWatchdogGraceMinutes;

    [ObservableProperty]
    private int _adsPowerMaxConcurrentApiCalls;

    [ObservableProperty]
    private int _adsPowerMinRequestIntervalMs;

    [ObservableProperty]
    private int _adsPowerPaginationRequestDelayMs;

    [ObservableProperty]
    private int _adsPowerProfileListCacheTtlSeconds;

    [ObservableProperty]
    private int _adsPowerProfileListStaleOnFailureSeconds;

    /// <summary>
    /// Display names for the Nova preset picker. ToDisplayNovaPreset returns only strings from this
    /// list, so a bound selection always matches one of its items.
    /// </summary>
    public IReadOnlyList<string> NovaSpeedPresets { get; } =
    [
        "Careful",
        "Balanced",
        "Fast"
    ];

    public IReadOnlyList<string> KamikazSpeedPresets { get; } =
    [
        "Balanced",
        "Fast",
        "Extreme"
    ];

    /// <summary>
    /// The constructor always replaces this initial value with a display name such as "Balanced",
    /// so the lowercase literal is never what the view sees.
    /// </summary>
    [ObservableProperty]
    private string _selectedNovaSpeedPreset = "balanced";

    [ObservableProperty]
    private string _selectedKamikazSpeedPreset = "fast";

    public AgentSettingsViewModel(AgentSettingsFileStore.AgentSettingsSnapshot snapshot)
    {
        // Set before the editable properties so the notice, path and provider are in place while
        // their change hooks run.
        ConfigPath = snapshot.ConfigPath;
        _browserProvider = snapshot.BrowserProvider;
        ConfigExists = snapshot.ConfigExists;
        // Empty when the file exists, which makes HasLoadNotice false and hides the notice.
        LoadNotice = snapshot.ConfigExists
            ? string.Empty
            : "No settings file was found yet. When you save, the app will create one here: " + snapshot.ConfigPath;

        var values = snapshot.Values;
        MaxConcurrentJobs = values.MaxConcurrentJobs;
        FacebookGroupMemberCountMaxConcurrentJobs = values.FacebookGroupMemberCountMaxConcurrentJobs;
        LongPollTimeoutSeconds = values.LongPollTimeoutSeconds;
        PauseJobIntakeWhenBrowserProviderUnavailable = values.PauseJobIntakeWhenBrowserProviderUnavailable;
        BrowserProviderHealthProbeIntervalSeconds = values.BrowserProviderHealthProbeIntervalSeconds;
        BrowserProviderHealthProbeTimeoutSeconds = values.BrowserProviderHealthProbeTimeoutSeconds;
        LocalJobWaitTimeoutMinutes = values.LocalJobWaitTimeoutMinutes;
        LocalJobWatchdogGraceMinutes = values.LocalJobWatchdogGraceMinutes;
        AdsPowerMaxConcurrentApiCalls = values.AdsPowerMaxConcurrentApiCalls;
        AdsPowerMinRequestIntervalMs = values.AdsPowerMinRequestIntervalMs;
        AdsPowerPaginationRequestDelayMs = values.AdsPowerPaginationRequestDelayMs;
        AdsPowerProfileListCacheTtlSeconds = values.AdsPowerProfileListCacheTtlSeconds;
        AdsPowerProfileListStaleOnFailureSeconds = values.AdsPowerProfileListStaleOnFailureSeconds;
        // Normalizes the stored code and then maps it to the capitalised picker entry. Any code it
        // does not recognize shows as "Balanced".
        SelectedNovaSpeedPreset = ToDisplayNovaPreset(values.NovaSpeedPreset);
        SelectedKamikazSpeedPreset = ToDisplayKamikazPreset(values.KamikazSpeedPreset);
    }

    public string ConfigPath { get; }

    public bool ConfigExists { get; }

    public string LoadNotice { get; }

    public bool HasLoadNotice => !string.IsNullOrWhiteSpace(LoadNotice);

    /// <summary>
    /// True only for "adspower" or "ixbrowser", ignoring case. "gologin", an empty string or null
    /// all give false.
    /// </summary>
    public bool SupportsAdsPowerSettings =>
        string.Equals(_browserProvider, "adspower", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(_browserProvider, "ixbrowser", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any value other than gologin or ixbrowser, including null or an unknown provider, shows as
    /// "AdsPower".
    /// </summary>
    public string BrowserProviderLabel =>
        string.Equals(_browserProvider, "gologin", StringComparison.OrdinalIgnoreCase)
            ? "GoLogin"
            : string.Equals(_browserProvider, "ixbrowser", StringComparison.OrdinalIgnoreCase)
                ? "IXBrowser"
                : "AdsPower";

    public string ProviderDownLabel => $"Pause new jobs if {BrowserProviderLabel} is down";

    public string ProviderDownToggleText => $"Do not start new jobs while {BrowserProviderLabel} is unavailable";

    public string ProviderCheckAgainLabel => $"Try {BrowserProviderLabel} again every";

    public string ProviderWaitLabel => $"Wait this long for {BrowserProviderLabel}";

    public string ProviderSpeedTitle => $"{BrowserProviderLabel} speed";

    public string ProviderCallsAtOnceLabel => $"{BrowserProviderLabel} calls at once";

    public string ProviderPauseBetweenCallsLabel => $"Pause between {BrowserProviderLabel} calls";

    /// <summary>
    /// Always true. The warnings below inform the user but do not stop a save.
    /// </summary>
    public bool CanSave => true;

    /// <summary>
    /// The higher threshold is checked first. For example, 9 or 8 gives the "highest allowed"
    /// message, 7 gives the slow-down message, and 6 or less gives none.
    /// </summary>
    public string MaxConcurrentJobsWarning =>
        MaxConcurrentJobs >= 8
            ? "8 is the highest allowed value. Use it only if this machine is already stable."
            : MaxConcurrentJobs >= 7
                ? "A high value can slow the machine down or overload the browser app."
                : string.Empty;

    /// <summary>
    /// Each Has…Warning property follows this pattern: it is true when its warning text is
    /// non-blank, so the view can show or hide the warning.
    /// </summary>
    public bool HasMaxConcurrentJobsWarning => !string.IsNullOrWhiteSpace(MaxConcurrentJobsWarning);

    /// <summary>
    /// Any value of 2 or more triggers this warning; 0 or 1 does not.
    /// </summary>
    public string FacebookGroupMemberCountWarning =>
        FacebookGroupMemberCountMaxConcurrentJobs > 1
            ? "Keep this low unless this machine is mainly used for refresh jobs."
            : string.Empty;

    public bool HasFacebookGroupMemberCountWarning => !string.IsNullOrWhiteSpace(FacebookGroupMemberCountWarning);

    public string LongPollTimeoutWarning =>
        LongPollTimeoutSeconds < 20
            ? "A very short value makes the app check too often without much speed gain."
            : string.Empty;

    public bool HasLongPollTimeoutWarning => !string.IsNullOrWhiteSpace(LongPollTimeoutWarning);

    /// <summary>
    /// The interval check wins over the timeout check. With an interval of 30, a timeout of 61
    /// warns because 61 &gt; 60, while a timeout of 60 does not. With an interval of 20, the
    /// interval warning appears whatever the timeout.
    /// </summary>
    public string BrowserProviderHealthProbeWarning =>
        BrowserProviderHealthProbeIntervalSeconds < 30
            ? $"Checking too often can put extra load on {BrowserProviderLabel}."
            : BrowserProviderHealthProbeTimeoutSeconds > (BrowserProviderHealthProbeIntervalSeconds * 2)
                ? "The wait time is much longer than the recheck time. Slow failures may pile up."
                : string.Empty;

    public bool HasBrowserProviderHealthProbeWarning => !string.IsNullOrWhiteSpace(BrowserProviderHealthProbeWarning);

    /// <summary>
    /// Values from 45 to 360 inclusive give no warning. For example, 30 warns as too short and 400
    /// as too long.
    /// </summary>
    public string LocalJobWaitTimeoutWarning =>
        LocalJobWaitTimeoutMinutes < 45
            ? "A short value can stop normal jobs too early on slower machines."
            : LocalJobWaitTimeoutMinutes > 360
                ? "A very long value can hide stuck jobs for too long."
                : string.Empty;

    public bool HasLocalJobWaitTimeoutWarning => !string.IsNullOrWhiteSpace(LocalJobWaitTimeoutWarning);

    /// <summary>
    /// No warning for 15 to 90 inclusive. Below 15 it warns about little recovery room, and above
    /// 90 about stuck jobs lingering.
    /// </summary>
    public string LocalJobWatchdogGraceWarning =>
        LocalJobWatchdogGraceMinutes < 15
            ? "A low extra wait gives the app less room to recover from short pauses."
            : LocalJobWatchdogGraceMinutes > 90
                ? "A high extra wait keeps stuck jobs around for a long time."
                : string.Empty;

    public bool HasLocalJobWatchdogGraceWarning => !string.IsNullOrWhiteSpace(LocalJobWatchdogGraceWarning);

    /// <summary>
    /// The interval check takes priority. With an interval of 1000 ms or more, the concurrency
    /// warning appears only when more than 3 calls run at once.
    /// </summary>
    public string AdsPowerThrottleWarning =>
        AdsPowerMinRequestIntervalMs < 1000
            ? "A very small pause can make AdsPower reject requests more often."
            : AdsPowerMaxConcurrentApiCalls > 3
                ? "Sending too many AdsPower requests at once rarely helps."
                : string.Empty;

    public bool HasAdsPowerThrottleWarning => !string.IsNullOrWhiteSpace(AdsPowerThrottleWarning);

    /// <summary>
    /// A TTL of exactly 0 shows the "turned off" message. Otherwise the stale window must be at
    /// least the TTL: a TTL of 60 with a stale window of 30 warns, while 60 with 60 does not.
    /// </summary>
    public string AdsPowerCacheWarning =>
        AdsPowerProfileListCacheTtlSeconds == 0
            ? "Turning this off makes AdsPower reload the full profile list every time."
            : AdsPowerProfileListStaleOnFailureSeconds < AdsPowerProfileListCacheTtlSeconds
                ? "The backup time should usually be at least as large as the normal reuse time."
                : string.Empty;

    public bool HasAdsPowerCacheWarning => !string.IsNullOrWhiteSpace(AdsPowerCacheWarning);

    /// <summary>
    /// Resolved again on every read from the currently selected preset. This is why preset changes
    /// must raise this property through NotifyWarningsChanged.
    /// </summary>
    public string NovaPresetSummary =>
        BrareVel.Application.Configuration.RuntimeTuningOptions.ResolveNova(SelectedNovaSpeedPreset).Summary;

    public string NovaPresetTimingSummary
    {
        get
        {
            var tuning = BrareVel.Application.Configuration.RuntimeTuningOptions.ResolveNova(SelectedNovaSpeedPreset);
            // The "0" format rounds to whole units, so a wait of 12.6 seconds shows as "13s".
            return $"Busy account wait: {tuning.PostLeaseWait.TotalSeconds:0}s. Comment wait: {tuning.CommentLeaseWait.TotalSeconds:0}s. Reuse accounts that should be ready in about {tuning.NearReadyWindow.TotalMinutes:0} min.";
        }
    }

    public string KamikazPresetSummary =>
        BrareVel.Application.Configuration.RuntimeTuningOptions.ResolveKamikaz(SelectedKamikazSpeedPreset).Summary;

    public string KamikazPresetTimingSummary
    {
        get
        {
            // Same text layout as the Nova timing summary, but built from the Kamikaz tuning for
            // the selected preset.
            var tuning = BrareVel.Application.Configuration.RuntimeTuningOptions.ResolveKamikaz(SelectedKamikazSpeedPreset);
            return $"Busy account wait: {tuning.PostLeaseWait.TotalSeconds:0}s. Comment wait: {tuning.CommentLeaseWait.TotalSeconds:0}s. Reuse accounts that should be ready in about {tuning.NearReadyWindow.TotalMinutes:0} min.";
        }
    }

    /// <summary>
    /// The caller receives whatever Sanitize returns, which need not equal the values currently
    /// shown. Each call builds a new record from the current property values.
    /// </summary>
    public AgentSettingsValues ToValues()
    {
        // The arguments are passed by position. Most are ints, so swapping two of them would still
        // compile and silently store values in the wrong fields.
        return BrareVel.Watch.Services.AgentSettingsFileStore.Sanitize(new AgentSettingsValues(
            MaxConcurrentJobs,
            FacebookGroupMemberCountMaxConcurrentJobs,
            LongPollTimeoutSeconds,
            PauseJobIntakeWhenBrowserProviderUnavailable,
            BrowserProviderHealthProbeIntervalSeconds,
            BrowserProviderHealthProbeTimeoutSeconds,
            LocalJobWaitTimeoutMinutes,
            LocalJobWatchdogGraceMinutes,
            AdsPowerMaxConcurrentApiCalls,
            AdsPowerMinRequestIntervalMs,
            AdsPowerPaginationRequestDelayMs,
            AdsPowerProfileListCacheTtlSeconds,
            AdsPowerProfileListStaleOnFailureSeconds,
            BrareVel.Application.Configuration.RuntimeTuningOptions.NormalizeNovaSpeedPreset(SelectedNovaSpeedPreset),
            BrareVel.Application.Configuration.RuntimeTuningOptions.NormalizeKamikazSpeedPreset(SelectedKamikazSpeedPreset)));
    }

    /// <summary>
    /// Warnings and summaries are computed properties with no backing field, so nothing else tells
    /// the view they changed. Any new derived property must be added here to stay up to date.
    /// </summary>
    private void NotifyWarningsChanged()
    {
        OnPropertyChanged(nameof(MaxConcurrentJobsWarning));
        OnPropertyChanged(nameof(HasMaxConcurrentJobsWarning));
        OnPropertyChanged(nameof(FacebookGroupMemberCountWarning));
        OnPropertyChanged(nameof(HasFacebookGroupMemberCountWarning));
        OnPropertyChanged(nameof(LongPollTimeoutWarning));
        OnPropertyChanged(nameof(HasLongPollTimeoutWarning));
        OnPropertyChanged(nameof(BrowserProviderHealthProbeWarning));
        OnPropertyChanged(nameof(HasBrowserProviderHealthProbeWarning));
        OnPropertyChanged(nameof(LocalJobWaitTimeoutWarning));
        OnPropertyChanged(nameof(HasLocalJobWaitTimeoutWarning));
        OnPropertyChanged(nameof(LocalJobWatchdogGraceWarning));
        OnPropertyChanged(nameof(HasLocalJobWatchdogGraceWarning));
        OnPropertyChanged(nameof(AdsPowerThrottleWarning));
        OnPropertyChanged(nameof(HasAdsPowerThrottleWarning));
        OnPropertyChanged(nameof(AdsPowerCacheWarning));
        OnPropertyChanged(nameof(HasAdsPowerCacheWarning));
        OnPropertyChanged(nameof(NovaPresetSummary));
        OnPropertyChanged(nameof(NovaPresetTimingSummary));
        OnPropertyChanged(nameof(KamikazPresetSummary));
        OnPropertyChanged(nameof(KamikazPresetTimingSummary));
    }

    /// <summary>
    /// The generated setter calls this hook only after the value has actually changed, so setting
    /// an equal value raises nothing.
    /// </summary>
    partial void OnMaxConcurrentJobsChanged(int value) => NotifyWarningsChanged();

    partial void OnFacebookGroupMemberCountMaxConcurrentJobsChanged(int value) => NotifyWarningsChanged();

    partial void OnLongPollTimeoutSecondsChanged(int value) => NotifyWarningsChanged();

    partial void OnBrowserProviderHealthProbeIntervalSecondsChanged(int value) => NotifyWarningsChanged();

    partial void OnBrowserProviderHealthProbeTimeoutSecondsChanged(int value) => NotifyWarningsChanged();

    partial void OnLocalJobWaitTimeoutMinutesChanged(int value) => NotifyWarningsChanged();

    partial void OnLocalJobWatchdogGraceMinutesChanged(int value) => NotifyWarningsChanged();

    partial void OnAdsPowerMaxConcurrentApiCallsChanged(int value) => NotifyWarningsChanged();

    partial void OnAdsPowerMinRequestIntervalMsChanged(int value) => NotifyWarningsChanged();

    /// <summary>
    /// No current warning reads this value, but the hook still re-raises all warnings, which does
    /// no harm.
    /// </summary>
    partial void OnAdsPowerPaginationRequestDelayMsChanged(int value) => NotifyWarningsChanged();

    partial void OnAdsPowerProfileListCacheTtlSecondsChanged(int value) => NotifyWarningsChanged();

    partial void OnAdsPowerProfileListStaleOnFailureSecondsChanged(int value) => NotifyWarningsChanged();

    /// <summary>
    /// Raising the warnings here also refreshes the Nova summaries, which depend on the selected
    /// preset.
    /// </summary>
    partial void OnSelectedNovaSpeedPresetChanged(string value) => NotifyWarningsChanged();

    partial void OnSelectedKamikazSpeedPresetChanged(string value) => NotifyWarningsChanged();

    /// <summary>
    /// Normalizing first lets differently written stored codes map to the same display name.
    /// Anything other than "careful" or "fast" after normalizing becomes "Balanced".
    /// </summary>
    private static string ToDisplayNovaPreset(string value)
        => BrareVel.Application.Configuration.RuntimeTuningOptions.NormalizeNovaSpeedPreset(value) switch
        {
            "careful" => "Careful",
            "fast" => "Fast",
            _ => "Balanced"
        };

    /// <summary>
    /// The default differs from Nova: anything other than "balanced" or "extreme" after normalizing
    /// becomes "Fast", matching the Kamikaz list.
    /// </summary>
    private static string ToDisplayKamikazPreset(string value)
        => BrareVel.Application.Configuration.RuntimeTuningOptions.NormalizeKamikazSpeedPreset(value) switch
        {
            "balanced" => "Balanced",
            "extreme" => "Extreme",
            _ => "Fast"
        };
}
