/*
 * Wraps one live profile state record in read-only display properties for an Avalonia row and its
 * detail panes, with ProfileActivityVm formatting its history entries. Every property is computed
 * from Source on each read, so relative times and remaining cooldowns reflect the clock at the
 * moment the binding reads them, and brushes and history items are new objects each time. Raw
 * capability strings are first normalized to allowed, blocked or unknown; glyphs, labels, brushes
 * and detail text all key off that normalized value.
 */
using BrareVel.Application.DTOs;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace BrareVel.Watch.ViewModels;

public sealed class ProfileRowVm
{
    public required AgentProfileLiveStateDto Source { get; init; }

    public string ProfileId => Source.ProfileId;
    public string ProfileName => Source.ProfileName;
    public string Email => Source.Email ?? "--";
    public string Login => Source.Login ?? "--";
    /// <summary>
    /// Blank or whitespace groups display as Ungrouped.
    /// </summary>
    public string ProviderGroup => string.IsNullOrWhiteSpace(Source.ProviderGroup) ? "Ungrouped" : Source.ProviderGroup!;
    public string ProviderSource => Source.ProviderSource;
    public string State => Source.State;
    public bool IsInUse => Source.IsInUse;
    /// <summary>
    /// Based on IsInUse alone, independent of the State string.
    /// </summary>
    public string StateDetailText => Source.IsInUse ? "In Use" : "Available";
    public string AvatarText => ResolveAvatarText(Source.ProfileName, Source.ProfileId);
    public IBrush AvatarBackground => ResolveAvatarBrush(Source.ProfileId);
    public string PostCapabilityState => NormalizeCapabilityState(Source.PostCapabilityState);
    public string CommentCapabilityState => NormalizeCapabilityState(Source.CommentCapabilityState);
    public string WarmupCapabilityState => NormalizeCapabilityState(Source.WarmupCapabilityState);
    public string PostCapabilityGlyph => ResolveCapabilityGlyph(PostCapabilityState);
    public string CommentCapabilityGlyph => ResolveCapabilityGlyph(CommentCapabilityState);
    public string WarmupCapabilityGlyph => ResolveCapabilityGlyph(WarmupCapabilityState);
    public string PostCapabilityLabel => ResolveCapabilityLabel(PostCapabilityState);
    public string CommentCapabilityLabel => ResolveCapabilityLabel(CommentCapabilityState);
    public string WarmupCapabilityLabel => ResolveCapabilityLabel(WarmupCapabilityState);
    public IBrush PostCapabilityBrush => ResolveCapabilityBrush(PostCapabilityState);
    public IBrush CommentCapabilityBrush => ResolveCapabilityBrush(CommentCapabilityState);
    public IBrush WarmupCapabilityBrush => ResolveCapabilityBrush(WarmupCapabilityState);
    public string LastUsedText => FormatTimestamp(Source.LastUsedAtUtc, "Never");
    public string LastUsedRelativeText => FormatRelative(Source.LastUsedAtUtc);
    public string LastPostTargetText => FormatTarget(Source.LastPostTarget);
    public string LastCommentTargetText => FormatTarget(Source.LastCommentTarget);
    public string CooldownPrimaryText => ResolveCooldownPrimaryText(Source);
    public string CooldownSecondaryText => ResolveCooldownSecondaryText(Source);
    public bool HasCooldownSecondaryText => !string.IsNullOrWhiteSpace(CooldownSecondaryText);
    public string VerificationText => ResolveVerificationText(Source);
    public IBrush VerificationBrush => ResolveVerificationBrush(VerificationText);
    public IBrush VerificationBackground => ResolveVerificationBackground(VerificationText);
    /// <summary>
    /// Uses the already-defaulted Email and ProviderGroup, so missing values show as "--" and
    /// Ungrouped.
    /// </summary>
    public string IdentityDetails => $"ID: {Source.ProfileId}\n{Email}\nGroup: {ProviderGroup}\nSource: {ProviderSource}";
    public string CapabilityDetails => $"Can Post: {FormatCapabilityDetails(PostCapabilityState, Source.PostRestrictionReason)}\n" +
                           $"Can Comment: {FormatCapabilityDetails(CommentCapabilityState, Source.CommentRestrictionReason)}\n" +
                           $"Warm Up: {FormatCapabilityDetails(WarmupCapabilityState, restrictionReason: null)}\n" +
                           $"State: {State}";
    public string ImportantDatesDetails => $"Last Used: {FormatTimestamp(Source.LastUsedAtUtc, "Never")}\n" +
                             $"Last Post: {FormatTimestamp(Source.LastPostAtUtc, "Never")}\n" +
                             $"Last Comment: {FormatTimestamp(Source.LastCommentAtUtc, "Never")}\n" +
                             $"Created: {FormatTimestamp(Source.FirstSeenAtUtc, "Unknown")}";
    public string ActivityDetails => $"Last Post To: {LastPostTargetText}\n" +
                       $"Last Comment To: {LastCommentTargetText}\n" +
                       $"Total Posts: {Source.TotalPosts}\n" +
                       $"Total Comments: {Source.TotalComments}\n" +
                       $"Health Score: {ResolveHealthScoreText(Source)}";
    public string OperatorNote => Source.OperatorNote ?? string.Empty;
    public bool HasOperatorNote => !string.IsNullOrWhiteSpace(OperatorNote);
    public string CopyPayload => $"{ProfileName}\n{IdentityDetails}\n{CapabilityDetails}\n{ImportantDatesDetails}\n{ActivityDetails}";
    /// <summary>
    /// Builds a new list on every read; bind it once rather than reading it in a loop.
    /// </summary>
    public IReadOnlyList<ProfileActivityVm> History => Source.History.Select(static entry => new ProfileActivityVm(entry)).ToList();

