using System.Reflection;
using System.Text;

namespace BrareVel.Watch.Services;

public sealed record DesktopIntegrationResult(bool Success, string Message);

/// <summary>
/// Keeps a Linux desktop entry (the user's applications menu) pointing at the Watch that is running
/// now, so the menu starts the same build after an update or a move.
/// </summary>
public sealed class DesktopIntegrationService
{
    private const string DesktopFileName = "brarevel-watch.desktop";

    /// <summary>
    /// Writes the entry only when its content would change, so a normal start touches nothing.
    /// </summary>
    public async Task<DesktopIntegrationResult> EnsureWatcherDesktopEntryAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsLinux())
        {
            return new DesktopIntegrationResult(true, "Desktop entries are only written on Linux.");
        }

        var exec = BuildExecLine();
        if (exec is null)
        {
            return new DesktopIntegrationResult(false, "The path of the running Watch is unknown, so no desktop entry was written.");
        }

        var path = Path.Combine(ResolveApplicationsDirectory(), DesktopFileName);
        var content = new StringBuilder()
            .AppendLine("[Desktop Entry]")
            .AppendLine("Type=Application")
            .AppendLine("Name=BrareVel Watch")
            .AppendLine("Comment=Watch the BrareVel agent: logs, jobs, profiles and health")
            .AppendLine("Exec=" + exec)
            .AppendLine("Terminal=false")
            .AppendLine("Categories=Utility;Monitor;")
            .ToString();

        try
        {
            if (File.Exists(path) && await File.ReadAllTextAsync(path, ct) == content)
            {
                return new DesktopIntegrationResult(true, "Desktop entry is up to date.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, content, ct);
            return new DesktopIntegrationResult(true, $"Desktop entry written to {path}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DesktopIntegrationResult(false, $"Could not write {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// A Watch started through the dotnet host runs as "dotnet BrareVel.Watch.dll"; a published one
    /// is its own executable.
    /// </summary>
    private static string? BuildExecLine()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return null;
        }

        var entryAssemblyPath = Assembly.GetEntryAssembly()?.Location;
        var isDotnetHost = string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.Ordinal);
        if (isDotnetHost && !string.IsNullOrWhiteSpace(entryAssemblyPath))
        {
            return Quote(processPath) + " " + Quote(entryAssemblyPath);
        }

        return Quote(processPath);
    }

    /// <summary>
    /// Quoting as the desktop entry format asks: inside double quotes, '"', '`', '$' and '\' take a
    /// backslash.
    /// </summary>
    private static string Quote(string value)
    {
        var escaped = new StringBuilder();
        foreach (var c in value)
        {
            if (c is '"' or '`' or '$' or '\\')
            {
                escaped.Append('\\');
            }

            escaped.Append(c);
        }

        return "\"" + escaped + "\"";
    }

    private static string ResolveApplicationsDirectory()
    {
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrWhiteSpace(dataHome))
        {
            dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }

        return Path.Combine(dataHome, "applications");
    }
}
