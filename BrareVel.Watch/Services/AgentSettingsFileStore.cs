/*
 * Reads and writes an agent settings JSON file. Load pulls each value from a section/key path,
 * falls back to defaults when a value is missing, and clamps the result through Sanitize; a
 * missing or unparsable file yields a default-filled snapshot carrying an error instead of
 * throwing. BuildFileContents merges sanitized values into the existing JSON object, so keys it
 * does not write, such as BrowserProvider, survive, and it returns indented text for
 * WriteAtomicAsync to store. The read helpers (Traverse, GetInt, GetBool, GetString) and the write
 * helpers (EnsureParent, SetValue) must use identical section/key paths, or a saved value will not
 * load back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrareVel.Application.Configuration;

namespace BrareVel.Watch.Services;

public static class AgentSettingsFileStore
{
    /// <summary>
    /// Used only by BuildFileContents, to produce indented output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static AgentSettingsSnapshot Load(string path)
    {
        // Any exception from reading or parsing lands in the catch below, so Load itself reports
        // failures through the snapshot rather than throwing them.
        try
        {
            // A missing file reports ConfigExists false, which lets callers tell it apart from a
            // file that exists but failed to parse.
            if (!File.Exists(path))
            {
                return new AgentSettingsSnapshot(
                    path,
                    ConfigExists: false,
                    IsReadable: false,
                    Error: "Agent config file was not found.",
                    BrowserProvider: "adspower",
                    Values: AgentSettingsValues.Default);
            }

            // A root that parses to an array, a scalar or JSON null becomes an empty object, so
            // every value takes its default while the snapshot still reports readable; an empty or
            // malformed file throws and goes to the catch.
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
            // A BrowserProvider that is present but not a string makes GetValue<string> throw, so
            // the whole load ends in the catch with defaults.
            var browserProvider = GetString(root, "BrowserProvider");
            if (string.IsNullOrWhiteSpace(browserProvider))
            {
                browserProvider = "adspower";
            }

            // Each field falls back to its Default when its key is absent, then Sanitize clamps
            // it; for example, MaxConcurrentJobs 12 in the file becomes 8. Missing presets arrive
            // as empty strings and are passed to the normalizers.
            var values = Sanitize(new AgentSettingsValues(
                MaxConcurrentJobs: GetInt(root, AgentSettingsValues.Default.MaxConcurrentJobs, "Agent", "MaxConcurrentJobs"),
                FacebookGroupMemberCountMaxConcurrentJobs: GetInt(root, AgentSettingsValues.Default.FacebookGroupMemberCountMaxConcurrentJobs, "Agent", "FacebookGroupMemberCountMaxConcurrentJobs"),
                LongPollTimeoutSeconds: GetInt(root, AgentSettingsValues.Default.LongPollTimeoutSeconds, "Agent", "LongPollTimeoutSeconds"),
                PauseJobIntakeWhenBrowserProviderUnavailable: GetBool(root, AgentSettingsValues.Default.PauseJobIntakeWhenBrowserProviderUnavailable, "Agent", "PauseJobIntakeWhenBrowserProviderUnavailable"),
                BrowserProviderHealthProbeIntervalSeconds: GetInt(root, AgentSettingsValues.Default.BrowserProviderHealthProbeIntervalSeconds, "Agent", "BrowserProviderHealthProbeIntervalSeconds"),
                BrowserProviderHealthProbeTimeoutSeconds: GetInt(root, AgentSettingsValues.Default.BrowserProviderHealthProbeTimeoutSeconds, "Agent", "BrowserProviderHealthProbeTimeoutSeconds"),
                LocalJobWaitTimeoutMinutes: GetInt(root, AgentSettingsValues.Default.LocalJobWaitTimeoutMinutes, "Agent", "LocalJobWaitTimeoutMinutes"),
                LocalJobWatchdogGraceMinutes: GetInt(root, AgentSettingsValues.Default.LocalJobWatchdogGraceMinutes, "Agent", "LocalJobWatchdogGraceMinutes"),
                AdsPowerMaxConcurrentApiCalls: GetInt(root, AgentSettingsValues.Default.AdsPowerMaxConcurrentApiCalls, "AdsPower", "MaxConcurrentApiCalls"),
                AdsPowerMinRequestIntervalMs: GetInt(root, AgentSettingsValues.Default.AdsPowerMinRequestIntervalMs, "AdsPower", "MinRequestIntervalMs"),
                AdsPowerPaginationRequestDelayMs: GetInt(root, AgentSettingsValues.Default.AdsPowerPaginationRequestDelayMs, "AdsPower", "PaginationRequestDelayMs"),
                AdsPowerProfileListCacheTtlSeconds: GetInt(root, AgentSettingsValues.Default.AdsPowerProfileListCacheTtlSeconds, "AdsPower", "ProfileListCacheTtlSeconds"),
                AdsPowerProfileListStaleOnFailureSeconds: GetInt(root, AgentSettingsValues.Default.AdsPowerProfileListStaleOnFailureSeconds, "AdsPower", "ProfileListStaleOnFailureSeconds"),
                NovaSpeedPreset: GetString(root, "RuntimeTuning", "NovaSpeedPreset"),
                KamikazSpeedPreset: GetString(root, "RuntimeTuning", "KamikazSpeedPreset")));

            // The provider is trimmed and lowercased, so " AdsPower " is stored as "adspower".
            return new AgentSettingsSnapshot(path, ConfigExists: true, IsReadable: true, Error: null, browserProvider.Trim().ToLowerInvariant(), values);
        }
        catch (Exception ex)
        {
            // ConfigExists is checked again here, so a present but broken file shows exists true
            // and readable false.
            return new AgentSettingsSnapshot(
                path,
                ConfigExists: File.Exists(path),
                IsReadable: false,
                Error: ex.Message,
                BrowserProvider: "adspower",
                Values: AgentSettingsValues.Default);
        }
    }

    /// <summary>
    /// Clamps each integer to a fixed inclusive range and leaves the bool untouched; for example,
    /// LongPollTimeoutSeconds 0 becomes 5 and 60 becomes 30. Presets are delegated to
    /// RuntimeTuningOptions.
    /// </summary>
    public static AgentSettingsValues Sanitize(AgentSettingsValues values)
    {
        return values with
        {
            MaxConcurrentJobs = Math.Clamp(values.MaxConcurrentJobs, 5, 8),
            FacebookGroupMemberCountMaxConcurrentJobs = Math.Clamp(values.FacebookGroupMemberCountMaxConcurrentJobs, 1, 3),
            LongPollTimeoutSeconds = Math.Clamp(values.LongPollTimeoutSeconds, 5, 30),
            BrowserProviderHealthProbeIntervalSeconds = Math.Clamp(values.BrowserProviderHealthProbeIntervalSeconds, 15, 900),
            BrowserProviderHealthProbeTimeoutSeconds = Math.Clamp(values.BrowserProviderHealthProbeTimeoutSeconds, 15, 300),
            LocalJobWaitTimeoutMinutes = Math.Clamp(values.LocalJobWaitTimeoutMinutes, 10, 1440),
            LocalJobWatchdogGraceMinutes = Math.Clamp(values.LocalJobWatchdogGraceMinutes, 5, 240),
            AdsPowerMaxConcurrentApiCalls = Math.Clamp(values.AdsPowerMaxConcurrentApiCalls, 1, 5),
            AdsPowerMinRequestIntervalMs = Math.Clamp(values.AdsPowerMinRequestIntervalMs, 0, 5000),
            AdsPowerPaginationRequestDelayMs = Math.Clamp(values.AdsPowerPaginationRequestDelayMs, 0, 10000),
            AdsPowerProfileListCacheTtlSeconds = Math.Clamp(values.AdsPowerProfileListCacheTtlSeconds, 0, 3600),
            AdsPowerProfileListStaleOnFailureSeconds = Math.Clamp(values.AdsPowerProfileListStaleOnFailureSeconds, 0, 7200),
            NovaSpeedPreset = RuntimeTuningOptions.NormalizeNovaSpeedPreset(values.NovaSpeedPreset),
            KamikazSpeedPreset = RuntimeTuningOptions.NormalizeKamikazSpeedPreset(values.KamikazSpeedPreset)
        };
    }

    /// <summary>
    /// Unlike Load, nothing here catches, so an unreadable or malformed existing file throws to the
    /// caller. A file whose root is not an object is replaced wholesale, and its other content is
    /// lost.
    /// </summary>
    public static string BuildFileContents(string path, AgentSettingsValues values)
    {
        var sanitized = Sanitize(values);
        JsonObject root;

        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject current)
        {
            root = current;
        }
        else
        {
            root = new JsonObject();
        }

        // Each call creates its section if needed; the paths must match the ones Load reads.
        SetValue(root, sanitized.MaxConcurrentJobs, "Agent", "MaxConcurrentJobs");
        SetValue(root, sanitized.FacebookGroupMemberCountMaxConcurrentJobs, "Agent", "FacebookGroupMemberCountMaxConcurrentJobs");
        SetValue(root, sanitized.LongPollTimeoutSeconds, "Agent", "LongPollTimeoutSeconds");
        SetValue(root, sanitized.PauseJobIntakeWhenBrowserProviderUnavailable, "Agent", "PauseJobIntakeWhenBrowserProviderUnavailable");
        SetValue(root, sanitized.BrowserProviderHealthProbeIntervalSeconds, "Agent", "BrowserProviderHealthProbeIntervalSeconds");
        SetValue(root, sanitized.BrowserProviderHealthProbeTimeoutSeconds, "Agent", "BrowserProviderHealthProbeTimeoutSeconds");
        SetValue(root, sanitized.LocalJobWaitTimeoutMinutes, "Agent", "LocalJobWaitTimeoutMinutes");
        SetValue(root, sanitized.LocalJobWatchdogGraceMinutes, "Agent", "LocalJobWatchdogGraceMinutes");
        SetValue(root, sanitized.AdsPowerMaxConcurrentApiCalls, "AdsPower", "MaxConcurrentApiCalls");
        SetValue(root, sanitized.AdsPowerMinRequestIntervalMs, "AdsPower", "MinRequestIntervalMs");
        SetValue(root, sanitized.AdsPowerPaginationRequestDelayMs, "AdsPower", "PaginationRequestDelayMs");
        SetValue(root, sanitized.AdsPowerProfileListCacheTtlSeconds, "AdsPower", "ProfileListCacheTtlSeconds");
        SetValue(root, sanitized.AdsPowerProfileListStaleOnFailureSeconds, "AdsPower", "ProfileListStaleOnFailureSeconds");
        SetValue(root, sanitized.NovaSpeedPreset, "RuntimeTuning", "NovaSpeedPreset");
        SetValue(root, sanitized.KamikazSpeedPreset, "RuntimeTuning", "KamikazSpeedPreset");

        return root.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// The temp file sits beside the target, and the move replaces the target only after the full
    /// text has been written, so a failed write leaves the old file in place.
    /// </summary>
    public static async Task WriteAtomicAsync(string path, string json, CancellationToken ct = default)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Creates the target folder on first save.
            Directory.CreateDirectory(directory);
        }

        // For a bare file name the directory is empty, so the temp file lands in the current
        // directory; only a null directory, as for a root path, uses the system temp folder. The
        // 32-digit GUID keeps concurrent writers from sharing a temp name.
        var tempPath = Path.Combine(
            directory ?? Path.GetTempPath(),
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");

        try
        {
            await File.WriteAllTextAsync(tempPath, json, ct);
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // Runs on any failure, cancellation included, then rethrows the original exception.
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Three overloads let each value convert to the matching JSON node type; the last path segment
    /// is the key and the earlier ones are sections.
    /// </summary>
    private static void SetValue(JsonObject root, string value, params string[] path)
    {
        var parent = EnsureParent(root, path);
        parent[path[^1]] = value;
    }

    private static void SetValue(JsonObject root, int value, params string[] path)
    {
        var parent = EnsureParent(root, path);
        parent[path[^1]] = value;
    }

    private static void SetValue(JsonObject root, bool value, params string[] path)
    {
        var parent = EnsureParent(root, path);
        parent[path[^1]] = value;
    }

    /// <summary>
    /// Walks every segment except the last; a section name holding a non-object value, such as
    /// "Agent": 5, is overwritten with an empty object, and that value is lost.
    /// </summary>
    private static JsonObject EnsureParent(JsonObject root, IReadOnlyList<string> path)
    {
        var current = root;
        for (var index = 0; index < path.Count - 1; index++)
        {
            var key = path[index];
            if (current[key] is not JsonObject child)
            {
                child = new JsonObject();
                current[key] = child;
            }

            current = child;
        }

        return current;
    }

    private static string GetString(JsonObject root, params string[] path)
    {
        // Missing or JSON-null values become the empty string; a non-string node throws.
        return Traverse(root, path)?.GetValue<string>() ?? string.Empty;
    }

    /// <summary>
    /// Uses the node as a JSON number when possible, otherwise reparses its raw text with quotes
    /// trimmed; "\"7\"" yields 7, while 7.5 or a number beyond int range falls back.
    /// </summary>
    private static int GetInt(JsonObject root, int fallback, params string[] path)
    {
        var node = Traverse(root, path);
        if (node is null)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<int>();
        }
        catch
        {
            // ToJsonString wraps strings in quotes, which the Trim removes before parsing.
            return int.TryParse(node.ToJsonString().Trim('"'), out var parsed) ? parsed : fallback;
        }
    }

    /// <summary>
    /// Same fallback scheme as GetInt; bool.TryParse ignores case, so "\"True\"" reads as true and
    /// "\"yes\"" falls back.
    /// </summary>
    private static bool GetBool(JsonObject root, bool fallback, params string[] path)
    {
        var node = Traverse(root, path);
        if (node is null)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<bool>();
        }
        catch
        {
            return bool.TryParse(node.ToJsonString().Trim('"'), out var parsed) ? parsed : fallback;
        }
    }

    /// <summary>
    /// Returns null when a key is missing, a value is JSON null, or an intermediate value is not an
    /// object, so callers need only a single null check.
    /// </summary>
    private static JsonNode? Traverse(JsonObject root, IReadOnlyList<string> path)
    {
        JsonNode? current = root;
        foreach (var key in path)
        {
            if (current is not JsonObject objectNode)
            {
                return null;
            }

            current = objectNode[key];
            if (current is null)
            {
                return null;
            }
        }

        return current;
    }

    /// <summary>
    /// Swallows its own errors so that cleanup never hides the exception WriteAtomicAsync rethrows.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Immutable, so Sanitize returns an adjusted copy through a with-expression.
    /// </summary>
    public sealed record AgentSettingsValues(
        int MaxConcurrentJobs,
        int FacebookGroupMemberCountMaxConcurrentJobs,
        int LongPollTimeoutSeconds,
        bool PauseJobIntakeWhenBrowserProviderUnavailable,
        int BrowserProviderHealthProbeIntervalSeconds,
        int BrowserProviderHealthProbeTimeoutSeconds,
        int LocalJobWaitTimeoutMinutes,
        int LocalJobWatchdogGraceMinutes,
        int AdsPowerMaxConcurrentApiCalls,
        int AdsPowerMinRequestIntervalMs,
        int AdsPowerPaginationRequestDelayMs,
        int AdsPowerProfileListCacheTtlSeconds,
        int AdsPowerProfileListStaleOnFailureSeconds,
        string NovaSpeedPreset,
        string KamikazSpeedPreset)
    {
        /// <summary>
        /// Every integer default lies inside its Sanitize range, so sanitizing Default leaves those
        /// numbers unchanged.
        /// </summary>
        public static AgentSettingsValues Default { get; } = new(
            MaxConcurrentJobs: 5,
            FacebookGroupMemberCountMaxConcurrentJobs: 1,
            LongPollTimeoutSeconds: 30,
            PauseJobIntakeWhenBrowserProviderUnavailable: true,
            BrowserProviderHealthProbeIntervalSeconds: 60,
            BrowserProviderHealthProbeTimeoutSeconds: 120,
            LocalJobWaitTimeoutMinutes: 120,
            LocalJobWatchdogGraceMinutes: 30,
            AdsPowerMaxConcurrentApiCalls: 1,
            AdsPowerMinRequestIntervalMs: 2000,
            AdsPowerPaginationRequestDelayMs: 5000,
            AdsPowerProfileListCacheTtlSeconds: 300,
            AdsPowerProfileListStaleOnFailureSeconds: 1800,
            NovaSpeedPreset: "balanced",
            KamikazSpeedPreset: "fast");
    }

    /// <summary>
    /// On a successful load BrowserProvider is already trimmed and lowercased; on failure it is
    /// "adspower".
    /// </summary>
    public sealed record AgentSettingsSnapshot(
        string ConfigPath,
        bool ConfigExists,
        bool IsReadable,
        string? Error,
        string BrowserProvider,
        AgentSettingsValues Values)
    {
        /// <summary>
        /// True for "adspower" or "ixbrowser" in any letter case; any other provider yields false.
        /// </summary>
        public bool IsAdsPowerProvider =>
            string.Equals(BrowserProvider, "adspower", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(BrowserProvider, "ixbrowser", StringComparison.OrdinalIgnoreCase);
    }
}
