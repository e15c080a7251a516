using BrareVel.Watch.Services;

namespace BrareVel.Tests.Watch;

public sealed class AgentLiveStatePollingServiceTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static string StatePath() =>
        Path.Combine(Directory.CreateTempSubdirectory("brarevel-live-").FullName, "agent-live-state.json");

    [Fact]
    public async Task A_fresh_file_gives_status_and_jobs()
    {
        var path = StatePath();
        var now = DateTime.UtcNow;
        File.WriteAllText(path, $$"""
            {
              "updatedAtUtc": "{{now:O}}",
              "agentStartedAtUtc": "{{now.AddMinutes(-90).AddSeconds(-4):O}}",
              "version": "1.4.2",
              "agentMessage": "Agent running",
              "providerLabel": "AdsPower",
              "browserProviderConnected": true,
              "providerMessage": "Connected",
              "jobs": [
                { "jobId": "0b6f7c1e-2d4a-4f0e-9a51-8c3d2e1f4a7b", "jobType": "Facebook post", "status": "Running",
                  "startedAt": "2025-05-01T09:58:00Z", "duration": null, "totalFacebookGroups": 5, "completedFacebookGroups": 2 },
                { "jobId": "", "status": "Completed" }
              ]
            }
            """);
        var (agent, jobs) = await FirstReports(path);

        Assert.True(agent.IsReachable);
        Assert.Equal("1h 30m 4s", agent.UptimeText);
        Assert.Equal(("AdsPower", true, "1.4.2", "Agent running"), (agent.ProviderLabel, agent.BrowserProviderConnected, agent.Version, agent.AgentMessage));
        Assert.False(jobs.IsDegraded);
        var job = Assert.Single(jobs.Jobs);
        Assert.Equal(("Running", 5, 2, (TimeSpan?)null), (job.Status, job.TotalFacebookGroups, job.CompletedFacebookGroups, job.Duration));
        Assert.Equal(new DateTime(2025, 5, 1, 9, 58, 0, DateTimeKind.Utc), job.StartedAt);
    }

    [Fact]
    public async Task A_stale_file_is_unreachable_and_gives_no_jobs()
    {
        var path = StatePath();
        var updated = DateTime.UtcNow - AgentLiveStatePollingService.StaleAfter - TimeSpan.FromMinutes(1);
        File.WriteAllText(path, $$"""
            { "updatedAtUtc": "{{updated:O}}", "jobs": [ { "jobId": "0b6f7c1e-2d4a-4f0e-9a51-8c3d2e1f4a7b", "status": "Running" } ] }
            """);

        var (status, snapshot) = await FirstReports(path);

        Assert.False(status.IsReachable);
        Assert.Equal("Agent live state stale", status.AgentMessage);
        Assert.True(snapshot.IsDegraded);
        Assert.Empty(snapshot.Jobs);
    }

    [Fact]
    public async Task A_missing_file_is_unreachable()
    {
        var (status, snapshot) = await FirstReports(StatePath());

        Assert.False(status.IsReachable);
        Assert.Equal("Agent live state missing", status.AgentMessage);
        Assert.True(snapshot.IsDegraded);
        Assert.Contains("was not found", snapshot.StatusMessage);
    }

    private static async Task<(AgentApiStatus, JobTrackingSnapshot)> FirstReports(string path)
    {
        var status = new TaskCompletionSource<AgentApiStatus>();
        var snapshot = new TaskCompletionSource<JobTrackingSnapshot>();
        await using var service = new AgentLiveStatePollingService(path);
        service.StatusChanged += value => status.TrySetResult(value);
        service.SnapshotChanged += value => snapshot.TrySetResult(value);
        service.Start();
        return (await status.Task.WaitAsync(Wait), await snapshot.Task.WaitAsync(Wait));
    }
}
