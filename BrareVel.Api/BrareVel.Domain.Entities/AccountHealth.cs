namespace BrareVel.Domain.Entities;

/// <summary>
/// Rotation and operator state of one profile. RecordedStatus, CooldownUntilUtc and Activity are
/// what the agent last recorded; the operator flags are what the operator set through the API.
/// </summary>
public sealed record AccountHealth(
    string ProfileId,
    string GroupName,
    AccountStatus RecordedStatus,
    DateTime? CooldownUntilUtc,
    bool OperatorPaused,
    bool OperatorDisabled,
    string? OperatorNote,
    ProfileActivity? Activity = null)
{
    /// <summary>
    /// A ban or quarantine outranks everything; otherwise a pause, or a cooldown still running at
    /// <paramref name="nowUtc"/>, makes the profile cool. A lapsed cooldown reads Active.
    /// </summary>
    public AccountStatus GetStatus(DateTime nowUtc)
    {
        if (RecordedStatus is AccountStatus.Banned or AccountStatus.Quarantined)
            return RecordedStatus;

        return OperatorPaused || CooldownUntilUtc > nowUtc ? AccountStatus.Cooling : AccountStatus.Active;
    }
}
