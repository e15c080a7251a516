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
}
