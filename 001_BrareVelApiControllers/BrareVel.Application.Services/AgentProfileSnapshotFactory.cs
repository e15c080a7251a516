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
    /// The state label takes the first that applies: ban, quarantine, operator disable, cooldown
    /// (pause included), in use, healthy. A profile with no health entry reads as healthy.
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

        var restriction = banned ? "Banned"
            : quarantined ? "Spam quarantine"
            : disabled ? "Disabled by operator"
            : null;

        var state = banned ? "Needs review"
            : quarantined ? "Spam quarantine"
            : disabled ? "Disabled"
            : cooling ? "Cooldown"
            : inUse ? "In use"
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
            PostCooldownUntilUtc = cooling ? cooldownUntil : null,
            CommentCooldownUntilUtc = cooling ? cooldownUntil : null,
            PostSpamBlockUntilUtc = quarantined ? cooldownUntil : null,
            CommentSpamBlockUntilUtc = quarantined ? cooldownUntil : null,
            FirstSeenAtUtc = profile.FirstSeenAtUtc,
            OperatorNote = health?.OperatorNote
        };
    }
}
