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
/// and agent config. WatchConfig also keeps a machine-wide copy, which is put back as it was.
/// Tests using it share a collection, since they share those two files.
/// </summary>
internal sealed class WatchConfigSandbox : IDisposable
{
    public const string Collection = "Watch config files";

    private readonly string? _sharedBefore = File.Exists(WatchConfig.SharedConfigFilePath)
        ? File.ReadAllText(WatchConfig.SharedConfigFilePath)
        : null;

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
        if (_sharedBefore is null)
            File.Delete(WatchConfig.SharedConfigFilePath);
        else
            File.WriteAllText(WatchConfig.SharedConfigFilePath, _sharedBefore);
        Directory.Delete(Root, recursive: true);
    }
}
