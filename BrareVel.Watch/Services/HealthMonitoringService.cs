namespace BrareVel.Watch.Services;

/// <summary>
/// IsDegraded: the live source is unreachable, its browser provider is offline, or the last MireRio
/// request failed. IsStaleHeartbeat: no MireRio success within the stale window. Details tells
/// which, in plain words.
/// </summary>
public sealed record HealthSnapshot(bool IsDegraded, bool IsStaleHeartbeat, string Details);

/// <summary>
/// Combines what the log lines say about MireRio with the latest agent status into one health
/// snapshot. A timer re-checks every 30 seconds so a heartbeat turns stale without any new event.
/// SnapshotChanged is raised only when the snapshot differs from the last one, from the caller's
/// thread or the timer's, never the UI thread on its own.
/// </summary>
public sealed class HealthMonitoringService(TimeSpan staleAfter) : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// The heartbeat counts from start until a first success, so a fresh watcher is not stale at
    /// once.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private DateTime? _lastSaasSuccessUtc;
    private DateTime? _lastSaasFailureUtc;
    private string? _lastSaasFailureMessage;
    private AgentApiStatus? _lastStatus;
    private HealthSnapshot? _lastSnapshot;
    private Timer? _timer;

    public event Action<HealthSnapshot>? SnapshotChanged;

    public void Start()
    {
        _timer = new Timer(_ => Evaluate(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// The message is not kept: a success only clears the failure, and its text would make every
    /// success a new snapshot.
    /// </summary>
    public void MarkSaasSuccess(string message)
    {
        lock (_gate)
        {
            _lastSaasSuccessUtc = DateTime.UtcNow;
        }

        Evaluate();
    }

    public void MarkSaasFailure(string message)
    {
        lock (_gate)
        {
            _lastSaasFailureUtc = DateTime.UtcNow;
            _lastSaasFailureMessage = message;
        }

        Evaluate();
    }

    public void UpdateFromApiStatus(AgentApiStatus status)
    {
        lock (_gate)
        {
            _lastStatus = status;
        }

        Evaluate();
    }

    private void Evaluate()
    {
        HealthSnapshot snapshot;
        lock (_gate)
        {
            snapshot = BuildSnapshot(DateTime.UtcNow);
            if (snapshot == _lastSnapshot)
            {
                return;
            }

            _lastSnapshot = snapshot;
        }

        SnapshotChanged?.Invoke(snapshot);
    }

    private HealthSnapshot BuildSnapshot(DateTime utcNow)
    {
        var problems = new List<string>();

        // No status yet says nothing about the source, so only a reported failure counts.
        if (_lastStatus is { IsReachable: false } unreachable)
        {
            problems.Add("Live source unavailable: " + FirstText(unreachable.ApiMessage, unreachable.AgentMessage, "no answer") + ".");
        }
        else if (_lastStatus is { BrowserProviderConnected: false } offline)
        {
            problems.Add($"{FirstText(offline.ProviderLabel, "Browser provider")} is offline: {FirstText(offline.ProviderMessage, "no details")}.");
        }

        // A failure counts only while no success has come after it.
        if (_lastSaasFailureUtc is not null && (_lastSaasSuccessUtc is null || _lastSaasFailureUtc > _lastSaasSuccessUtc))
        {
            problems.Add("MireRio request failed: " + FirstText(_lastSaasFailureMessage, "no details") + ".");
        }

        var isStale = utcNow - (_lastSaasSuccessUtc ?? _startedUtc) > staleAfter;
        var notes = new List<string>(problems);
        if (isStale)
        {
            notes.Add($"No MireRio success seen in the last {staleAfter.TotalMinutes:0} min.");
        }

        return new HealthSnapshot(
            problems.Count > 0,
            isStale,
            notes.Count > 0 ? string.Join(" ", notes) : "Live source, browser provider and MireRio look healthy.");
    }

    private static string FirstText(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
