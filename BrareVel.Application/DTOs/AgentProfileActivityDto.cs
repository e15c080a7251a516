namespace BrareVel.Application.DTOs;

/// <summary>
/// One entry of a profile's recent history, e.g. a post or a comment and where it went.
/// </summary>
public sealed class AgentProfileActivityDto
{
    public DateTime AtUtc { get; init; }
    public string Kind { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string? Target { get; init; }
}
