using System.Net.Http.Json;
using System.Text.Json;
using BrareVel.Application.DTOs;

namespace BrareVel.Watch.Services;

/// <summary>
/// Job and status tracking through the local API, for systems where the agent writes no live-state
/// file: GET /api/status every five seconds for the status, and GET /api/jobs (a JSON array of
/// JobSummaryEntry in camelCase) for the jobs. Events are raised on a thread-pool thread, and only
/// when the value differs from the last one raised.
/// </summary>
public sealed class JobTrackingService : IJobTrackingSource
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _apiBase;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _cts = new();
    private Task? _task;
    private AgentApiStatus? _lastStatus;
    private JobTrackingSnapshot? _lastSnapshot;

    public event Action<AgentApiStatus>? StatusChanged;
    public event Action<JobTrackingSnapshot>? SnapshotChanged;

    /// <summary>
    /// The API serves profiles on their own endpoint, which ProfileOperationsApiService polls, so
    /// this source never raises profiles.
    /// </summary>
    public event Action<IReadOnlyList<AgentProfileLiveStateDto>>? ProfilesChanged
    {
        add { }
        remove { }
    }

    public JobTrackingService(string apiBase, string apiKey)
    {
        // A trailing slash is removed so the request path doesn't end up with a double slash.
        _apiBase = apiBase.TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        }
    }

    public void Start()
    {
        _task = Task.Run(() => PollLoopAsync(_cts.Token));
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await PollStatusAsync(ct).ConfigureAwait(false);
                await PollJobsAsync(ct).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task PollStatusAsync(CancellationToken ct)
    {
        AgentApiStatus status;
        try
        {
            var response = await _http.GetFromJsonAsync<StatusResponseDto>($"{_apiBase}/api/status", JsonOptions, ct).ConfigureAwait(false)
                ?? throw new InvalidDataException("empty response");

            status = new AgentApiStatus(
                IsReachable: true,
                UptimeText: string.IsNullOrWhiteSpace(response.Uptime) ? "--" : response.Uptime,
                BrowserProviderConnected: response.BrowserProvider?.Reachable ?? false,
                ProviderLabel: response.ProviderLabel ?? response.BrowserProvider?.Provider ?? "Unknown",
                Version: response.Version ?? string.Empty,
                ApiMessage: $"Local API {response.Status ?? "reachable"}.",
                ProviderMessage: response.BrowserProvider?.Message ?? string.Empty,
                AgentMessage: string.Empty,
                LastSeen: response.Timestamp);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            status = new AgentApiStatus(
                IsReachable: false,
                UptimeText: "--",
                BrowserProviderConnected: false,
                ProviderLabel: "Unknown",
                Version: string.Empty,
                ApiMessage: $"Local API at {_apiBase} is unavailable: {ex.Message}",
                ProviderMessage: string.Empty,
                AgentMessage: string.Empty,
                LastSeen: _lastStatus?.LastSeen);
        }

        if (status != _lastStatus)
        {
            _lastStatus = status;
            StatusChanged?.Invoke(status);
        }
    }

    private async Task PollJobsAsync(CancellationToken ct)
    {
        JobTrackingSnapshot snapshot;
        try
        {
            var jobs = await _http.GetFromJsonAsync<List<JobSummaryEntry?>>($"{_apiBase}/api/jobs", JsonOptions, ct).ConfigureAwait(false) ?? [];
            snapshot = new JobTrackingSnapshot(
                jobs.Where(job => job is not null && !string.IsNullOrWhiteSpace(job.JobId)).Select(job => job!).ToList(),
                false,
                string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            snapshot = new JobTrackingSnapshot([], true, $"Jobs could not be loaded from the local API: {ex.Message}");
        }

        if (snapshot != _lastSnapshot)
        {
            _lastSnapshot = snapshot;
            SnapshotChanged?.Invoke(snapshot);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_task is not null)
        {
            await _task.ConfigureAwait(false);
        }

        _http.Dispose();
        _cts.Dispose();
    }

    /// <summary>
    /// The members of GET /api/status that the watcher shows.
    /// </summary>
    private sealed class StatusResponseDto
    {
        public string? Status { get; set; }
        public DateTime? Timestamp { get; set; }
        public string? Uptime { get; set; }
        public string? ProviderLabel { get; set; }
        public ProviderDto? BrowserProvider { get; set; }
        public string? Version { get; set; }
    }

    private sealed class ProviderDto
    {
        public string? Provider { get; set; }
        public bool? Reachable { get; set; }
        public string? Message { get; set; }
    }
}
