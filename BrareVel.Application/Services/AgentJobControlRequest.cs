namespace BrareVel.Application.Services;

/// <summary>
/// One control request for the local agent, written as a JSON file into its job-control directory.
/// Action says what to do ("abandon", "clear-cache", "reset-rotation", "profile-control",
/// "apply-agent-settings"); only the members that action needs are set, the rest stay null.
/// </summary>
public sealed class AgentJobControlRequest
{
    public string Action { get; init; } = string.Empty;
    public string? JobId { get; init; }
    public string? ProfileId { get; init; }

    /// <summary>
    /// For "profile-control": Pause, Resume, DisableAll or EnableAll.
    /// </summary>
    public string? ProfileAction { get; init; }
    public string? OperatorNote { get; init; }
    public string RequestedBy { get; init; } = string.Empty;
    public string? Reason { get; init; }
    public DateTime RequestedAtUtc { get; init; }

    /// <summary>
    /// For "apply-agent-settings": the whole new appsettings.json, written by the agent to
    /// AgentSettingsTargetPath (its own config path when null), restarting itself afterwards when
    /// RestartAfterApply is set.
    /// </summary>
    public string? AgentSettingsJson { get; init; }
    public string? AgentSettingsTargetPath { get; init; }
    public bool RestartAfterApply { get; init; }
}
