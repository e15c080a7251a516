namespace BrareVel.Application.DTOs;

public sealed class ProfileOperatorActionResponseDto
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public AgentProfileLiveStateDto? Profile { get; init; }
}
