/*
 * Polls the account imports endpoint every five seconds on a background task and publishes each
 * outcome as an immutable snapshot through SnapshotUpdated. Start launches the loop, and each pass
 * turns success, an empty body or any failure into a snapshot, so subscribers see reachability
 * rather than exceptions. Dispose cancels the one shared token, which ends both a pending request
 * and the delay, then waits briefly for the loop. The event is raised on thread-pool threads, so
 * subscribers that touch UI must marshal to the UI thread themselves.
 */
using System.Net.Http.Json;
using BrareVel.Application.DTOs;

namespace BrareVel.Watch.Services;

/// <summary>
/// IsReachable is true only with the server's own timestamp and a null Message; otherwise the list
/// is empty, the time is local UTC now and Message says why.
/// </summary>
public sealed record AccountImportsSnapshot(
    bool IsReachable,
    DateTime RetrievedAtUtc,
    IReadOnlyList<AccountImportRecordDto> AccountImports,
    string? Message);

public sealed class AccountImportsApiService : IDisposable
{
    private readonly string _apiBase;
    private readonly HttpClient _http;
    /// <summary>
    /// One token is shared by the loop, the HTTP request and the delay; only Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Task? _task;

    public event Action<AccountImportsSnapshot>? SnapshotUpdated;

    public AccountImportsApiService(string apiBase, string apiKey)
    {
        // The trailing slash is stripped so the endpoint path appended in PollOnceAsync gives
        // exactly one slash.
        _apiBase = apiBase.TrimEnd('/');
        // A request that exceeds this timeout throws a cancellation not caused by _cts, so it
        // falls to the general catch and is reported as unavailable instead of stopping the loop.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        }
    }

    public void Start()
    {
        // The task is kept so Dispose can wait for the loop to finish.
        _task = Task.Run(() => PollLoopAsync(_cts.Token));
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        // The loop ends quietly only when Dispose cancels; other failures never reach this level
        // because PollOnceAsync reports them.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await PollOnceAsync(ct).ConfigureAwait(false);
                // The first poll runs at once, and the pause starts after each poll finishes, so
                // the real interval is five seconds plus the request time.
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        try
        {
            var response = await _http.GetFromJsonAsync<AccountImportsResponseDto>(
                $"{_apiBase}/api/account-imports",
                ct).ConfigureAwait(false);

            // A JSON body of null deserializes to null and is reported as unreachable.
            if (response is null)
            {
                SnapshotUpdated?.Invoke(new AccountImportsSnapshot(
                    false,
                    DateTime.UtcNow,
                    Array.Empty<AccountImportRecordDto>(),
                    "The Account Imports API returned an empty response."));
                return;
            }

            SnapshotUpdated?.Invoke(new AccountImportsSnapshot(
                true,
                response.RetrievedAtUtc,
                response.AccountImports,
                null));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation from Dispose is rethrown so shutdown ends the loop instead of being
            // published as an outage.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as a network error, a non-success status or malformed JSON,
            // becomes an unreachable snapshot with the exception message.
            SnapshotUpdated?.Invoke(new AccountImportsSnapshot(
                false,
                DateTime.UtcNow,
                Array.Empty<AccountImportRecordDto>(),
                $"The Account Imports API is unavailable: {ex.Message}"));
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _http.Dispose();
        try
        {
            // Waits at most two seconds; an aggregate made only of cancellations is swallowed.
            _task?.Wait(2000);
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
        {
        }
        _cts.Dispose();
    }

    /// <summary>
    /// A body without an AccountImports property leaves the empty default rather than null.
    /// </summary>
    private sealed class AccountImportsResponseDto
    {
        public DateTime RetrievedAtUtc { get; set; }
        public IReadOnlyList<AccountImportRecordDto> AccountImports { get; set; } = Array.Empty<AccountImportRecordDto>();
    }
}
