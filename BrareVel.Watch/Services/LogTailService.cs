namespace BrareVel.Watch.Services;

/// <summary>
/// Polls the folder every 250 ms for *.log files and keeps a read offset per file. Only the tail
/// loop touches the offsets.
/// </summary>
public sealed class LogTailService(string logDirectory) : ILogTailSource, IDisposable
{
    public event Action<string>? LineReceived;
    public event Action<string>? StreamWarning;

    private readonly CancellationTokenSource _cts = new();
    private readonly Dictionary<string, long> _positions = [];
    private Task? _task;

    public void Start()
    {
        _task = Task.Run(() => TailLoop(_cts.Token));
    }

    private async Task TailLoop(CancellationToken ct)
    {
        // Existing files start at their current length, so content written before Start is never
        // reported.
        SeedPositions();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (Directory.Exists(logDirectory))
                {
                    foreach (var logFile in Directory.GetFiles(logDirectory, "*.log"))
                    {
                        ReadNewLines(logFile);
                    }
                }
            }
            catch
            {
                // Keep watching for transient file locks and log directory changes.
            }

            // Cancellation throws here, which ends the loop.
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
    }

    private void SeedPositions()
    {
        if (!Directory.Exists(logDirectory))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(logDirectory, "*.log"))
        {
            try
            {
                _positions[file] = new FileInfo(file).Length;
            }
            catch
            {
                // Skip unreadable logs until they are readable.
            }
        }
    }

    private void ReadNewLines(string path)
    {
        try
        {
            if (!_positions.TryGetValue(path, out var position))
            {
                // A file first seen after seeding starts at most 8192 bytes from its end. That
                // offset can fall mid-line, so the first line may be partial.
                position = Math.Max(0, new FileInfo(path).Length - 8192);
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file truncated or rotated in place is shorter than its offset; it is read again
            // from its start.
            if (stream.Length < position)
            {
                position = 0;
            }

            if (stream.Length <= position)
            {
                return;
            }

            // The StreamReader is created after the seek, so decoding starts at the stored offset.
            stream.Seek(position, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);

            var lines = new List<string>();
            while (reader.ReadLine() is { } line)
            {
                lines.Add(line);
            }

            // A last line with no newline yet is still being written, so it is left for a later
            // poll, which reads it whole.
            var end = stream.Position;
            stream.Seek(end - 1, SeekOrigin.Begin);
            if (stream.ReadByte() != '\n')
            {
                end -= reader.CurrentEncoding.GetByteCount(lines[^1]);
                lines.RemoveAt(lines.Count - 1);
            }

            // The offset is saved only after every line is raised. A failure before then leaves
            // the old offset, and the same lines are read again on the next poll.
            foreach (var line in lines)
            {
                LineReceived?.Invoke(line);
            }

            _positions[path] = end;
        }
        catch
        {
            // Ignore transient read failures.
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most 2 s for the loop to stop. The loop ends by its delay throwing on
        // cancellation, so a cancelled task is the normal outcome here.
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
