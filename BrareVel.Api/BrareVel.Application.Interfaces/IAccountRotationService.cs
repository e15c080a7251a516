using BrareVel.Domain.Entities;

namespace BrareVel.Application.Interfaces;

public interface IAccountRotationService
{
    /// <summary>
    /// Health of the given profiles, keyed by group name. Read fresh on every call, so it shows an
    /// operator action applied after the profiles were loaded.
    /// </summary>
    IReadOnlyDictionary<string, IReadOnlyList<AccountHealth>> GetAllGroupsHealth(IReadOnlyList<Profile> profiles);

    void ApplyOperatorAction(string profileId, ProfileOperatorAction action, string? note);
}
