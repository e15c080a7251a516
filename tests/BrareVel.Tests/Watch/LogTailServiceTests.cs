using System.Collections.Concurrent;
using BrareVel.Watch.Services;

namespace BrareVel.Tests.Watch;

public sealed class LogTailServiceTests
{
    [Fact]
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
        await Until(() =>
        {
            File.AppendAllText(log, "ready\n");
            return lines.Contains("ready");
        });

        // The writer's second part comes after the tail has polled the first at least twice.
        File.AppendAllText(log, "written in ");
        await Task.Delay(600);
        File.AppendAllText(log, "two parts\n");
        await Until(() => lines.Contains("written in two parts"));
        Assert.DoesNotContain("written in ", lines);

        File.WriteAllText(log, "after truncation\n");
        await Until(() => lines.Contains("after truncation"));
    }

    private static async Task Until(Func<bool> probe)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!probe())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("The tail did not report the line within 10 seconds.");
            await Task.Delay(100);
        }
    }
}
