using BrareVel.Application.DTOs;
using BrareVel.Domain.Entities;

namespace BrareVel.Application.Services;

/// <summary>
/// Builds the live state the Watch shows for each profile from the profile, its health and its
/// lease. The factory sits with the API, beside the domain types it reads.
/// </summary>
public static class AgentProfileSnapshotFactory
{
    private const string Allowed = "allowed";
    private const string Blocked = "blocked";

    public static IReadOnlyList<AgentProfileLiveStateDto> Create(
        IReadOnlyList<Profile> profiles,
        IReadOnlyDictionary<string, IReadOnlyList<AccountHealth>> health,
        IReadOnlySet<string> leasedIds,
        string providerSource,
        DateTime nowUtc)
    {
        var healthById = health.Values
            .SelectMany(entries => entries)
            .ToDictionary(h => h.ProfileId, StringComparer.Ordinal);

        return profiles
            .Select(profile => CreateOne(
                profile,
                healthById.GetValueOrDefault(profile.UserId),
                leasedIds.Contains(profile.UserId),
                providerSource,
                nowUtc))
            .ToList();
    }

    /// <summary>
    /// The state label, one of the Watch's state filters, takes the first that applies: ban,
    /// verification, quarantine, operator disable, cooldown (pause included), healthy. Verification
    /// goes before quarantine because the agent quarantines a profile that needs verification, and
    /// the verification is what the operator must see to. Being in use is IsInUse, not a state. A
    /// profile with no health entry reads as healthy.
    /// </summary>
    private static AgentProfileLiveStateDto CreateOne(
        Profile profile,
        AccountHealth? health,
        bool inUse,
        string providerSource,
        DateTime nowUtc)
    {
        var status = health?.GetStatus(nowUtc) ?? AccountStatus.Active;
        var banned = status == AccountStatus.Banned;
        var quarantined = status == AccountStatus.Quarantined;
        var disabled = health?.OperatorDisabled == true;
        var cooling = status == AccountStatus.Cooling;
        var cooldownUntil = health?.CooldownUntilUtc > nowUtc ? health.CooldownUntilUtc : null;
        var activity = health?.Activity;
        var needsVerification = activity?.NeedsVerification == true;

        var restriction = banned ? "Banned"
            : quarantined ? "Spam quarantine"
            : disabled ? "Disabled by operator"
            : null;

        var state = banned ? "Banned"
            : needsVerification ? "Needs verification"
            : quarantined ? "Spam quarantine"
            : disabled ? "Disabled"
            : cooling ? "Cooldown"
            : "Healthy";

        return new AgentProfileLiveStateDto
        {
            ProfileId = profile.UserId,
            ProfileName = profile.Name,
            ProviderGroup = profile.GroupName,
            ProviderSource = providerSource,
            State = state,
            IsInUse = inUse,
            PostCapabilityState = restriction is null ? Allowed : Blocked,
            CommentCapabilityState = restriction is null ? Allowed : Blocked,
            WarmupCapabilityState = banned ? Blocked : Allowed,
            PostRestrictionReason = restriction,
            CommentRestrictionReason = restriction,
            ManualPostDisabled = disabled,
            ManualCommentDisabled = disabled,
            PostSpamBlocked = quarantined,
            CommentSpamBlocked = quarantined,
            IsBanned = banned,
            NeedsVerification = needsVerification,
            PostCooldownUntilUtc = cooling ? cooldownUntil : null,
            CommentCooldownUntilUtc = cooling ? cooldownUntil : null,
            PostSpamBlockUntilUtc = quarantined ? cooldownUntil : null,
            CommentSpamBlockUntilUtc = quarantined ? cooldownUntil : null,
            FirstSeenAtUtc = profile.FirstSeenAtUtc,
            Email = activity?.Email,
            LastUsedAtUtc = activity?.LastUsedAtUtc,
            LastPostAtUtc = activity?.LastPostAtUtc,
            LastPostTarget = activity?.LastPostTarget,
            LastCommentAtUtc = activity?.LastCommentAtUtc,
            LastCommentTarget = activity?.LastCommentTarget,
            TotalPosts = activity?.TotalPosts ?? 0,
            TotalComments = activity?.TotalComments ?? 0,
            ConsecutiveFailures = activity?.ConsecutiveFailures ?? 0,
            OperatorNote = health?.OperatorNote,
            History = activity?.History
                .Select(entry => new AgentProfileActivityDto
                {
                    AtUtc = entry.AtUtc,
                    Kind = entry.Kind,
                    Detail = entry.Detail,
                    Target = entry.Target
                })
                .ToList() ?? []
        };
    }
}
