using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using BrareVel.Application.DTOs;
using BrareVel.Tests.Api;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Tests.Watch;

[Collection(WatchConfigSandbox.Collection)]
public sealed class ProfileOperatorActionTests
{
    [AvaloniaFact]
    public async Task Disabling_a_profile_with_a_note_from_the_Watch_is_held_by_the_API()
    {
        // The Watch makes its own HttpClient from the API base, so the API answers on a loopback
        // port the system picks. It stops asynchronously: a blocking stop on the UI thread would
        // wait for itself.
        await using var api = new ApiFactory(ApiFactory.NewDatabasePath());
        api.UseKestrel(0);
        api.StartServer();
        var http = api.CreateClient();
        (await http.PostAsync("/api/adspower/profiles/sync", null)).EnsureSuccessStatusCode();
        using var sandbox = new WatchConfigSandbox(http.BaseAddress!.ToString());
        using var vm = new MainViewModel();

        vm.SelectedProfile = await MainViewModelTests.WaitFor(() => vm.Profiles.FirstOrDefault(row => row.ProfileId == "p1"));
        vm.OperatorNoteDraft = "checkpoint after login";
        // DisableAll asks first; the headless test app has no main window to own the dialog, and
        // without one the Watch takes the answer as yes.
        await vm.ApplyProfileControlCommand.ExecuteAsync("DisableAll");

        var snapshot = await http.GetFromJsonAsync<ProfileOperationsSnapshotDto>("/api/profiles/operations");
        var p1 = snapshot!.Profiles.Single(profile => profile.ProfileId == "p1");
        Assert.Equal(("Disabled", "checkpoint after login"), (p1.State, p1.OperatorNote));
    }
}
