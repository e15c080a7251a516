namespace BrareVel.Application.DTOs;

public sealed class ProfileOperatorActionRequestDto
{
    /// <summary>
    /// Pause, Resume, DisableAll or EnableAll; parsed by the API, so it stays text here.
    /// </summary>
    public string? Action { get; init; }
    public string? Note { get; init; }
}