    /// <summary>
    /// Matches State exactly and case-sensitively; any unlisted state gets the neutral fallback
    /// colour.
    /// </summary>
    public IBrush StateBrush => State switch
    {
        "Healthy" => Brush("#61D387"),
        "In use" => Brush("#46A4FF"),
        "Cooldown" => Brush("#F5C24B"),
        "Post blocked" or "Comment blocked" or "Spam quarantine" => Brush("#F18A4B"),
        "Disabled" or "Post disabled" or "Comment disabled" => Brush("#8C95A7"),
        "Needs review" or "Needs verification" => Brush("#FF6A6A"),
        _ => Brush("#D5DCEA")
    };

    public IBrush StateBackground => State switch
    {
        "Healthy" => Brush("#163128"),
        "In use" => Brush("#122B44"),
        "Cooldown" => Brush("#362C17"),
        "Post blocked" or "Comment blocked" or "Spam quarantine" => Brush("#3C251A"),
        "Disabled" or "Post disabled" or "Comment disabled" => Brush("#2A2F39"),
        "Needs review" or "Needs verification" => Brush("#3A2025"),
        _ => Brush("#202734")
    };

    /// <summary>
    /// Trims and lowercases first, so " Allowed " gives "allowed", while null, blank or any other
    /// text gives "unknown".
    /// </summary>
    private static string NormalizeCapabilityState(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "allowed" => "allowed",
        "blocked" => "blocked",
        _ => "unknown"
    };

    private static string ResolveCapabilityGlyph(string state) => state switch
    {
        "allowed" => "O",
        "blocked" => "X",
        _ => "-"
    };

    private static string ResolveCapabilityLabel(string state) => state switch
    {
        "allowed" => "Yes",
        "blocked" => "Blocked",
        _ => "Pending"
    };

    private static IBrush ResolveCapabilityBrush(string state) => state switch
    {
        "allowed" => Brush("#56D887"),
        "blocked" => Brush("#FF6F61"),
        _ => Brush("#F2C24C")
    };

