namespace BrareVel.Application.DTOs;

/// <summary>
/// One agent job as GET /api/jobs lists it; the members and their JSON names match the Watch's
/// JobSummaryEntry. Duration stays null while the job has not ended.
/// </summary>
public sealed record AgentJobDto(
    string JobId,
    string JobType,
    string Status,
    DateTime StartedAt,
    TimeSpan? Duration,
    DateTime? LastProgressAt,
    string? LastProgressStage,
    string? LastProgressMessage,
    int? TotalFacebookGroups,
    int? CompletedFacebookGroups,
    int? CurrentFacebookGroupIndex,
    string? CurrentFacebookGroupUrl,
    string? CurrentAdsPowerGroupName);
