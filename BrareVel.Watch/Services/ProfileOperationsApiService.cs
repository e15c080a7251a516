using System.Net.Http.Json;
using System.Text.Json;
using BrareVel.Application.DTOs;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Watch.Services;

/// <summary>
/// Polls the local API's profile operations snapshot every five seconds and applies operator
/// actions to one profile. SnapshotUpdated is raised on a thread-pool thread, so subscribers must
/// marshal to the UI thread themselves.
/// </summary>
public sealed class ProfileOperationsApiService : IDisposable
{
    private readonly string _apiBase;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _cts = new();
    private Task? _task;

    public event Action<ProfileOperationsSnapshot>? SnapshotUpdated;

    public ProfileOperationsApiService(string apiBase, string apiKey)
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

    /// <summary>
    /// One poll out of turn; its snapshot arrives through SnapshotUpdated like any other.
    /// </summary>
    public Task RefreshNowAsync() => PollOnceAsync(_cts.Token);

    public async Task<ProfileOperatorActionResponseDto> ApplyOperatorActionAsync(string profileId, string action, string? note)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                $"{_apiBase}/api/profiles/{Uri.EscapeDataString(profileId)}/operator-action",
                new ProfileOperatorActionRequestDto { Action = action, Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim() },
                _cts.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Failures come back as { success: false, error: "..." }.
                var error = await ReadErrorAsync(response).ConfigureAwait(false);
                return new ProfileOperatorActionResponseDto
                {
                    Success = false,
                    Message = $"{action} failed: {error ?? $"HTTP {(int)response.StatusCode}"}"
                };
            }

            var result = await response.Content.ReadFromJsonAsync<ProfileOperatorActionResponseDto>(_cts.Token).ConfigureAwait(false)
                ?? new ProfileOperatorActionResponseDto { Success = false, Message = $"{action} returned an empty response." };

            // The list is refreshed at once, so the page shows the action's effect without waiting
            // for the next poll.
            if (result.Success)
            {
                await RefreshNowAsync().ConfigureAwait(false);
            }

            return result;
        }
        catch (Exception ex)
        {
            return new ProfileOperatorActionResponseDto
            {
                Success = false,
                Message = $"{action} failed: the Profiles API is unavailable ({ex.Message})."
            };
        }
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await PollOnceAsync(ct).ConfigureAwait(false);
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
            var response = await _http.GetFromJsonAsync<ProfileOperationsSnapshotDto>(
                $"{_apiBase}/api/profiles/operations",
                ct).ConfigureAwait(false);

            if (response is null)
            {
                SnapshotUpdated?.Invoke(new ProfileOperationsSnapshot(
                    false,
                    string.Empty,
                    DateTime.UtcNow,
                    Array.Empty<AgentProfileLiveStateDto>(),
                    "The Profiles API returned an empty response."));
                return;
            }

            SnapshotUpdated?.Invoke(new ProfileOperationsSnapshot(
                true,
                response.ProviderSource,
                response.RetrievedAtUtc,
                response.Profiles,
                $"{response.Profiles.Count} profile(s) from {response.ProviderSource}."));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            SnapshotUpdated?.Invoke(new ProfileOperationsSnapshot(
                false,
                string.Empty,
                DateTime.UtcNow,
                Array.Empty<AgentProfileLiveStateDto>(),
                $"Profiles API unavailable: {ex.Message}"));
        }
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Cancel first so the loop's delay or request ends; the wait is capped at two seconds so
        // shutdown can't hang.
        _cts.Cancel();
        _http.Dispose();
        try
        {
            _task?.Wait(2000);
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
        {
        }
        _cts.Dispose();
    }
}
