using BrareVel.Watch.Services;

namespace BrareVel.Tests.Watch;

/// <summary>
/// The Watch writes the same entry when it starts, so this shares the collection of the tests that
/// start it.
/// </summary>
[Collection(WatchConfigSandbox.Collection)]
public sealed class DesktopIntegrationServiceTests
{
    [Fact]
    public async Task The_launcher_is_written_under_the_users_data_folder_and_starts_the_running_program()
    {
        if (!OperatingSystem.IsLinux())
            return;
        var path = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "applications", "brarevel-watch.desktop");
        File.Delete(path);

        var result = await new DesktopIntegrationService().EnsureWatcherDesktopEntryAsync(CancellationToken.None);

        Assert.True(result.Success, result.Message);
        var lines = File.ReadAllLines(path);
        Assert.Equal("[Desktop Entry]", lines[0]);
        Assert.StartsWith($"Exec=\"{Environment.ProcessPath}\"", lines.Single(line => line.StartsWith("Exec=")));
    }
}
