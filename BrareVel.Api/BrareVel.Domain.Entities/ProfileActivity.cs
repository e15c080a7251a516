namespace BrareVel.Domain.Entities;

/// <summary>
/// What the agent recorded of one profile's work, with the email of the account imported into
/// it. History holds the agent's recent entries, newest first.
/// </summary>
public sealed record ProfileActivity(
    string? Email,
    DateTime? LastUsedAtUtc,
    DateTime? LastPostAtUtc,
    string? LastPostTarget,
    DateTime? LastCommentAtUtc,
    string? LastCommentTarget,
    int TotalPosts,
    int TotalComments,
    int ConsecutiveFailures,
    bool NeedsVerification,
    IReadOnlyList<ProfileActivityEntry> History);

public sealed record ProfileActivityEntry(DateTime AtUtc, string Kind, string Detail, string? Target);
