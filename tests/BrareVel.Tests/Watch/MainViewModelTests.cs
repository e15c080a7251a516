using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BrareVel.Application.DTOs;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Tests.Watch;

/// <summary>
/// Tests in this collection redirect the same config and never run in parallel with each other.
/// </summary>
[Collection(WatchConfigSandbox.Collection)]
public sealed class MainViewModelTests
{
    [AvaloniaFact]
    public async Task Appended_agent_log_lines_show_in_the_feed_with_the_jobs_they_describe()
    {
        using var sandbox = new WatchConfigSandbox();
        using var vm = new MainViewModel();
        string running = NewJobId(), failed = NewJobId();
        // The tail reports only what is written after it has noted the folder's files. The history
        // loads once, so a line shown after an earlier one was shown came from the tail.
        foreach (var check in new[] { NewJobId(), NewJobId() })
            await WaitFor(() =>
            {
                // A fresh line is written on each look until the tail shows it, because a single
                // append could land before the tail noted the file.
                sandbox.AppendLog($"Tail check {check}");
                return vm.FilteredLogLines.FirstOrDefault(line => line.MessageText.Contains(check));
            });

        // These are written only after both checks showed, so they reach the feed through the tail
        // rather than the history load.
        sandbox.AppendLog(
            $"Job {running} execution started.",
            $"Job {running} progress: posting - Posting to group 2 of 5 progress_total=5 progress_completed=1",
            $"Job {failed} execution started.",
            $"Job {failed} completed. Final status=Failed");

        var failedRow = await WaitFor(() => vm.RecentJobs.FirstOrDefault(row => row.JobId == failed));
        var runningRow = vm.RecentJobs.Single(row => row.JobId == running);
        Assert.Equal("Failed", failedRow.Status);
        // The progress_total and progress_completed tags give "1/5". A job that has not ended can
        // be abandoned.
        Assert.Equal(("Running", "1/5 Facebook groups", true), (runningRow.Status, runningRow.Details, runningRow.CanAbandon));
        Assert.True(vm.HasActiveJobs);
        Assert.Contains(vm.FilteredLogLines, line => line.MessageText.Contains($"Job {running} execution started."));
    }

    [AvaloniaFact]
    public async Task A_progress_line_after_the_end_does_not_reopen_the_job()
    {
        using var sandbox = new WatchConfigSandbox();
        var id = NewJobId();
        sandbox.AppendLog(
            $"Job {id} execution started.",
            $"Job {id} completed. Final status=Completed",
            $"Job {id} progress: cleanup - Closing the browser");

        // The view model is created after the writes, so all three lines come from the history.
        // The trailing progress line must not turn the job back to Running.
        using var vm = new MainViewModel();

        var row = await WaitFor(() => vm.RecentJobs.FirstOrDefault(job => job.JobId == id));
        Assert.Equal("Completed", row.Status);
        Assert.False(row.CanAbandon);
    }

    [AvaloniaFact]
    public async Task A_local_job_left_running_past_its_wait_is_recorded_as_failed()
    {
        using var sandbox = new WatchConfigSandbox();
        var id = NewJobId();
        sandbox.AppendLog(
            $"Started local job {id} for remote job 77",
            $"Local job {id} exceeded the wait budget and remained Running");

        using var vm = new MainViewModel();

        // The timeout line ends the job as failed, even though it says the job remained Running.
        var row = await WaitFor(() => vm.RecentJobs.FirstOrDefault(job => job.JobId == id));
        Assert.Equal(("Failed", "The job timed out before it reached a terminal result"), (row.Status, row.Details));
    }

    [AvaloniaFact]
    public async Task Profiles_start_unfiltered_ten_to_a_page_and_filters_return_to_page_one()
    {
        // 23 profiles make pages of 10, 10 and 3. The first three are post-blocked.
        var profiles = Enumerable.Range(1, 23).Select(i => new AgentProfileLiveStateDto
        {
            ProfileId = $"p{i:00}",
            ProfileName = $"profile-{i:00}",
            ProviderSource = "AdsPower",
            State = "Healthy",
            PostCapabilityState = i <= 3 ? "blocked" : "allowed"
        }).ToList();
        using var api = new ProfilesApi(new ProfileOperationsSnapshotDto { RetrievedAtUtc = DateTime.UtcNow, ProviderSource = "AdsPower", Profiles = profiles });
        using var sandbox = new WatchConfigSandbox(api.BaseAddress);
        using var vm = new MainViewModel();

        // Profiles arrive by polling, so the test waits for the first page.
        await WaitFor(() => vm.Profiles.Count > 0 ? vm : null);
        Assert.Equal("Showing 1 to 10 of 23 profiles", vm.ProfilePageText);

        vm.NextProfilePageCommand.Execute(null);
        vm.NextProfilePageCommand.Execute(null);
        // Two steps forward reach the last page, which holds 3 rows and has no next page.
        Assert.Equal(("Showing 21 to 23 of 23 profiles", 3, false), (vm.ProfilePageText, vm.Profiles.Count, vm.CanGoToNextProfilePage));

        // Changing the filter returns to page 1, where the 3 blocked profiles fit on one page.
        vm.SelectedProfileCapabilityFilter = "Post blocked";
        Assert.Equal(("Showing 1 to 3 of 3 profiles", 1), (vm.ProfilePageText, vm.ProfilePage));
        Assert.All(vm.Profiles, row => Assert.Equal("blocked", row.PostCapabilityState));
    }

