using BrareVel.Watch;

namespace BrareVel.Tests.Watch;

[Collection(WatchConfigSandbox.Collection)]
public sealed class WatchConfigTests
{
    [Fact]
    public void Loading_repairs_an_AdsPower_api_base_a_blank_agent_config_path_and_the_old_log_folder_and_saves_them()
    {
        using var sandbox = new WatchConfigSandbox();
        // The api base here is the browser provider's local port, which loading replaces with the
        // agent API default.
        WatchConfigSandbox.WriteUserConfig(new { apiBase = "http://127.0.0.1:50325", agentConfigPath = "", logDirectory = "/opt/brarevel-agent/logs" });

        var config = WatchConfig.TryLoad()!;

        Assert.Equal(("http://localhost:47800", "/etc/brarevel-agent/appsettings.json"), (config.ApiBase, config.AgentConfigPath));
        // The old log folder is only moved on Linux.
        if (OperatingSystem.IsLinux())
            Assert.Equal("/var/log/brarevel-agent", config.LogDirectory);
        // Loading writes the repaired values back to the file.
        Assert.Contains("\"apiBase\": \"http://localhost:47800\"", File.ReadAllText(WatchConfig.ConfigFilePath));
        // The file holds the keys, so other users may not read it.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(WatchConfig.ConfigFilePath));
        // Where the shared copy can be written, it must match the user file and also be
        // owner-only.
        if (WatchConfigSandbox.CanWriteSharedCopy)
        {
            Assert.Equal(File.ReadAllText(WatchConfig.ConfigFilePath), File.ReadAllText(WatchConfig.SharedConfigFilePath));
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(WatchConfig.SharedConfigFilePath));
        }
    }

    [Fact]
    public void The_retired_API_port_47880_is_moved_to_the_default_api_base()
    {
        // The retired port is replaced when the config is loaded.
        using var sandbox = new WatchConfigSandbox("http://localhost:47880/");

        Assert.Equal("http://localhost:47800", WatchConfig.TryLoad()!.ApiBase);
    }

    [Fact]
    public void An_unreadable_user_file_falls_back_to_the_shared_copy()
    {
        // Without a writable shared copy there is nothing to fall back to.
        if (!WatchConfigSandbox.CanWriteSharedCopy)
            return;
        using var sandbox = new WatchConfigSandbox("http://localhost:47801");
        // Saving writes both the user file and the shared copy, so breaking the user file leaves
        // the shared copy to load.
        WatchConfig.Save(WatchConfig.TryLoad()!);
        File.WriteAllText(WatchConfig.ConfigFilePath, "{ not json");

        Assert.Equal("http://localhost:47801", WatchConfig.TryLoad()!.ApiBase);
    }
}
