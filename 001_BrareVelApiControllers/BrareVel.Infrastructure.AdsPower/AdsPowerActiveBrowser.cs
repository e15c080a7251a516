namespace BrareVel.Infrastructure.AdsPower;

/// <summary>
/// A browser AdsPower reports open, with where automation can attach to it.
/// </summary>
public sealed record AdsPowerActiveBrowser(string UserId, string? DebugPort, string? PuppeteerWs);
