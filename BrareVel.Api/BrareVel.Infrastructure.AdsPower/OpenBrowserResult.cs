namespace BrareVel.Infrastructure.AdsPower;

/// <summary>
/// Success is false when AdsPower refuses the start; Message then holds its reason.
/// </summary>
public sealed record OpenBrowserResult(
    bool Success,
    string UserId,
    string? Message);
