namespace BrareVel.Api.Models;

public sealed record CloseBrowserRequest(string? UserId);
