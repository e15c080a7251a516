namespace BrareVel.Application.Features.Discovery.Commands;

/// <summary>
/// Queue of discovery work for profiles. The API only takes it as a dependency and puts nothing on
/// it yet, so it carries no members.
/// </summary>
public sealed class ProfileWorkQueue;
