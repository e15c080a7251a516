using System.Net.Http.Json;
using System.Reflection;
using BrareVel.Api.Controllers;
using BrareVel.Application.DTOs;
using BrareVel.Domain.Entities;
using Xunit;

namespace BrareVel.Tests.Api;

public class StatusEndpointTests
{
    [Fact]
    public async Task Status_is_operational_and_counts_profiles_by_health()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        var http = api.CreateClient();
        (await http.PostAsync("/api/adspower/profiles/sync", null)).EnsureSuccessStatusCode();
        api.Execute("UPDATE profiles SET account_status = $status WHERE user_id = $id", ("$status", "Banned"), ("$id", "p1"));
        api.Execute("UPDATE profiles SET account_status = $status WHERE user_id = $id", ("$status", "Quarantined"), ("$id", "p2"));

        var status = await http.GetFromJsonAsync<SystemStatusResponse>("/api/status");
        var adsPower = await http.GetFromJsonAsync<AdsPowerDetailedStatus>("/api/status/adspower");
        var states = (await http.GetFromJsonAsync<ProfileOperationsSnapshotDto>("/api/profiles/operations"))!.Profiles.Select(p => p.State);

        Assert.Equal("operational", status!.Status);
        Assert.Equal(new ProfileSummary(Total: 3, Healthy: 1, Quarantined: 1, Banned: 1), status.Profiles);
        Assert.Equal((true, 3), (adsPower!.Reachable, adsPower.ProfileCount));
        Assert.Equal(["Banned", "Spam quarantine", "Healthy"], states);
    }

    [Fact]
    public async Task Status_is_degraded_while_AdsPower_is_down()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        api.AdsPower.Down = true;
        var http = api.CreateClient();

        var status = await http.GetFromJsonAsync<SystemStatusResponse>("/api/status");
        var adsPower = await http.GetFromJsonAsync<AdsPowerDetailedStatus>("/api/status/adspower");

        Assert.Equal(("degraded", "Unreachable"), (status!.Status, status.AdsPower.Message));
        Assert.False(status.AdsPowerConnected);
        Assert.Equal((false, "Unavailable"), (adsPower!.Reachable, adsPower.Message));
    }

    [Theory]
    [InlineData(1, 3, 5, 9, "1d 3h 5m")]
    [InlineData(0, 0, 90, 4, "1h 30m 4s")]
    [InlineData(0, 0, 2, 5, "2m 5s")]
    [InlineData(0, 0, 0, 42, "42s")]
    public void Uptime_text_drops_units_below_the_largest_two(int days, int hours, int minutes, int seconds, string expected)
    {
        var format = typeof(StatusController).GetMethod("FormatUptime", BindingFlags.NonPublic | BindingFlags.Static)!;

        var text = format.Invoke(null, [new TimeSpan(days, hours, minutes, seconds)]);

        Assert.Equal(expected, text);
    }

    [Fact]
    public void Health_cools_while_paused_or_cooling_down_and_a_ban_outranks_both()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var health = new AccountHealth("p1", "Warmup", AccountStatus.Active, now.AddMinutes(5), false, false, null);

        Assert.Equal(AccountStatus.Cooling, health.GetStatus(now));
        Assert.Equal(AccountStatus.Active, health.GetStatus(now.AddMinutes(6)));
        Assert.Equal(AccountStatus.Cooling, (health with { CooldownUntilUtc = null, OperatorPaused = true }).GetStatus(now));
        Assert.Equal(AccountStatus.Banned, (health with { RecordedStatus = AccountStatus.Banned, OperatorPaused = true }).GetStatus(now));
    }
}
