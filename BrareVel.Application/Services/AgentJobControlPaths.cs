namespace BrareVel.Application.Services;

/// <summary>
/// Where control requests for the local agent live. The agent watches one directory
/// (Agent:JobControlDirectory in its appsettings.json, else the default below) and acts on each
/// *.json file in it, then deletes it. Each action has one fixed file name, per job or profile
/// where it targets one, so a newer request for the same target replaces one still waiting:
/// abandon-{jobId}.json, clear-cache.json, reset-rotation.json, profile-control-{profileId}.json,
/// apply-agent-settings.json.
/// </summary>
public static class AgentJobControlPaths
{
    public static string DefaultDirectory { get; } = OperatingSystem.IsWindows()
        ? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BrareVel", "Agent", "job-control")
        : "/var/lib/brarevel-agent/job-control";

    /// <summary>
    /// A blank configured directory means the default one.
    /// </summary>
    public static string ResolveDirectory(string? configuredDirectory)
        => string.IsNullOrWhiteSpace(configuredDirectory)
            ? DefaultDirectory
            : Path.GetFullPath(configuredDirectory.Trim());

    public static string GetAbandonRequestPath(string directory, string? jobId)
        => Path.Combine(directory, $"abandon-{jobId}.json");

    public static string GetClearCacheRequestPath(string directory)
        => Path.Combine(directory, "clear-cache.json");

    public static string GetResetRotationRequestPath(string directory)
        => Path.Combine(directory, "reset-rotation.json");

    public static string GetProfileControlRequestPath(string directory, string? profileId)
        => Path.Combine(directory, $"profile-control-{profileId}.json");

    public static string GetApplyAgentSettingsRequestPath(string directory)
        => Path.Combine(directory, "apply-agent-settings.json");
}
