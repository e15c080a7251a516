using BrareVel.Watch.Services;

namespace BrareVel.Tests.Watch;

public sealed class HealthMonitoringServiceTests
{
    /// <summary>
    /// Only the two flags vary. The timestamp is taken on each call, so two statuses with the same
    /// flags still differ in time.
    /// </summary>
    private static AgentApiStatus Status(bool reachable, bool providerConnected) => new(
        reachable, "1m 0s", providerConnected, "AdsPower", "1.0.0", "api", "Unreachable", "agent", DateTime.UtcNow);

    [Fact]
    public void A_MireRio_failure_degrades_until_a_later_success()
    {
        // A ten-minute window keeps the heartbeat fresh for the whole test, so only the failure
        // changes the state.
        using var service = new HealthMonitoringService(TimeSpan.FromMinutes(10));
        var snapshots = new List<HealthSnapshot>();
        service.SnapshotChanged += snapshots.Add;

        service.MarkSaasFailure("MireRio returned 503");
        // The success must raise a second snapshot that clears both the degraded and the stale
        // state.
        service.MarkSaasSuccess("MireRio accepted the report");

        Assert.Equal(2, snapshots.Count);
        Assert.True(snapshots[0].IsDegraded);
        Assert.Contains("MireRio returned 503", snapshots[0].Details);
        Assert.False(snapshots[1].IsDegraded);
        Assert.False(snapshots[1].IsStaleHeartbeat);
    }

    [Fact]
    public void An_offline_browser_provider_degrades_and_an_unchanged_status_raises_nothing()
    {
        using var service = new HealthMonitoringService(TimeSpan.FromMinutes(10));
        var snapshots = new List<HealthSnapshot>();
        service.SnapshotChanged += snapshots.Add;

        service.UpdateFromApiStatus(Status(reachable: true, providerConnected: false));
        service.UpdateFromApiStatus(Status(reachable: true, providerConnected: false));

        // The second status has the same flags, and only its time differs, so no snapshot is
        // raised for it.
        var snapshot = Assert.Single(snapshots);
        Assert.True(snapshot.IsDegraded);
        Assert.Contains("AdsPower is offline", snapshot.Details);
    }

    [Fact]
    public void The_heartbeat_turns_stale_when_no_success_comes_within_the_window()
    {
        // A 20 ms window lets the heartbeat go stale while the loop is still running.
        using var service = new HealthMonitoringService(TimeSpan.FromMilliseconds(20));
        HealthSnapshot? last = null;
        service.SnapshotChanged += snapshot => last = snapshot;

        // Each status re-checks the heartbeat; they keep coming until the window has passed.
        var turnedStale = SpinWait.SpinUntil(() =>
        {
            service.UpdateFromApiStatus(Status(reachable: true, providerConnected: true));
            return last?.IsStaleHeartbeat == true;
        }, TimeSpan.FromSeconds(10));

        Assert.True(turnedStale);
        // A stale heartbeat on its own does not mark the snapshot degraded.
        Assert.False(last!.IsDegraded);
    }
}
