namespace BrareVel.Infrastructure.AdsPower;

/// <summary>
/// A browser AdsPower reports open.
/// </summary>
public sealed record AdsPowerActiveBrowser(string UserId);
