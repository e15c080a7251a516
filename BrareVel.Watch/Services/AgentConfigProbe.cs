/*
 * Reads the agent's JSON settings file into an AgentConfigSnapshot, reducing the agent key and
 * browser API key to presence flags. Read checks that the file exists, parses it, picks the
 * GoLogin or AdsPower section from BrowserProvider, and pulls every value through GetString, which
 * walks a property path and yields "" at the first missing step. Any exception becomes a Missing
 * snapshot carrying the exception message. ReadAgentKey works separately and returns the raw key
 * from the default path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrareVel.Watch.Services;

public sealed record AgentConfigSnapshot(
    string Path,
    bool IsReadable,
    string? Error,
    string BrowserProvider,
    string SaasBaseUrl,
    bool HasAgentKey,
    string BrowserApiBase,
    bool HasBrowserApiKey,
    string JobControlDirectory)
{
    /// <summary>
    /// Builds the unreadable case: IsReadable false, provider "unknown", empty strings and false
    /// flags, so callers always get a record of the same shape.
    /// </summary>
    public static AgentConfigSnapshot Missing(string path, string error) => new(
        path,
        false,
        error,
        "unknown",
        "",
        false,
        "",
        false,
        "");
}

/// <summary>
/// Reads the agent's appsettings.json off disk and returns a safe
/// snapshot. The snapshot never holds actual key material — only booleans
/// that say "a key is present."
///
/// We deliberately keep this tolerant: if any field is missing or the
/// JSON has surprising shape we fall back to defaults rather than
/// crashing the Watcher.
/// </summary>
public static class AgentConfigProbe
{
    // Agent appsettings.json lives under CommonApplicationData\BrareVel\Agent
    // on Windows. Not Program Files, not the Watcher's install directory.
    public static string DefaultPath { get; } = OperatingSystem.IsWindows()
        ? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BrareVel", "Agent", "appsettings.json")
        : "/etc/brarevel-agent/appsettings.json";

    public static AgentConfigSnapshot ReadDefault() => Read(DefaultPath);

    public static AgentConfigSnapshot Read(string path)
    {
        try
        {
            if (!File.Exists(path))
                return AgentConfigSnapshot.Missing(path, "Agent config file was not found.");

            var raw = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            var provider = GetString(root, "BrowserProvider");
            if (string.IsNullOrWhiteSpace(provider))
                provider = "adspower";
            // Only "gologin" selects the GoLogin section; "ixbrowser" reads AdsPower:ApiBase and
            // AdsPower:ApiKey while NormalizeProvider still reports it as "ixbrowser".
            var providerSection = string.Equals(provider, "gologin", StringComparison.OrdinalIgnoreCase)
                ? "GoLogin"
                : "AdsPower";

            var saasBaseUrl = GetString(root, "Agent", "SaasBaseUrl");
            var agentKey = GetString(root, "Agent", "AgentKey");
            var jobControlDir = GetString(root, "Agent", "JobControlDirectory");
            var browserApiBase = GetString(root, providerSection, "ApiBase");
            var browserApiKey = GetString(root, providerSection, "ApiKey");

            return new AgentConfigSnapshot(
                path,
                IsReadable: true,
                Error: null,
                BrowserProvider: NormalizeProvider(provider),
                SaasBaseUrl: saasBaseUrl,
                HasAgentKey: !string.IsNullOrWhiteSpace(agentKey),
                BrowserApiBase: browserApiBase,
                HasBrowserApiKey: !string.IsNullOrWhiteSpace(browserApiKey),
                JobControlDirectory: jobControlDir);
        }
        catch (Exception ex)
        {
            return AgentConfigSnapshot.Missing(path, ex.Message);
        }
    }

    /// <summary>
    /// Always uses DefaultPath, not the WatchConfig override the request writer honours. Returns
    /// null only when the file is absent or parsing fails; a file without Agent:AgentKey gives "".
    /// </summary>
    public static string? ReadAgentKey()
    {
        try
        {
            if (!File.Exists(DefaultPath))
                return null;

            using var doc = JsonDocument.Parse(File.ReadAllText(DefaultPath));
            return GetString(doc.RootElement, "Agent", "AgentKey");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive, so "GoLogin" becomes "gologin"; any unrecognised value maps to "adspower".
    /// </summary>
    private static string NormalizeProvider(string provider)
        => string.Equals(provider, "gologin", StringComparison.OrdinalIgnoreCase) ? "gologin" :
           string.Equals(provider, "ixbrowser", StringComparison.OrdinalIgnoreCase) ? "ixbrowser" :
           "adspower";

    /// <summary>
    /// Example: with {"Agent":{"AgentKey":"k"}}, the path "Agent","AgentKey" gives "k"; if Agent is
    /// missing or is an array, the result is "".
    /// </summary>
    private static string GetString(JsonElement root, params string[] path)
    {
        var cur = root;
        foreach (var key in path)
        {
            if (cur.ValueKind != JsonValueKind.Object) return "";
            if (!cur.TryGetProperty(key, out cur)) return "";
        }
        // Non-string values come back as their JSON text, so a number 8080 yields "8080".
        return cur.ValueKind == JsonValueKind.String ? (cur.GetString() ?? "") : cur.ToString();
    }
}
