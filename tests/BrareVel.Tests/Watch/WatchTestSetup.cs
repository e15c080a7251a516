using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using BrareVel.Watch;

[assembly: AvaloniaTestApplication(typeof(BrareVel.Tests.Watch.WatchTestApp))]

namespace BrareVel.Tests.Watch;

/// <summary>
/// The Watch's own App under the headless platform, for the [AvaloniaFact] tests that need its
/// dispatcher. The user data folder moves to a temporary one before anything reads it, so the
/// tests never read or rewrite the real per-user Watch config.
/// </summary>
public static class WatchTestApp
{
    [ModuleInitializer]
    internal static void UseTemporaryUserData()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("brarevel-watch-home-").FullName);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// One Watch config for one test: a per-user watch-config.json pointing at a temporary log folder
/// and agent config. WatchConfig also keeps a machine-wide copy, which is put back as it was, with
/// any folder made for it removed. Tests using it share a collection, since they share those files.
/// </summary>
internal sealed class WatchConfigSandbox : IDisposable
{
    public const string Collection = "Watch config files";

    /// <summary>
    /// The machine-wide folder belongs to root; for other users WatchConfig skips the machine-wide
    /// copy without a word, so the tests check it only as root.
    /// </summary>
    public static bool CanWriteSharedCopy => Environment.IsPrivilegedProcess;

    private readonly string? _sharedBefore = ReadShared();
    private readonly string[] _sharedFoldersMissing = MissingFolders(WatchConfig.SharedConfigDirectory).ToArray();

    public string Root { get; } = Directory.CreateTempSubdirectory("brarevel-watch-test-").FullName;
    public string LogDirectory => Path.Combine(Root, "logs");
    public string ControlDirectory => Path.Combine(Root, "job-control");
    public string AgentConfigPath => Path.Combine(Root, "appsettings.json");

    public WatchConfigSandbox(string apiBase = "")
    {
        Directory.CreateDirectory(LogDirectory);
        File.WriteAllText(AgentConfigPath, JsonSerializer.Serialize(new { Agent = new { JobControlDirectory = ControlDirectory } }));
        WriteUserConfig(new { apiBase, logDirectory = LogDirectory, agentConfigPath = AgentConfigPath });
    }

    public static void WriteUserConfig(object config)
    {
        Directory.CreateDirectory(WatchConfig.ConfigDirectory);
        File.WriteAllText(WatchConfig.ConfigFilePath, JsonSerializer.Serialize(config));
    }

    /// <summary>
    /// Agent log lines stamped now, in the format the agent writes.
    /// </summary>
    public void AppendLog(params string[] messages)
        => File.AppendAllLines(
            Path.Combine(LogDirectory, "agent-all.log"),
            messages.Select(message => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [info] BrareVel.Agent.Jobs.JobRunner: {message}"));

    public void Dispose()
    {
        File.Delete(WatchConfig.ConfigFilePath);
        if (ReadShared() != _sharedBefore)
        {
            if (_sharedBefore is null)
                File.Delete(WatchConfig.SharedConfigFilePath);
            else
                File.WriteAllText(WatchConfig.SharedConfigFilePath, _sharedBefore);
        }

        foreach (var folder in _sharedFoldersMissing.Where(folder => Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()))
            Directory.Delete(folder);
        Directory.Delete(Root, recursive: true);
    }

    private static string? ReadShared()
    {
        try
        {
            return File.ReadAllText(WatchConfig.SharedConfigFilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The folder and those of its parents that do not exist yet, deepest first.
    /// </summary>
    private static IEnumerable<string> MissingFolders(string folder)
    {
        for (; !Directory.Exists(folder); folder = Path.GetDirectoryName(folder)!)
            yield return folder;
    }
}
