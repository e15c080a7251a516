/*
 * Persists the watch tool's settings as indented JSON in two copies: a per-user file under local
 * application data and a shared one under common application data. TryLoad reads the per-user copy
 * first and falls back to the shared one. Each loaded config passes through repairs of its API
 * base and config paths, plus, on Linux, of one log directory. When a repair changed something or
 * either copy is missing, Save writes the result to both paths, so the copies converge. Read and
 * write failures are swallowed, so an unreadable file is skipped rather than thrown.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrareVel.Watch;

public sealed class WatchConfig
{
    /// <summary>
    /// Also the value the repair methods put back when ApiBase points at a wrong endpoint.
    /// </summary>
    private const string DefaultApiBase = "http://localhost:47800";

    [JsonPropertyName("apiBase")]     public string ApiBase     { get; set; } = DefaultApiBase;
    [JsonPropertyName("apiKey")]      public string ApiKey      { get; set; } = "";
    /// <summary>
    /// The default depends on the operating system; RepairConfigPaths restores it when the stored
    /// path is blank or, on Windows, is the Unix-style /etc default.
    /// </summary>
    [JsonPropertyName("apiConfigPath")] public string ApiConfigPath { get; set; } = DefaultApiConfigPath();
    [JsonPropertyName("agentKey")]    public string AgentKey    { get; set; } = "";
    [JsonPropertyName("agentConfigPath")] public string AgentConfigPath { get; set; } = DefaultAgentConfigPath();
    [JsonPropertyName("adsPowerApiBase")] public string AdsPowerApiBase { get; set; } = "http://local.adspower.net:50325";
    [JsonPropertyName("adsPowerApiKey")]  public string AdsPowerApiKey  { get; set; } = "";
    [JsonPropertyName("goLoginExecutionMode")] public string GoLoginExecutionMode { get; set; } = "local-api";
    [JsonPropertyName("goLoginApiKey")] public string GoLoginApiKey { get; set; } = "";
    [JsonPropertyName("ixBrowserApiBase")] public string IXBrowserApiBase { get; set; } = "";
    [JsonPropertyName("ixBrowserApiKey")] public string IXBrowserApiKey { get; set; } = "";
    /// <summary>
    /// Computed when an instance is created by probing which log directories exist, so a new config
    /// records whichever one is present at that moment.
    /// </summary>
    [JsonPropertyName("logDirectory")] public string LogDirectory { get; set; } = DefaultLogDirectory();
    [JsonPropertyName("lastRepair")]  public DateTime? LastRepair  { get; set; }

    public static string ConfigDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrareVel", "Watch");
    public static string ConfigFilePath { get; } = Path.Combine(ConfigDirectory, "watch-config.json");
    public static string SharedConfigDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BrareVel", "Watch");
    public static string SharedConfigFilePath { get; } = Path.Combine(
        SharedConfigDirectory, "watch-config.json");
    public static string CacheDirectory { get; } = Path.Combine(
        ConfigDirectory, "cache");
    /// <summary>
    /// Static initializers run before any instance is built, so this list is ready whenever
    /// DefaultLogDirectory reads it for a new instance.
    /// </summary>
    public static IReadOnlyList<string> CandidateLogDirectories { get; } = BuildCandidateLogDirectories();

    /// <summary>
    /// Never returns null: when neither file can be read, a config with all defaults is written to
    /// both paths and returned.
    /// </summary>
    public static WatchConfig Load()
    {
        var loaded = TryLoad();
        if (loaded is not null) return loaded;
        var created = new WatchConfig();
        Save(created);
        return created;
    }

    public static WatchConfig? TryLoad()
    {
        foreach (var configFile in GetConfigFileCandidates())
        {
            try
            {
                if (!File.Exists(configFile))
                {
                    continue;
                }

                // A file holding the JSON literal null becomes a default config; malformed JSON
                // throws, and the empty catch moves on to the next candidate.
                var config = JsonSerializer.Deserialize<WatchConfig>(
                    File.ReadAllText(configFile)) ?? new WatchConfig();
                // Each repair call sits on the left of ||, so none is short-circuited, and changed
                // ends up true if any of them altered the config.
                var changed = RepairKnownEndpointMixup(config);
                changed = RepairKnownApiBasePortMixup(config) || changed;
                changed = RepairConfigPaths(config) || changed;
                // Example on a fresh Linux host with none of the candidate directories:
                // DefaultLogDirectory falls back to /opt/brarevel-agent/logs and Load saves that,
                // then the next load rewrites it here to /var/log/brarevel-agent and saves again.
                if (OperatingSystem.IsLinux()
                    && string.Equals(config.LogDirectory, "/opt/brarevel-agent/logs", StringComparison.OrdinalIgnoreCase))
                {
                    config.LogDirectory = "/var/log/brarevel-agent";
                    changed = true;
                }

                // A missing copy is recreated from the one that was read, even when nothing was
                // repaired.
                if (changed || !File.Exists(ConfigFilePath) || !File.Exists(SharedConfigFilePath))
                {
                    Save(config);
                }

                return config;
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Both copies get identical JSON; a write that fails, such as one lacking permission for the
    /// shared directory, is ignored, and the other copy is still attempted.
    /// </summary>
    public static void Save(WatchConfig config)
    {
        var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });

        WriteConfig(ConfigFilePath, json);
        WriteConfig(SharedConfigFilePath, json);
    }

    private static string DefaultLogDirectory()
    {
        // On Windows the agent log folder is preferred, then the API log folder; the agent folder
        // is returned even when neither exists.
        if (OperatingSystem.IsWindows())
        {
            var windowsBase = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var windowsDir = Path.Combine(windowsBase, "BrareVel", "Agent", "logs");
            if (Directory.Exists(windowsDir)) return windowsDir;
            var windowsApiDir = Path.Combine(windowsBase, "BrareVel", "Api", "logs");
            return Directory.Exists(windowsApiDir) ? windowsApiDir : windowsDir;
        }

        // Elsewhere the first existing candidate wins, in list order.
        foreach (var candidate in CandidateLogDirectories)
        {
            if (Directory.Exists(candidate)) return candidate;
        }

        // With no candidate present, the macOS path is used only if it exists; otherwise the Linux
        // /opt path is returned.
        const string linuxDir  = "/opt/brarevel-agent/logs";
        const string macosDir  = "/Library/Application Support/BrareVel/Agent/logs";
        return Directory.Exists(macosDir) ? macosDir : linuxDir;
    }

    private static IReadOnlyList<string> BuildCandidateLogDirectories()
    {
        if (OperatingSystem.IsWindows())
        {
            var commonBase = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return
            [
                Path.Combine(commonBase, "BrareVel", "Agent", "logs"),
                Path.Combine(commonBase, "BrareVel", "Api", "logs")
            ];
        }

        return
        [
            "/var/log/brarevel-agent",
            "/opt/brarevel-agent/logs",
            "/opt/brarevel-agent/log"
        ];
    }

    /// <summary>
    /// Windows uses common application data; every other system gets the fixed /etc path.
    /// </summary>
    private static string DefaultApiConfigPath()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrareVel", "Api", "appsettings.json");
        }

        return "/etc/brarevel-api/appsettings.json";
    }

    private static string DefaultAgentConfigPath()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrareVel", "Agent", "appsettings.json");
        }

        return "/etc/brarevel-agent/appsettings.json";
    }

    /// <summary>
    /// Example: an ApiBase equal to the AdsPowerApiBase default matches on its port 50325 and is
    /// reset to DefaultApiBase; a blank or non-absolute value is left alone.
    /// </summary>
    private static bool RepairKnownEndpointMixup(WatchConfig config)
    {
        if (!LooksLikeAdsPowerBase(config.ApiBase))
        {
            return false;
        }

        config.ApiBase = DefaultApiBase;
        return true;
    }

    /// <summary>
    /// Only the port is checked, so any absolute URL on port 47880 is reset whatever its host or
    /// scheme; unparsable values are kept.
    /// </summary>
    private static bool RepairKnownApiBasePortMixup(WatchConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.ApiBase)
            || !Uri.TryCreate(config.ApiBase, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Port != 47880)
        {
            return false;
        }

        config.ApiBase = DefaultApiBase;
        return true;
    }

    private static bool LooksLikeAdsPowerBase(string apiBase)
    {
        if (string.IsNullOrWhiteSpace(apiBase)
            || !Uri.TryCreate(apiBase, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Port == 50325
            || uri.Host.Contains("adspower", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both paths are reset to the OS default when blank, and on Windows also when they hold the
    /// Unix /etc default; any other custom path is kept.
    /// </summary>
    private static bool RepairConfigPaths(WatchConfig config)
    {
        var changed = false;
        var defaultApiConfigPath = DefaultApiConfigPath();

        if ((OperatingSystem.IsWindows()
                && string.Equals(config.ApiConfigPath, "/etc/brarevel-api/appsettings.json", StringComparison.OrdinalIgnoreCase))
            || string.IsNullOrWhiteSpace(config.ApiConfigPath))
        {
            config.ApiConfigPath = defaultApiConfigPath;
            changed = true;
        }

        var defaultAgentConfigPath = DefaultAgentConfigPath();

        if (OperatingSystem.IsWindows()
            && string.Equals(config.AgentConfigPath, "/etc/brarevel-agent/appsettings.json", StringComparison.OrdinalIgnoreCase))
        {
            config.AgentConfigPath = defaultAgentConfigPath;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(config.AgentConfigPath))
        {
            config.AgentConfigPath = defaultAgentConfigPath;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// This order sets precedence: the per-user file shadows the shared one.
    /// </summary>
    private static IEnumerable<string> GetConfigFileCandidates()
    {
        yield return ConfigFilePath;
        yield return SharedConfigFilePath;
    }

    /// <summary>
    /// Exceptions are swallowed, so Save gives its caller no sign of failure.
    /// </summary>
    private static void WriteConfig(string path, string json)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The file holds API and agent keys, so on Unix only its owner may read it; the mode is
            // set before the keys are written.
            if (!OperatingSystem.IsWindows())
            {
                // Appending empty text creates the file if it is absent without altering existing
                // content, which lets the mode be applied before the JSON is written.
                File.AppendAllText(path, "");
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            File.WriteAllText(path, json);
        }
        catch
        {
        }
    }
}
