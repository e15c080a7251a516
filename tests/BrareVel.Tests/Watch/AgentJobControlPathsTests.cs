using BrareVel.Application.Services;

namespace BrareVel.Tests.Watch;

public sealed class AgentJobControlPathsTests
{
    [Fact]
    public void A_blank_configured_directory_resolves_to_the_default_and_a_set_one_is_used_trimmed()
    {
        Assert.Equal(AgentJobControlPaths.DefaultDirectory, AgentJobControlPaths.ResolveDirectory("  "));
        Assert.Equal("/srv/agent/control", AgentJobControlPaths.ResolveDirectory(" /srv/agent/control "));
    }

    [Fact]
    public void Request_paths_are_one_file_per_action_and_target_inside_the_directory()
    {
        const string directory = "/srv/agent/control";

        Assert.Equal("/srv/agent/control/abandon-42.json", AgentJobControlPaths.GetAbandonRequestPath(directory, "42"));
        Assert.Equal("/srv/agent/control/profile-control-k1_x.json", AgentJobControlPaths.GetProfileControlRequestPath(directory, "k1/x"));
        Assert.Equal("/srv/agent/control/apply-agent-settings.json", AgentJobControlPaths.GetApplyAgentSettingsRequestPath(directory));
    }
}