    /// <summary>
    /// Checks run in priority order, so a banned profile that also needs review shows Banned.
    /// </summary>
    private static string ResolveVerificationText(AgentProfileLiveStateDto source)
    {
        if (source.IsBanned) return "Banned";
        if (source.ManualReviewRequired) return "Needs Review";
        if (source.NeedsVerification) return "Needs Verification";
        return "Verified";
    }

    /// <summary>
    /// Banned has no arm of its own and takes the default orange.
    /// </summary>
    private static IBrush ResolveVerificationBrush(string value) => value switch
    {
        "Verified" => Brush("#63D98E"),
        "Needs Review" => Brush("#8DB6FF"),
        "Needs Verification" => Brush("#FF6F61"),
        _ => Brush("#FF9E66")
    };

    private static IBrush ResolveVerificationBackground(string value) => value switch
    {
        "Verified" => Brush("#153024"),
        "Needs Review" => Brush("#172744"),
        "Needs Verification" => Brush("#391F25"),
        _ => Brush("#3B241A")
    };

    /// <summary>
    /// Spam flags win over timestamps: both flags give Spam Quarantine, and only without flags does
    /// any future cooldown or block time give Cooldown.
    /// </summary>
    private static string ResolveCooldownPrimaryText(AgentProfileLiveStateDto source)
    {
        if (source.PostSpamBlocked && source.CommentSpamBlocked) return "Spam Quarantine";
        if (source.PostSpamBlocked) return "Post Blocked";
        if (source.CommentSpamBlocked) return "Comment Blocked";
        var cooldown = EarliestFuture(
            source.PostCooldownUntilUtc,
            source.CommentCooldownUntilUtc,
            source.PostSpamBlockUntilUtc,
            source.CommentSpamBlockUntilUtc);
        return cooldown.HasValue ? "Cooldown" : "--";
    }

    private static string ResolveCooldownSecondaryText(AgentProfileLiveStateDto source)
    {
        // Uses the same four timestamps as the primary text, so the two stay consistent; with no
        // future time the text is empty and HasCooldownSecondaryText is false.
        var cooldown = EarliestFuture(
            source.PostCooldownUntilUtc,
            source.CommentCooldownUntilUtc,
            source.PostSpamBlockUntilUtc,
            source.CommentSpamBlockUntilUtc);
        return cooldown.HasValue ? $"{FormatTimestamp(cooldown, "--")} ({FormatRemaining(cooldown.Value)})" : string.Empty;
    }

    /// <summary>
    /// Returns the soonest timestamp still in the future, or null when none is.
    /// </summary>
    private static DateTime? EarliestFuture(params DateTime?[] values)
    {
        var now = DateTime.UtcNow;
        // DefaultIfEmpty yields DateTime's default when nothing is in the future, and that default
        // can never be a future time, so comparing against it safely signals null.
        return values.Where(value => value.HasValue && value.Value > now).Select(value => value!.Value).DefaultIfEmpty().Min() is var min && min != default ? min : null;
    }

    private static string ResolveHealthScoreText(AgentProfileLiveStateDto source)
    {
        // Sums both scores, treating null as 0, and clamps to 0..100; for example 40 and 30 give
        // 70.
        var selectionScore = Math.Max(0, Math.Min(100, (source.PostSelectionScore ?? 0) + (source.CommentSelectionScore ?? 0)));
        // A profile with no positive score and no posts or comments has not been rated yet.
        if (selectionScore <= 0 && source.TotalPosts == 0 && source.TotalComments == 0)
        {
            return "Pending";
        }

        // Halves the clamped score, so 70 becomes 35%, and the value ranges 0 to 50.
        var percent = Math.Min(99, selectionScore / 2.0);
        return $"{percent:0}%";
    }

    private static string FormatCapabilityDetails(string state, string? restrictionReason) => state switch
    {
        "allowed" => "Yes",
        "blocked" => string.IsNullOrWhiteSpace(restrictionReason) ? "Blocked" : $"Blocked ({restrictionReason})",
        _ => "Pending"
    };

