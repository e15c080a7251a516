/*
 * Defines the row and card view models that the main window binds to: job rows, log lines, script
 * results, health rows and profile summary cards, plus a helper that names the browser provider.
 * Each row is filled once through init-only properties. It then derives its label, glyph and brush
 * from a single status, level or tone string, so callers only set that source value. Brushes are
 * built from fixed color strings, and a new one is created on every property read. Log lines also
 * keep Occurrences and TimestampUtc settable, so both can change after the row is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BrareVel.Application.DTOs;
using BrareVel.Watch.Services;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace BrareVel.Watch.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Three severities, declared lowest to highest, so their underlying values 0, 1 and 2 compare
    /// in that order.
    /// </summary>
    private enum LinuxRuntimeSeverity
    {
        Info,
        Warning,
        Error
    }
}

public sealed class JobRowVm : ObservableObject
{
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);

    /// <summary>
    /// Both checks ignore case, so a "running" job can be abandoned unless its action is Warmup in
    /// any casing. Every other status returns false.
    /// </summary>
    public bool CanAbandon => string.Equals(Status, "Running", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(ActionName, "Warmup", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matching here is exact and case-sensitive, unlike CanAbandon. For example, "running" falls
    /// through to the default neutral brush.
    /// </summary>
    public IBrush StatusBrush => Status switch
    {
        "Completed" => new SolidColorBrush(Color.Parse("#5cc98a")),
        "PartialSuccess" => new SolidColorBrush(Color.Parse("#f6c453")),
        "Failed" => new SolidColorBrush(Color.Parse("#ff6b6b")),
        "Abandoned" => new SolidColorBrush(Color.Parse("#8b95a7")),
        "Running" => new SolidColorBrush(Color.Parse("#6bb8ff")),
        _ => new SolidColorBrush(Color.Parse("#a0aec0")),
    };
    /// <summary>
    /// Covers the same five statuses as StatusBrush, so each glyph stays paired with its color. Any
    /// other value, including empty, gets the bullet.
    /// </summary>
    public string StatusIcon => Status switch
    {
        "Completed" => "✓",
        "PartialSuccess" => "!",
        "Failed" => "✕",
        "Abandoned" => "◌",
        "Running" => "◔",
        _ => "•",
    };
    public string JobId { get; init; } = "";
    public string ActionName { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Duration { get; init; } = "";
    public string Status { get; init; } = "";
    public string Heartbeat { get; init; } = "";
    public string Details { get; init; } = "";
}

/// <summary>Grouped log line for the filtered activity feed.</summary>
public sealed class LogLineVm : ObservableObject
{
    public BrareVel.Watch.Services.LogLevel Level { get; init; }
    public DateTime TimestampUtc { get; set; }
    /// <summary>
    /// Warn is shown as "Warning". Info, and any level not listed, falls to "Info".
    /// </summary>
    public string LevelText => Level switch
    {
        BrareVel.Watch.Services.LogLevel.Error => "Error",
        BrareVel.Watch.Services.LogLevel.Critical => "Critical",
        BrareVel.Watch.Services.LogLevel.Warn => "Warning",
        BrareVel.Watch.Services.LogLevel.Debug => "Debug",
        BrareVel.Watch.Services.LogLevel.Trace => "Trace",
        _ => "Info",
    };
    /// <summary>
    /// Groups levels into the same three tones used by ToneBrush, ToneBackground and
    /// LevelBadgeBackground. Keep these groupings aligned when adding a level.
    /// </summary>
    public string IconGlyph => Level switch
    {
        BrareVel.Watch.Services.LogLevel.Error or BrareVel.Watch.Services.LogLevel.Critical => "✕",
        BrareVel.Watch.Services.LogLevel.Warn => "!",
        BrareVel.Watch.Services.LogLevel.Trace or BrareVel.Watch.Services.LogLevel.Debug => "…",
        _ => "•",
    };
    public IBrush ToneBrush => Level switch
    {
        BrareVel.Watch.Services.LogLevel.Error or BrareVel.Watch.Services.LogLevel.Critical => new SolidColorBrush(Color.Parse("#ff6b6b")),
        BrareVel.Watch.Services.LogLevel.Warn => new SolidColorBrush(Color.Parse("#f6c453")),
        BrareVel.Watch.Services.LogLevel.Trace or BrareVel.Watch.Services.LogLevel.Debug => new SolidColorBrush(Color.Parse("#7fb4ff")),
        _ => new SolidColorBrush(Color.Parse("#9fb3c8"))
    };
    public IBrush ToneBackground => Level switch
    {
        BrareVel.Watch.Services.LogLevel.Error or BrareVel.Watch.Services.LogLevel.Critical => new SolidColorBrush(Color.Parse("#2f1c21")),
        BrareVel.Watch.Services.LogLevel.Warn => new SolidColorBrush(Color.Parse("#332913")),
        BrareVel.Watch.Services.LogLevel.Trace or BrareVel.Watch.Services.LogLevel.Debug => new SolidColorBrush(Color.Parse("#16273a")),
        _ => new SolidColorBrush(Color.Parse("#18212c"))
    };
    public IBrush LevelBadgeBackground => Level switch
    {
        BrareVel.Watch.Services.LogLevel.Error or BrareVel.Watch.Services.LogLevel.Critical => new SolidColorBrush(Color.Parse("#3a2026")),
        BrareVel.Watch.Services.LogLevel.Warn => new SolidColorBrush(Color.Parse("#3b2f16")),
        BrareVel.Watch.Services.LogLevel.Trace or BrareVel.Watch.Services.LogLevel.Debug => new SolidColorBrush(Color.Parse("#1a2e45")),
        _ => new SolidColorBrush(Color.Parse("#1c2a38"))
    };
    /// <summary>
    /// Reuses ToneBrush so the badge text always matches the row tone. Each read still builds a new
    /// brush.
    /// </summary>
    public IBrush LevelBadgeForeground => ToneBrush;
    public string TimestampText { get; init; } = "";
    public bool HasDetails => !string.IsNullOrWhiteSpace(DetailsText);
    public string FriendlySource { get; init; } = "";
    public string TechnicalSource { get; init; } = "";
    public string MessageText { get; init; } = "";
    public string MetadataText { get; init; } = "";
    /// <summary>
    /// Checks MetadataTags rather than MetadataText, so a row with text but no tags reports no
    /// metadata.
    /// </summary>
    public bool HasMetadata => MetadataTags.Count > 0;
    public IReadOnlyList<string> MetadataTags { get; init; } = [];
    public string DetailsText { get; init; } = "";
    public string SearchText { get; init; } = "";
    /// <summary>
    /// Starts at 1 for a single entry. A value of 3 gives CountText "x3" and HasOccurrences true,
    /// while 1 gives an empty string and false.
    /// </summary>
    public int Occurrences { get; set; } = 1;
    public string CountText => Occurrences > 1 ? $"x{Occurrences}" : "";
    public bool HasOccurrences => Occurrences > 1;
}

public sealed class ScriptResultVm : ObservableObject
{
    public string IconGlyph { get; init; } = "•";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Details { get; init; } = "";
    public bool HasDetails => !string.IsNullOrWhiteSpace(Details);
    public string Tone { get; init; } = "Info";
    /// <summary>
    /// The default Tone "Info" matches no case, so it uses the fallback colors, as does any unknown
    /// tone.
    /// </summary>
    public IBrush ToneBrush => Tone switch
    {
        "Success" => new SolidColorBrush(Color.Parse("#5cc98a")),
        "Warning" => new SolidColorBrush(Color.Parse("#f6c453")),
        "Error" => new SolidColorBrush(Color.Parse("#ff6b6b")),
        _ => new SolidColorBrush(Color.Parse("#7fb4ff"))
    };
    public IBrush ToneBackground => Tone switch
    {
        "Success" => new SolidColorBrush(Color.Parse("#162a1f")),
        "Warning" => new SolidColorBrush(Color.Parse("#332913")),
        "Error" => new SolidColorBrush(Color.Parse("#2f1c21")),
        _ => new SolidColorBrush(Color.Parse("#18212c"))
    };
}

public sealed class HealthStatusRowVm : ObservableObject
{
    public string IconGlyph { get; init; } = "•";
    public string Label { get; init; } = "";
    public string Status { get; init; } = "";
    public string Details { get; init; } = "";
    /// <summary>
    /// Unlike the other rows, this brush is supplied by the caller rather than derived from a
    /// status. Its default is the same neutral color as the info log tone.
    /// </summary>
    public IBrush ToneBrush { get; init; } = new SolidColorBrush(Color.Parse("#9fb3c8"));
}

/// <summary>
/// A plain class, not observable. Its required members force every card to be built complete in a
/// single initializer.
/// </summary>
public sealed class ProfileSummaryCardVm
{
    public required string Title { get; init; }
    public required string CountText { get; init; }
    public required string PercentText { get; init; }
    public required string FilterKey { get; init; }
    public required IBrush AccentBrush { get; init; }
    public required IBrush AccentBackground { get; init; }
}

internal static class ConfigSnapshotExtensions
{
    /// <summary>
    /// Compares case-insensitively against two provider keys. Any other value, including null or
    /// empty, maps to the third display name.
    /// </summary>
    public static string BrowserProviderDisplayName(this AgentConfigSnapshot config)
        => string.Equals(config.BrowserProvider, "gologin", StringComparison.OrdinalIgnoreCase)
            ? "GoLogin"
            : string.Equals(config.BrowserProvider, "ixbrowser", StringComparison.OrdinalIgnoreCase)
                ? "IXBrowser"
                : "AdsPower";
}
