namespace BrareVel.Application.DTOs;

public sealed class ProfileOperationsSnapshotDto
{
    public DateTime RetrievedAtUtc { get; init; }
    public string ProviderSource { get; init; } = string.Empty;
    public IReadOnlyList<AgentProfileLiveStateDto> Profiles { get; init; } = [];
}
