using System.Net.Http.Json;
using BrareVel.Api.Controllers;
using BrareVel.Application.DTOs;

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
        // A cooldown the agent recorded cools p3 and is outranked by the ban and the quarantine.
        api.Execute("UPDATE profiles SET cooldown_until_utc = $until", ("$until", DateTime.UtcNow.AddHours(1).ToString("O")));

        var status = await http.GetFromJsonAsync<SystemStatusResponse>("/api/status");
        var adsPower = await http.GetFromJsonAsync<AdsPowerDetailedStatus>("/api/status/adspower");
        var states = (await http.GetFromJsonAsync<ProfileOperationsSnapshotDto>("/api/profiles/operations"))!.Profiles.Select(p => p.State);

        Assert.Equal("operational", status!.Status);
        Assert.Equal(new ProfileSummary(Total: 3, Healthy: 1, Quarantined: 1, Banned: 1), status.Profiles);
        Assert.Equal((true, 3), (adsPower!.Reachable, adsPower.ProfileCount));
        Assert.Equal(["Banned", "Spam quarantine", "Cooldown"], states);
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
}
