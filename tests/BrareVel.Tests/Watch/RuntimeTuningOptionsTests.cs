using BrareVel.Application.Configuration;

namespace BrareVel.Tests.Watch;

public sealed class RuntimeTuningOptionsTests
{
    [Fact]
    public void Normalize_accepts_display_names_and_falls_back_to_each_modes_default()
    {
        Assert.Equal("careful", RuntimeTuningOptions.NormalizeNovaSpeedPreset(" Careful "));
        Assert.Equal("balanced", RuntimeTuningOptions.NormalizeNovaSpeedPreset("extreme"));
        Assert.Equal("extreme", RuntimeTuningOptions.NormalizeKamikazSpeedPreset("Extreme"));
        Assert.Equal("fast", RuntimeTuningOptions.NormalizeKamikazSpeedPreset("careful"));
        Assert.Equal("fast", RuntimeTuningOptions.NormalizeKamikazSpeedPreset(null));
    }

    [Fact]
    public void Resolve_gives_shorter_waits_for_faster_presets()
    {
        var careful = RuntimeTuningOptions.ResolveNova("careful");
        var fast = RuntimeTuningOptions.ResolveNova("Fast");
        var unknown = RuntimeTuningOptions.ResolveKamikaz("");

        Assert.True(fast.PostLeaseWait < careful.PostLeaseWait);
        Assert.True(fast.NearReadyWindow < careful.NearReadyWindow);
        Assert.Equal(RuntimeTuningOptions.ResolveKamikaz("fast"), unknown);
        Assert.StartsWith("Fast", unknown.Summary);
    }
}
