namespace BrareVel.Application.DTOs;

/// <summary>
/// A synced profile as GET /api/profiles lists it.
/// </summary>
public sealed record ProfileDto(
    string UserId,
    string Name,
    string GroupName,
    DateTime FirstSeenAtUtc,
    DateTime LastSyncedAtUtc);
