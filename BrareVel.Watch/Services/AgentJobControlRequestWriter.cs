/*
 * Queues control actions for the local agent by writing a JSON request file into the agent's
 * job-control directory. Each public method validates and trims its input, fills an
 * AgentJobControlRequest stamped "watcher" with the current UTC time, and passes WriteRequestAsync
 * a function that maps the directory to the request's final file path. WriteRequestAsync finds
 * that directory through the agent config, writes to a uniquely named temp file, then moves it
 * over the final path. Directory, I/O, serialization and cancellation failures come back as a
 * Result with Success false and a message, not as exceptions.
 */
using System.Text.Json;
using BrareVel.Application.DTOs;
using BrareVel.Application.Services;

namespace BrareVel.Watch.Services;

/// <summary>
/// Persists one-off control requests for the local BrareVel Agent.
/// Written atomically so the agent never sees a partially-written JSON file.
/// </summary>
public static class AgentJobControlRequestWriter
{
    /// <summary>
    /// Web defaults give camelCase property names in the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// RequestPath is filled only on success, with the final file path.
    /// </summary>
    public record Result(bool Success, string Message, string? RequestPath = null);

    public static async Task<Result> RequestAbandonAsync(
        string jobId,
        string? reason,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(jobId))
            return new Result(false, "Job id is required.");

        var normalizedJobId = jobId.Trim();
        var request = new AgentJobControlRequest
        {
            Action = "abandon",
            JobId = normalizedJobId,
            RequestedBy = "watcher",
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            RequestedAtUtc = DateTime.UtcNow
        };

        // The lambda reads request.JobId, so the path comes from the trimmed id; if it names a
        // file that already exists, the new request replaces it.
        return await WriteRequestAsync(
            request,
            directory => AgentJobControlPaths.GetAbandonRequestPath(directory, request.JobId),
            $"Abandon requested for job {normalizedJobId}.",
            $"Could not queue abandon request for job {normalizedJobId}",
            ct);
    }

    public static async Task<Result> RequestClearCacheAsync(CancellationToken ct = default)
    {
        var request = new AgentJobControlRequest
        {
            Action = "clear-cache",
            RequestedBy = "watcher",
            Reason = "Queued from watcher UI.",
            RequestedAtUtc = DateTime.UtcNow
        };

        // Clear-cache and reset-rotation paths depend only on the directory, so the method group
        // is passed directly.
        return await WriteRequestAsync(
            request,
            AgentJobControlPaths.GetClearCacheRequestPath,
            "Clear cache action queued. Processing may take a few moments.",
            "Could not queue clear cache action",
            ct);
    }

    public static async Task<Result> RequestResetRotationAsync(CancellationToken ct = default)
    {
        var request = new AgentJobControlRequest
        {
            Action = "reset-rotation",
            RequestedBy = "watcher",
            Reason = "Queued from watcher UI.",
            RequestedAtUtc = DateTime.UtcNow
        };

        return await WriteRequestAsync(
            request,
            AgentJobControlPaths.GetResetRotationRequestPath,
            "Reset rotation action queued. Processing may take a few moments.",
            "Could not queue reset rotation action",
            ct);
    }

    public static async Task<Result> RequestProfileControlAsync(
        string profileId,
        string profileAction,
        string? operatorNote,
        CancellationToken ct = default)
    {
        // Both values are trimmed before use; OperatorNote is stored as given, which may be null
        // or blank.
        if (string.IsNullOrWhiteSpace(profileId) || string.IsNullOrWhiteSpace(profileAction))
            return new Result(false, "Profile id and action are required.");

        var request = new AgentJobControlRequest
        {
            Action = "profile-control",
            ProfileId = profileId.Trim(),
            ProfileAction = profileAction.Trim(),
            OperatorNote = operatorNote,
            RequestedBy = "watcher",
            Reason = "Queued from Profiles page.",
            RequestedAtUtc = DateTime.UtcNow
        };

        return await WriteRequestAsync(
            request,
            directory => AgentJobControlPaths.GetProfileControlRequestPath(directory, request.ProfileId),
            $"Profile action {request.ProfileAction} queued for {request.ProfileId}.",
            "Could not queue profile action",
            ct);
    }

    public static async Task<Result> RequestApplyAgentSettingsAsync(
        string agentSettingsJson,
        string? targetConfigPath,
        bool restartAfterApply,
        CancellationToken ct = default)
    {
        // Only blank input is rejected; the JSON is not parsed here and travels as a string inside
        // the request.
        if (string.IsNullOrWhiteSpace(agentSettingsJson))
            return new Result(false, "Agent settings payload is empty.");

        var request = new AgentJobControlRequest
        {
            Action = "apply-agent-settings",
            RequestedBy = "watcher",
            Reason = restartAfterApply
                ? "Queued from watcher UI with restart."
                : "Queued from watcher UI.",
            AgentSettingsJson = agentSettingsJson,
            AgentSettingsTargetPath = string.IsNullOrWhiteSpace(targetConfigPath) ? null : targetConfigPath.Trim(),
            RestartAfterApply = restartAfterApply,
            RequestedAtUtc = DateTime.UtcNow
        };

        return await WriteRequestAsync(
            request,
            AgentJobControlPaths.GetApplyAgentSettingsRequestPath,
            restartAfterApply
                ? "Settings save and restart queued. Processing may take a few moments."
                : "Settings save queued. Processing may take a few moments.",
            "Could not queue agent settings apply",
            ct);
    }

    private static async Task<Result> WriteRequestAsync(
        AgentJobControlRequest request,
        Func<string, string> resolveFinalPath,
        string successMessage,
        string failurePrefix,
        CancellationToken ct)
    {
        // The directory is resolved again on every write. An unreadable agent config leaves
        // JobControlDirectory as "", and ResolveDirectory decides the location from that value.
        var configPath = ResolveAgentConfigPath();
        var snapshot = AgentConfigProbe.Read(configPath);
        var directory = AgentJobControlPaths.ResolveDirectory(snapshot.JobControlDirectory);

        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception ex)
        {
            return new Result(false, $"Could not create the agent control directory '{directory}': {ex.Message}");
        }

        var finalPath = resolveFinalPath(directory);
        // The temp file sits in the same directory, so the later Move is a rename within one
        // folder. For a final file "req.json" the name is ".req.json.<32 hex digits>.tmp", which
        // differs from the final name.
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(finalPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // CreateNew throws if the temp file already exists instead of truncating it, and
            // FileShare.None blocks other opens during the write. The stream is closed when this
            // block ends, before the Move, which would fail on an open file under Windows.
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, request, JsonOptions, ct);
                await stream.FlushAsync(ct);
            }

            // overwrite: true lets a newer request replace one still pending at the same path.
            File.Move(tempPath, finalPath, overwrite: true);
            return new Result(true, successMessage, finalPath);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TryDelete(tempPath);
            return new Result(false, "Control request was cancelled before it could be written.");
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            return new Result(false, $"{failurePrefix}: {ex.Message}");
        }
    }

    /// <summary>
    /// Errors are swallowed here so the caller still returns the original failure message.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }

    /// <summary>
    /// A trimmed AgentConfigPath from WatchConfig wins; a missing config, missing value or blank
    /// value falls back to DefaultPath.
    /// </summary>
    private static string ResolveAgentConfigPath()
    {
        var configured = WatchConfig.TryLoad()?.AgentConfigPath?.Trim();
        if (!string.IsNullOrWhiteSpace(configured))
            return configured!;

        return AgentConfigProbe.DefaultPath;
    }
}
