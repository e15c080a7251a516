namespace BrareVel.Application.DTOs;

/// <summary>
/// One profile as the Watch shows it: identity, what it may do now, its cooldowns and blocks, and
/// its recent activity. Served by the API's operations snapshot.
/// </summary>
public sealed class AgentProfileLiveStateDto
{
    public string ProfileId { get; init; } = string.Empty;
    public string ProfileName { get; init; } = string.Empty;
    public string? Email { get; init; }
    public string? Login { get; init; }
    public string? ProviderGroup { get; init; }
    public string ProviderSource { get; init; } = string.Empty;

    /// <summary>
    /// The label the Watch filters and colours by: "Healthy", "Cooldown", "Needs verification",
    /// "Needs review", "Disabled", "Banned" or "Spam quarantine".
    /// </summary>
    public string State { get; init; } = string.Empty;
    public bool IsInUse { get; init; }

    /// <summary>
    /// "allowed", "blocked" or "unknown".
    /// </summary>
    public string? PostCapabilityState { get; init; }
    public string? CommentCapabilityState { get; init; }
    public string? WarmupCapabilityState { get; init; }
    public string? PostRestrictionReason { get; init; }
    public string? CommentRestrictionReason { get; init; }

    public bool ManualPostDisabled { get; init; }
    public bool ManualCommentDisabled { get; init; }
    public bool PostSpamBlocked { get; init; }
    public bool CommentSpamBlocked { get; init; }
    public bool IsBanned { get; init; }
    public bool ManualReviewRequired { get; init; }
    public bool NeedsVerification { get; init; }

    public DateTime? PostCooldownUntilUtc { get; init; }
    public DateTime? CommentCooldownUntilUtc { get; init; }
    public DateTime? PostSpamBlockUntilUtc { get; init; }
    public DateTime? CommentSpamBlockUntilUtc { get; init; }

    public DateTime? FirstSeenAtUtc { get; init; }
    public DateTime? LastUsedAtUtc { get; init; }
    public DateTime? LastPostAtUtc { get; init; }
    public DateTime? LastCommentAtUtc { get; init; }
    public string? LastPostTarget { get; init; }
    public string? LastCommentTarget { get; init; }

    public int TotalPosts { get; init; }
    public int TotalComments { get; init; }
    public int ConsecutiveFailures { get; init; }
    public int? PostSelectionScore { get; init; }
    public int? CommentSelectionScore { get; init; }

    public string? OperatorNote { get; init; }
    public IReadOnlyList<AgentProfileActivityDto> History { get; init; } = [];
}