    private static string ResolveAvatarText(string profileName, string profileId)
    {
        // Falls back to the id when the name is blank.
        var source = string.IsNullOrWhiteSpace(profileName) ? profileId : profileName;
        // Splits on spaces, hyphens and underscores: "night owl" gives NO, "alpha" gives AL, "x"
        // gives X, and a source of only separators gives "?".
        var parts = source.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        if (parts.Length == 1)
        {
            var token = parts[0];
            return token.Length == 1 ? token.ToUpperInvariant() : token[..2].ToUpperInvariant();
        }
        return string.Concat(parts[0][0], parts[1][0]).ToUpperInvariant();
    }

    private static IBrush ResolveAvatarBrush(string profileId)
    {
        var palette = new[]
        {
            "#2D9CDB", "#27AE60", "#9B51E0", "#F2994A", "#EB5757", "#56CCF2"
        };
        // The same id maps to the same colour within a running process.
        var index = Math.Abs(profileId.GetHashCode()) % palette.Length;
        return Brush(palette[index]);
    }

    private static string FormatTarget(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "--";
        }

        // For an absolute URI, the result is the host plus its path without outer slashes, e.g.
        // path /a/b/ gives host/a/b, and an empty path gives just the host; other text is only
        // trimmed.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            var path = uri.AbsolutePath.Trim('/');
            return string.IsNullOrWhiteSpace(path)
                ? uri.Host
                : $"{uri.Host}/{path}";
        }

        return value.Trim();
    }

    /// <summary>
    /// Converts to local time and uses a 12-hour clock with AM/PM; null gives the caller's
    /// fallback.
    /// </summary>
    private static string FormatTimestamp(DateTime? value, string fallback) =>
        value?.ToLocalTime().ToString("MMM dd, hh:mm tt") ?? fallback;

    private static string FormatRelative(DateTime? value)
    {
        if (!value.HasValue)
        {
            return "No activity yet";
        }

        // A timestamp in the future gives a negative delta and therefore shows Now.
        var delta = DateTime.UtcNow - value.Value;
        if (delta.TotalMinutes < 1)
        {
            return "Now";
        }

        if (delta.TotalHours < 1)
        {
            // At least 1, so 59 seconds after the one-minute check still reads 1m; 45 minutes
            // gives "45m ago".
            return $"{Math.Max(1, (int)delta.TotalMinutes)}m ago";
        }

        if (delta.TotalDays < 1)
        {
            return $"{(int)delta.TotalHours}h ago";
        }

        return $"{(int)delta.TotalDays}d ago";
    }

    private static string FormatRemaining(DateTime untilUtc)
    {
        // For example, 90 minutes remaining gives "1h 30m left" and 40 seconds gives "40s left".
        var remaining = untilUtc - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return "expired";
        }

        if (remaining.TotalMinutes < 1)
        {
            return $"{remaining.Seconds}s left";
        }

        if (remaining.TotalHours < 1)
        {
            return $"{(int)remaining.TotalMinutes}m left";
        }

        if (remaining.TotalDays < 1)
        {
            return $"{(int)remaining.TotalHours}h {remaining.Minutes:D2}m left";
        }

        // Whole days only, so 1 day 23 hours reads "1d left".
        return $"{(int)remaining.TotalDays}d left";
    }

    /// <summary>
    /// Parses a hex colour string into a new brush on every call.
    /// </summary>
    private static IBrush Brush(string value) => new SolidColorBrush(Color.Parse(value));
}

public sealed class ProfileActivityVm
{
    public ProfileActivityVm(AgentProfileActivityDto source)
    {
        // Unlike the row's 12-hour timestamps, history uses a 24-hour clock with an unpadded day.
        At = source.AtUtc.ToLocalTime().ToString("MMM d HH:mm");
        Kind = source.Kind;
        Detail = source.Detail;
        // A null target becomes empty so HasTarget can hide it.
        Target = source.Target ?? string.Empty;
    }

    public string At { get; }
    public string Kind { get; }
    public string Detail { get; }
    public string Target { get; }
    public bool HasTarget => !string.IsNullOrWhiteSpace(Target);
}
