using System.Net.Http.Json;
using BrareVel.Application.DTOs;

namespace BrareVel.Tests.Api;

public class AgentRecordsEndpointTests
{
    private sealed record AccountImportsAnswer(DateTime RetrievedAtUtc, List<AccountImportRecordDto> AccountImports);

    [Fact]
    public async Task Jobs_and_account_imports_recorded_by_the_agent_are_served()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        var http = api.CreateClient();
        api.Execute(
            "INSERT INTO jobs (job_id, status, started_at_utc, ended_at_utc) VALUES ($id, $status, $started, $ended)",
            ("$id", "job-done"), ("$status", "Completed"), ("$started", "2026-01-01T10:00:00Z"), ("$ended", "2026-01-01T10:02:05Z"));
        api.Execute(
            "INSERT INTO jobs (job_id, status, started_at_utc, total_facebook_groups) VALUES ($id, $status, $started, $total)",
            ("$id", "job-running"), ("$status", "Running"), ("$started", "2026-01-01T11:00:00Z"), ("$total", 5));
        api.Execute(
            "INSERT INTO account_imports (email, status, step, created_at_utc, updated_at_utc) VALUES ($email, $status, $step, $at, $at)",
            ("$email", "a@example.com"), ("$status", "running"), ("$step", "waiting_for_code"), ("$at", "2026-01-01T09:00:00Z"));

        var jobs = await http.GetFromJsonAsync<List<AgentJobDto>>("/api/jobs");
        var imports = await http.GetFromJsonAsync<AccountImportsAnswer>("/api/account-imports");

        Assert.Equal(["job-running", "job-done"], jobs!.Select(j => j.JobId));
        Assert.Equal((null, 5), (jobs[0].Duration, jobs[0].TotalFacebookGroups));
        Assert.Equal(new TimeSpan(0, 2, 5), jobs[1].Duration);
        var import = Assert.Single(imports!.AccountImports);
        Assert.Equal(("a@example.com", "waiting_for_code"), (import.Email, import.Step));
        Assert.Equal(new DateTime(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc), import.CreatedAtUtc);
    }
}
