using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrareVel.Api.Controllers;
using BrareVel.Application.DTOs;
using BrareVel.Application.Features.AdsPower.Queries;
using BrareVel.Infrastructure.AdsPower;

namespace BrareVel.Tests.Api;

public class AdsPowerEndpointTests
{
    [Fact]
    public async Task Status_profiles_and_groups_come_from_AdsPower()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        var http = api.CreateClient();

        var status = await http.GetFromJsonAsync<AdsPowerDetailedStatus>("/api/adspower/status");
        var profiles = await http.GetFromJsonAsync<List<AdsPowerProfile>>("/api/adspower/profiles");
        var groups = await http.GetFromJsonAsync<List<AdsPowerGroup>>("/api/adspower/groups");

        Assert.True(status!.Reachable);
        Assert.Equal(3, status.ProfileCount);
        Assert.Equal(["p1", "p2", "p3"], profiles!.Select(p => p.UserId));
        Assert.Equal(["Warmup", "Posting"], groups!.Select(g => g.GroupName));
    }

    [Fact]
    public async Task Status_reports_an_unreachable_AdsPower_with_200()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        api.AdsPower.Down = true;

        var status = await api.CreateClient().GetFromJsonAsync<AdsPowerDetailedStatus>("/api/adspower/status");

        Assert.False(status!.Reachable);
        Assert.Empty(status.Profiles);
    }

    [Fact]
    public async Task Sync_stores_the_profiles_and_returns_their_count()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        var http = api.CreateClient();

        var sync = await (await http.PostAsync("/api/adspower/profiles/sync", null)).Content.ReadFromJsonAsync<JsonElement>();
        var stored = await http.GetFromJsonAsync<JsonElement>("/api/profiles");

        Assert.Equal(3, sync.GetProperty("synced").GetInt32());
        Assert.Equal(3, stored.GetProperty("count").GetInt32());
        Assert.Equal("gamma-three", stored.GetProperty("data")[2].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Opened_browsers_are_active_not_free_and_close_all_counts_them()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        var http = api.CreateClient();

        var opened = await (await http.PostAsJsonAsync("/api/adspower/profiles/open", new { userId = "p1" }))
            .Content.ReadFromJsonAsync<OpenBrowserResult>();
        await http.PostAsJsonAsync("/api/adspower/profiles/open", new { userId = "p2" });
        var closeOne = await (await http.PostAsJsonAsync("/api/adspower/profiles/close", new { userId = "p2" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var active = await http.GetFromJsonAsync<GetActiveBrowsersResult>("/api/adspower/profiles/active-browsers");
        var free = await http.GetFromJsonAsync<List<AdsPowerProfile>>("/api/adspower/profiles/free");
        var closeAll = await (await http.PostAsync("/api/adspower/profiles/close-all-active", null))
            .Content.ReadFromJsonAsync<JsonElement>();

        Assert.True(opened!.Success);
        Assert.True(closeOne.GetProperty("closed").GetBoolean());
        Assert.Equal(["p1"], active!.Browsers.Select(b => b.AdsPowerUserId));
        Assert.Equal(["p2", "p3"], free!.Select(p => p.UserId));
        Assert.Equal(1, closeAll.GetProperty("closed").GetInt32());
        Assert.Empty((await http.GetFromJsonAsync<GetActiveBrowsersResult>("/api/adspower/profiles/active-browsers"))!.Browsers);
    }

    [Fact]
    public async Task A_blank_user_id_is_refused_before_AdsPower_is_called()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        api.AdsPower.Down = true;
        var http = api.CreateClient();

        var open = await http.PostAsJsonAsync("/api/adspower/profiles/open", new { userId = "  " });
        var close = await http.PostAsJsonAsync("/api/adspower/profiles/close", new { });

        Assert.Equal(HttpStatusCode.BadRequest, open.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, close.StatusCode);
    }
}
