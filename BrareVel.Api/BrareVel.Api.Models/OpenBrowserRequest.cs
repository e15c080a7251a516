namespace BrareVel.Api.Models;

public sealed record OpenBrowserRequest(string? UserId);
