/*
 * Merges lines from one tail source per distinct directory into a bounded queue and delivers them
 * as parsed batches on a timer. Source callbacks only enqueue raw strings. A background pump wakes
 * every flush interval, drains the queue in chunks of at most the batch size, parses each chunk
 * with LogLine.ParseLines and raises BatchReceived. Start must be called for anything to flow;
 * DisposeAsync cancels the pump, which flushes what remains, then detaches and disposes the
 * sources.
 */
using System.Collections.Concurrent;

namespace BrareVel.Watch.Services;

public sealed class LogStreamingService : IAsyncDisposable
{
    private readonly ConcurrentQueue<string> _queue = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<ILogTailSource> _sources;
    private readonly int _maxQueueSize;
    private readonly TimeSpan _flushInterval;
    private readonly int _maxBatchSize;
    private Task? _pumpTask;
    /// <summary>
    /// Counted separately from the queue so the size limit can be checked atomically from several
    /// source threads.
    /// </summary>
    private int _queuedCount;

    public event Action<IReadOnlyList<LogLine>>? BatchReceived;
    public event Action<string>? StreamWarning;

    public LogStreamingService(
        string logDirectory,
        TimeSpan? flushInterval = null,
        int maxBatchSize = 250,
        int maxQueueSize = 10_000)
        : this([logDirectory], flushInterval, maxBatchSize, maxQueueSize)
    {
    }

    public LogStreamingService(
        IEnumerable<string> logDirectories,
        TimeSpan? flushInterval = null,
        int maxBatchSize = 250,
        int maxQueueSize = 10_000)
    {
        // Blank and case-insensitively repeated directories are dropped, so each folder is tailed
        // once.
        _sources = logDirectories
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(directory => (ILogTailSource)new LogTailService(directory))
            .ToList();

        foreach (var source in _sources)
        {
            source.LineReceived += OnLineReceived;
            source.StreamWarning += OnStreamWarning;
        }

        _flushInterval = flushInterval ?? TimeSpan.FromMilliseconds(50);
        // Both limits have floors: a batch size of 5 becomes 10, and a queue limit of 50 becomes
        // 1000.
        _maxBatchSize = Math.Max(10, maxBatchSize);
        _maxQueueSize = Math.Max(1_000, maxQueueSize);
    }

    public void Start()
    {
        foreach (var source in _sources)
        {
            source.Start();
        }

        _pumpTask = Task.Run(() => PumpLoop(_cts.Token));
    }

    private void OnLineReceived(string line)
    {
        // Reserving a slot before enqueueing and undoing it when over the limit keeps concurrent
        // callers from overshooting; each dropped line raises a warning.
        var queued = Interlocked.Increment(ref _queuedCount);
        if (queued > _maxQueueSize)
        {
            Interlocked.Decrement(ref _queuedCount);
            StreamWarning?.Invoke("Log ingestion is high. Some lines were dropped to keep the UI responsive.");
            return;
        }

        _queue.Enqueue(line);
    }

    private void OnStreamWarning(string warning)
    {
        StreamWarning?.Invoke(warning);
    }

    private async Task PumpLoop(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(_flushInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                FlushBatches();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Shutdown path.
        }
        finally
        {
            // Runs after cancellation too, so lines queued after the last tick are still
            // delivered.
            FlushBatches();
        }
    }

    private void FlushBatches()
    {
        while (!_queue.IsEmpty)
        {
            // Each chunk is parsed on its own, so a continuation line that lands in a later chunk
            // than its header becomes a standalone entry.
            var batch = new List<string>(_maxBatchSize);

            while (batch.Count < _maxBatchSize && _queue.TryDequeue(out var line))
            {
                Interlocked.Decrement(ref _queuedCount);
                batch.Add(line);
            }

            if (batch.Count == 0)
            {
                break;
            }

            // This time stamps only lines in the chunk that have no parsed entry before them.
            var timestamp = DateTime.UtcNow;
            var lines = LogLine.ParseLines(batch, timestamp);
            BatchReceived?.Invoke(lines);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_pumpTask is not null)
        {
            try
            {
                await _pumpTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown.
            }
        }

        foreach (var source in _sources)
        {
            source.LineReceived -= OnLineReceived;
            source.StreamWarning -= OnStreamWarning;
            source.Dispose();
        }

        _cts.Dispose();
    }
}
