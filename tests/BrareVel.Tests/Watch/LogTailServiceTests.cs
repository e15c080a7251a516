using System.Collections.Concurrent;
using Avalonia.Headless.XUnit;
using BrareVel.Watch.Services;

namespace BrareVel.Tests.Watch;

public sealed class LogTailServiceTests
{
    [AvaloniaFact]
    public async Task A_line_is_raised_whole_once_its_newline_is_written_and_a_file_truncated_in_place_is_read_from_its_start()
    {
        var folder = Directory.CreateTempSubdirectory("brarevel-tail-").FullName;
        var log = Path.Combine(folder, "agent-all.log");
        File.WriteAllText(log, "written before the tail started\n");
        var lines = new ConcurrentQueue<string>();
        using var tail = new LogTailService(folder);
        tail.LineReceived += lines.Enqueue;
        tail.Start();
        // The tail reports only what is written after it has noted the file's length.
        await MainViewModelTests.WaitFor(() =>
        {
            File.AppendAllText(log, "ready\n");
            return lines.Contains("ready") ? lines : null;
        });

        // The writer's second part comes after the tail has polled the first at least twice.
        File.AppendAllText(log, "written in ");
        await Task.Delay(600);
        File.AppendAllText(log, "two parts\n");
        await MainViewModelTests.WaitFor(() => lines.Contains("written in two parts") ? lines : null);
        Assert.DoesNotContain("written in ", lines);

        File.WriteAllText(log, "after truncation\n");
        await MainViewModelTests.WaitFor(() => lines.Contains("after truncation") ? lines : null);
    }
}
