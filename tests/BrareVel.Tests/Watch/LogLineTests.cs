using BrareVel.Watch.Services;

namespace BrareVel.Tests.Watch;

public sealed class LogLineTests
{
    [Fact]
    public void An_agent_line_gives_level_category_message_and_metadata_and_takes_its_continuation_lines()
    {
        // The indented line has no header, so it joins the failure above it. Two headers give two
        // lines.
        var lines = LogLine.ParseLines(
        [
            "2026-03-05 14:02:11.250 [fail] BrareVel.Agent.Jobs.JobRunner: Posting failed group=12 attempt=2; retrying",
            "   at BrareVel.Agent.Post() step=publish",
            "2026-03-05 14:02:12.000 [info] BrareVel.Agent.MireRio.MireRioClient: MireRio accepted the result"
        ], DateTime.UtcNow);

        Assert.Equal(2, lines.Count);
        var failed = lines[0];
        // The key=value pairs come out of the message and leave the rest behind, so "group=12
        // attempt=2; retrying" becomes " ; retrying".
        Assert.Equal((new DateTime(2026, 3, 5, 14, 2, 11, 250), LogLevel.Error, "BrareVel.Agent.Jobs.JobRunner", "Posting failed ; retrying"),
            (failed.Timestamp, failed.Level, failed.Category, failed.Message));
        // step=publish comes from the continuation line, so metadata is also gathered from joined
        // lines.
        Assert.Equal(("12", "2", "publish"), (failed.Metadata["group"], failed.Metadata["attempt"], failed.Metadata["step"]));
        Assert.EndsWith("   at BrareVel.Agent.Post() step=publish", failed.Details);
    }

    [Fact]
    public void Text_before_any_header_stands_alone_as_info_at_the_fallback_time()
    {
        var fallback = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // The empty string yields nothing. Headerless text becomes an info line in the raw
        // category.
        var line = Assert.Single(LogLine.ParseLines(["", "plain text without a header"], fallback));

        Assert.Equal((fallback, LogLevel.Info, "raw", "plain text without a header"), (line.Timestamp, line.Level, line.Category, line.Message));
    }
}
