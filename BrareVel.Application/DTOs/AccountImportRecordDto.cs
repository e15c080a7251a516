namespace BrareVel.Application.DTOs;

/// <summary>
/// One account import as the agent records it. Status is "running", "success" or "failed";
/// while running, Step tells how far it got ("creating_profile", "waiting_for_code", "browsing").
/// </summary>
public sealed class AccountImportRecordDto
{
    public string? Email { get; init; }
    public string? ProfileId { get; init; }
    public string? ImportedVia { get; init; }
    public string Status { get; init; } = string.Empty;
    public string? Step { get; init; }
    public string? Error { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
}
