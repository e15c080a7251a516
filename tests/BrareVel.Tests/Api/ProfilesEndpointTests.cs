using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrareVel.Application.DTOs;

namespace BrareVel.Tests.Api;

public class ProfilesEndpointTests
{
    private static async Task<HttpClient> SyncedClientAsync(ApiFactory api)
    {
        var http = api.CreateClient();
        (await http.PostAsync("/api/adspower/profiles/sync", null)).EnsureSuccessStatusCode();
        return http;
    }

    private static async Task<AgentProfileLiveStateDto> ActAsync(HttpClient http, string action, string? note = null)
    {
        var response = await http.PostAsJsonAsync("/api/profiles/p1/operator-action", new ProfileOperatorActionRequestDto { Action = action, Note = note });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<ProfileOperatorActionResponseDto>())!.Profile!;
    }

    private static async Task<AgentProfileLiveStateDto> SnapshotOfP1Async(HttpClient http) =>
        (await http.GetFromJsonAsync<ProfileOperationsSnapshotDto>("/api/profiles/operations"))!.Profiles.Single(p => p.ProfileId == "p1");

    [Fact]
    public async Task Operations_has_one_entry_per_profile_with_source_leases_and_recorded_activity()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        var http = await SyncedClientAsync(api);
        await http.PostAsJsonAsync("/api/adspower/profiles/open", new { userId = "p2" });
        api.Execute(
            "INSERT INTO profile_activity (profile_id, total_posts, needs_verification) VALUES ($id, $posts, $needsVerification)",
            ("$id", "p3"), ("$posts", 4), ("$needsVerification", 1));
        // The agent quarantines the profile that needs verification; the label names the verification.
        api.Execute("UPDATE profiles SET account_status = $status WHERE user_id = $id", ("$status", "Quarantined"), ("$id", "p3"));

        var snapshot = await http.GetFromJsonAsync<ProfileOperationsSnapshotDto>("/api/profiles/operations");

        Assert.Equal("AdsPower", snapshot!.ProviderSource);
        Assert.Equal(["p1", "p2", "p3"], snapshot.Profiles.Select(p => p.ProfileId));
        Assert.All(snapshot.Profiles, p => Assert.Equal("AdsPower", p.ProviderSource));
        var inUse = snapshot.Profiles.Single(p => p.IsInUse);
        Assert.Equal(("p2", "Healthy"), (inUse.ProfileId, inUse.State));
        Assert.Equal("Healthy", snapshot.Profiles[0].State);
        Assert.Equal(("Needs verification", 4), (snapshot.Profiles[2].State, snapshot.Profiles[2].TotalPosts));
    }

    [Fact]
    public async Task Operator_actions_change_the_snapshot_and_outlive_a_restart()
    {
        var databasePath = ApiFactory.NewDatabasePath();
        using (var api = new ApiFactory(databasePath))
        {
            var http = await SyncedClientAsync(api);

            var paused = await ActAsync(http, "Pause", "checking the login");
            Assert.Equal(("Cooldown", "checking the login"), (paused.State, paused.OperatorNote));
            Assert.Equal("allowed", paused.PostCapabilityState);

            var disabled = await ActAsync(http, "DisableAll");
            Assert.Equal("Disabled", disabled.State);
            Assert.True(disabled.ManualPostDisabled && disabled.ManualCommentDisabled);
            Assert.Equal(("blocked", "blocked"), (disabled.PostCapabilityState, disabled.CommentCapabilityState));
        }

        using (var restarted = new ApiFactory(databasePath))
        {
            var http = restarted.CreateClient();
            Assert.Equal("Disabled", (await SnapshotOfP1Async(http)).State);

            // The pause is still in force under the lifted disable.
            Assert.Equal("Cooldown", (await ActAsync(http, "EnableAll")).State);
            Assert.Equal("Healthy", (await ActAsync(http, "Resume")).State);
            Assert.Equal("Healthy", (await SnapshotOfP1Async(http)).State);
        }
    }

    [Fact]
    public async Task Operator_action_names_are_trimmed_and_case_insensitive_and_others_are_refused()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        var http = await SyncedClientAsync(api);

        var codes = new List<HttpStatusCode>();
        foreach (var action in new[] { " pause ", "", "Explode" })
            codes.Add((await http.PostAsJsonAsync("/api/profiles/p1/operator-action", new { action })).StatusCode);

        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.BadRequest, HttpStatusCode.BadRequest], codes);
        Assert.Equal("Cooldown", (await SnapshotOfP1Async(http)).State);
    }

    [Fact]
    public async Task Operator_action_on_an_unknown_profile_is_404()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        var http = await SyncedClientAsync(api);

        var response = await http.PostAsJsonAsync("/api/profiles/P1/operator-action", new { action = "Pause" });

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task Provider_setting_names_the_source_in_any_case()
    {
        using var api = new ApiFactory(ApiFactory.NewDatabasePath(), browserProvider: "GOLOGIN");
        var http = await SyncedClientAsync(api);

        var snapshot = await http.GetFromJsonAsync<ProfileOperationsSnapshotDto>("/api/profiles/operations");
        var status = await http.GetFromJsonAsync<JsonElement>("/api/status");

        Assert.Equal("GoLogin", snapshot!.ProviderSource);
        Assert.Equal("GoLogin", status.GetProperty("providerLabel").GetString());
        Assert.Equal("gologin", status.GetProperty("browserProvider").GetProperty("key").GetString());
    }
}