    [AvaloniaFact]
    public async Task A_reset_rotation_the_agent_takes_up_after_the_first_check_is_reported_completed()
    {
        using var sandbox = new WatchConfigSandbox();
        using var vm = new MainViewModel();
        await vm.ResetRotationCommand.ExecuteAsync(null);
        // Queuing writes exactly one request file into the control folder.
        var request = Directory.GetFiles(sandbox.ControlDirectory).Single();

        // The Watch first looks one second after queuing; the agent carries the request out and
        // deletes it a second later.
        await Task.Delay(TimeSpan.FromSeconds(2));
        // Removing the request as the agent would lets the Watch report the reset as completed.
        File.Delete(request);

        await WaitFor(() => vm.MaintenanceStatus == "Rotation reset completed." ? vm : null);
        Assert.False(vm.IsResetRotationQueued);
    }

    private static string NewJobId() => Guid.NewGuid().ToString();

    /// <summary>
    /// The view model takes its input from background pollers and posts to the UI thread, so the
    /// test runs the dispatcher's queue between looks.
    /// </summary>
    internal static async Task<T> WaitFor<T>(Func<T?> probe) where T : class
    {
        // Each wait has a ten-second budget. Pending UI work runs before every probe, so the probe
        // reads current state.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            // A null result means "not yet"; any non-null result ends the wait and is returned.
            if (probe() is { } found)
                return found;
            await Task.Delay(50);
        }

        throw new TimeoutException("The view model did not get there within 10 seconds.");
    }

    /// <summary>
    /// GET /api/profiles/operations on a free local port, answering with one fixed snapshot; the
    /// Watch's own ProfileOperationsApiService polls it.
    /// </summary>
    private sealed class ProfilesApi : IDisposable
    {
        private readonly HttpListener _listener = new();

        public ProfilesApi(ProfileOperationsSnapshotDto snapshot)
        {
            // Port 0 makes the OS pick a free loopback port. The probe is stopped so that
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseAddress = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            // The web defaults write camelCase property names.
            var body = JsonSerializer.SerializeToUtf8Bytes(snapshot, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            _ = Task.Run(async () =>
            {
                // The server answers until Dispose closes the listener. Any other path gets a 404
                // with no body.
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/api/profiles/operations" ? 200 : 404;
                    if (context.Response.StatusCode == 200)
                        await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public string BaseAddress { get; }

        public void Dispose() => _listener.Close();
    }

    [AvaloniaFact]
    public async Task A_poll_keeps_the_typed_note_and_choosing_another_profile_replaces_it()
    {
        var profiles = new[] { "p1", "p2" }.Select(id => new AgentProfileLiveStateDto
        {
            ProfileId = id,
            ProfileName = id,
            ProviderSource = "AdsPower",
            State = "Healthy",
            OperatorNote = $"saved note of {id}"
        }).ToList();
        using var api = new ProfilesApi(new ProfileOperationsSnapshotDto { RetrievedAtUtc = DateTime.UtcNow, ProviderSource = "AdsPower", Profiles = profiles });
        using var sandbox = new WatchConfigSandbox(api.BaseAddress);
        using var vm = new MainViewModel();
        // The test waits until the first poll has selected a profile.
        var selected = await WaitFor(() => vm.SelectedProfile);
        vm.OperatorNoteDraft = "typed note";

        // The refresh brings a new p1 instance, and the draft typed by the user must survive it.
        await vm.RefreshProfilesCommand.ExecuteAsync(null);
        await WaitFor(() => vm.SelectedProfile != selected ? vm.SelectedProfile : null);
        Assert.Equal(("p1", "typed note"), (vm.SelectedProfile!.ProfileId, vm.OperatorNoteDraft));

        // Choosing another row replaces the draft with that profile's saved note.
        vm.SelectProfileRowCommand.Execute(vm.Profiles.Single(row => row.ProfileId == "p2"));
        Assert.Equal("saved note of p2", vm.OperatorNoteDraft);
    }
}
