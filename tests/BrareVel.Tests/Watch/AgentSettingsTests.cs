using System.Text.Json.Nodes;
using BrareVel.Application.Services;
using BrareVel.Watch.Services;

namespace BrareVel.Tests.Watch;

public sealed class AgentSettingsTests
{
    [Fact]
    public void Loading_clamps_values_and_fills_missing_ones_with_defaults()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "appsettings.json");
        File.WriteAllText(path, """{ "BrowserProvider": " GoLogin ", "Agent": { "MaxConcurrentJobs": 12, "LongPollTimeoutSeconds": "2" }, "RuntimeTuning": { "KamikazSpeedPreset": "Extreme" } }""");

        var snapshot = AgentSettingsFileStore.Load(path);

        Assert.Equal((true, "gologin"), (snapshot.IsReadable, snapshot.BrowserProvider));
        Assert.Equal(
            AgentSettingsFileStore.AgentSettingsValues.Default with { MaxConcurrentJobs = 8, LongPollTimeoutSeconds = 5, KamikazSpeedPreset = "extreme" },
            snapshot.Values);
    }

    [Fact]
    public async Task Saving_rewrites_only_its_own_keys_and_loads_back_sanitized()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "appsettings.json");
        File.WriteAllText(path, """{ "Agent": { "AgentKey": "secret", "MaxConcurrentJobs": 5 }, "Logging": { "Level": "Debug" } }""");
        var values = AgentSettingsFileStore.AgentSettingsValues.Default with { MaxConcurrentJobs = 7, AdsPowerMaxConcurrentApiCalls = 9, NovaSpeedPreset = "Fast" };

        await AgentSettingsFileStore.WriteAtomicAsync(path, AgentSettingsFileStore.BuildFileContents(path, values));

        var root = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal(("secret", "Debug"), ((string)root["Agent"]!["AgentKey"]!, (string)root["Logging"]!["Level"]!));
        Assert.Equal(values with { AdsPowerMaxConcurrentApiCalls = 5, NovaSpeedPreset = "fast" }, AgentSettingsFileStore.Load(path).Values);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void A_missing_file_is_reported_with_default_values()
    {
        var snapshot = AgentSettingsFileStore.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "appsettings.json"));

        Assert.Equal((false, false, "adspower"), (snapshot.ConfigExists, snapshot.IsReadable, snapshot.BrowserProvider));
        Assert.Equal(AgentSettingsFileStore.AgentSettingsValues.Default, snapshot.Values);
    }
}

[Collection(WatchConfigSandbox.Collection)]
public sealed class AgentJobControlRequestWriterTests
{
    [Fact]
    public async Task Applying_agent_settings_queues_one_request_file_in_the_agents_control_directory()
    {
        using var sandbox = new WatchConfigSandbox();

        var result = await AgentJobControlRequestWriter.RequestApplyAgentSettingsAsync("""{"Agent":{}}""", sandbox.AgentConfigPath, restartAfterApply: true);

        var requestPath = AgentJobControlPaths.GetApplyAgentSettingsRequestPath(sandbox.ControlDirectory);
        Assert.Equal((true, requestPath), (result.Success, result.RequestPath));
        var request = JsonNode.Parse(File.ReadAllText(requestPath))!;
        Assert.Equal(("apply-agent-settings", """{"Agent":{}}""", sandbox.AgentConfigPath, true),
            ((string)request["action"]!, (string)request["agentSettingsJson"]!, (string)request["agentSettingsTargetPath"]!, (bool)request["restartAfterApply"]!));
        Assert.Single(Directory.GetFiles(sandbox.ControlDirectory));
    }

    [Fact]
    public async Task A_newer_abandon_for_the_same_job_replaces_the_waiting_one()
    {
        using var sandbox = new WatchConfigSandbox();

        await AgentJobControlRequestWriter.RequestAbandonAsync(" 42 ", "first");
        var second = await AgentJobControlRequestWriter.RequestAbandonAsync("42", "second");

        Assert.Equal("second", (string)JsonNode.Parse(File.ReadAllText(second.RequestPath!))!["reason"]!);
        Assert.Single(Directory.GetFiles(sandbox.ControlDirectory));
    }

    [Fact]
    public async Task An_abandon_without_a_job_id_writes_nothing()
    {
        using var sandbox = new WatchConfigSandbox();

        var result = await AgentJobControlRequestWriter.RequestAbandonAsync("  ", null);

        Assert.False(result.Success);
        Assert.False(Directory.Exists(sandbox.ControlDirectory));
    }
}
