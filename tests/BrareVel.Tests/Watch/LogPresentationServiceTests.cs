using BrareVel.Watch.Services;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Tests.Watch;

public sealed class LogPresentationServiceTests
{
    /// <summary>
    /// The second goes into the timestamp, so repeats can differ only in time. The null-forgiving
    /// operator relies on this header format parsing.
    /// </summary>
    private static LogLine Line(string message, int second = 0)
        => LogLine.TryParse($"2025-05-01 10:00:{second:00}.000 [info] BrareVel.Agent.Jobs.JobRunner: {message}")!;

    [Fact]
    public void PresentBatch_appends_rows_and_folds_a_repeat_of_the_last_line()
    {
        var service = new LogPresentationService();
        var presented = new List<LogLineVm>();

        // The first two lines differ only in time and fold into one row, so three lines give two
        // rows.
        var added = service.PresentBatch([Line("Job started jobId=42", 1), Line("Job started jobId=42", 2), Line("Job done", 3)], presented, 100);

        Assert.Equal(2, added.Count);
        Assert.Equal(presented, added);
        Assert.Equal(2, presented[0].Occurrences);
        // The folded row carries the time of the later repeat, second 2.
        Assert.Equal(new DateTime(2025, 5, 1, 10, 0, 2, DateTimeKind.Utc), presented[0].TimestampUtc);
        // Only the last segment of the category is shown as the source.
        Assert.Equal("JobRunner", presented[0].FriendlySource);
        Assert.Equal(["jobId=42"], presented[0].MetadataTags);
        // The filter ignores case and also matches metadata tags.
        Assert.True(service.MatchesFilter(presented[0], "jobid=42"));
        Assert.False(service.MatchesFilter(presented[1], "jobid=42"));
    }

    [Fact]
    public void PresentBatch_keeps_only_the_newest_rows_within_the_cap()
    {
        var service = new LogPresentationService();
        var presented = new List<LogLineVm>();
        service.PresentBatch([Line("one", 1), Line("two", 2)], presented, 3);

        // With a cap of 3, the two older rows and "three" are dropped: six lines in all, and the
        // newest three are kept.
        var added = service.PresentBatch([Line("three", 3), Line("four", 4), Line("five", 5), Line("six", 6)], presented, 3);

        Assert.Equal(["four", "five", "six"], presented.Select(row => row.MessageText));
        // The returned rows are only those still shown, so a row trimmed within the same batch is
        // not reported.
        Assert.Equal(presented, added);
    }

    [Fact]
    public void LoadHistory_reads_log_files_keeping_lines_after_the_cutoff_and_the_newest_maxLines()
    {
        var directory = Directory.CreateTempSubdirectory("brarevel-logs-").FullName;
        File.WriteAllLines(Path.Combine(directory, "agent-a.log"),
        [
            "2025-05-01 09:00:00.000 [info] Agent: too old",
            "2025-05-01 10:00:01.000 [warn] Agent: first kept",
            "  continuation of the warning",
        ]);
        File.WriteAllLines(Path.Combine(directory, "agent-b.log"),
        [
            "2025-05-01 10:00:02.000 [fail] Agent: second kept",
            "2025-05-01 10:00:03.000 [info] Agent: third kept",
        ]);
        // The .txt file is never read, even though its line is newer than the cutoff.
        File.WriteAllText(Path.Combine(directory, "notes.txt"), "2025-05-01 10:00:04.000 [info] Agent: not a log file");
        var cutoff = new DateTime(2025, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var service = new LogPresentationService();

        // The line before the cutoff is dropped, and the continuation line stays with the warning
        // it follows.
        var raw = service.LoadRawHistory([directory], cutoff, 10);
        // The folder is listed twice, but each line comes back once. With maxLines 2 only the two
        // newest remain.
        var newest = service.LoadHistory([directory, directory], cutoff, 2);

        Assert.Equal(["first kept", "second kept", "third kept"], raw.Select(line => line.Message));
        Assert.Contains("continuation of the warning", raw[0].Details);
        Assert.Equal(["second kept", "third kept"], newest.Select(row => row.MessageText));
        Assert.Equal(LogLevel.Error, newest[0].Level);
    }
}
