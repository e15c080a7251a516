namespace BrareVel.Domain.Entities;

/// <summary>
/// A browser profile as synced from the browser provider into the database. Its rotation and
/// operator state live in the same row but are read through the rotation service, so that an
/// action applied after this object was loaded still shows.
/// </summary>
public sealed class Profile
{
    public required string UserId { get; init; }
    public required string Name { get; init; }
    public string GroupName { get; init; } = string.Empty;
    public DateTime FirstSeenAtUtc { get; init; }
    public DateTime LastSyncedAtUtc { get; init; }
}
