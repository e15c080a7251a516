/*
 * Wraps one account-import record for display in a list row. Blank text fields become "--" (or an
 * empty string for the error), timestamps become local short text, and status plus step become a
 * readable label. Both brush properties are chosen from that label rather than from the raw
 * status, so text and colors always agree, and each read builds new brushes.
 */
using Avalonia.Media;
using BrareVel.Application.DTOs;

namespace BrareVel.Watch.ViewModels;

public sealed class AccountImportRowVm
{
    public required AccountImportRecordDto Source { get; init; }

    public string Email => string.IsNullOrWhiteSpace(Source.Email)
        ? "--"
        : Source.Email!;

    public string ProfileId => string.IsNullOrWhiteSpace(Source.ProfileId)
        ? "--"
        : Source.ProfileId!;

    public string ImportedVia => string.IsNullOrWhiteSpace(Source.ImportedVia)
        ? "--"
        : Source.ImportedVia!;

    public string ErrorDetail => string.IsNullOrWhiteSpace(Source.Error)
        ? string.Empty
        : Source.Error!;

    public bool HasError => !string.IsNullOrWhiteSpace(Source.Error);

    /// <summary>
    /// 12-hour clock with AM/PM and no year; the stored UTC value is converted to the machine's
    /// local zone first.
    /// </summary>
    public string CreatedText => Source.CreatedAtUtc.ToLocalTime().ToString("MMM dd, hh:mm tt");

    public string UpdatedText => Source.UpdatedAtUtc.ToLocalTime().ToString("MMM dd, hh:mm tt");

    /// <summary>
    /// The step matters only while running: "creating_profile" and "waiting_for_code" get their own
    /// labels, while "browsing" or any other step shows "Running". Unknown statuses pass through
    /// unchanged.
    /// </summary>
    public string StatusText => Source.Status switch
    {
        "running" when Source.Step == "creating_profile" => "Creating Profile",
        "running" when Source.Step == "waiting_for_code" => "Waiting for Code",
        "running" when Source.Step == "browsing" => "Running",
        "running" => "Running",
        "success" => "Success",
        "failed" => "Failed",
        _ => Source.Status
    };

    /// <summary>
    /// "Creating Profile", "Running" and any passed-through status all fall to the default amber
    /// pair here and below.
    /// </summary>
    public IBrush StatusBrush => StatusText switch
    {
        "Waiting for Code" => Brush("#5FB4FF"),
        "Success" => Brush("#61D387"),
        "Failed" => Brush("#FF6A6A"),
        _ => Brush("#F5C24B")
    };

    public IBrush StatusBackground => StatusText switch
    {
        "Waiting for Code" => Brush("#122B44"),
        "Success" => Brush("#163128"),
        "Failed" => Brush("#3A2025"),
        _ => Brush("#362C17")
    };

    private static IBrush Brush(string value)
        => new SolidColorBrush(Color.Parse(value));
}
