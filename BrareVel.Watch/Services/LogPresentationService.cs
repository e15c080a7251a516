using BrareVel.Watch.ViewModels;

namespace BrareVel.Watch.Services;

/// <summary>
/// Turns parsed agent log lines into the rows of the activity feed, and loads the history that is
/// already on disk. Holds no state of its own: the caller owns the list of presented rows.
/// </summary>
public sealed class LogPresentationService
{
    /// <summary>
    /// Appends the batch to <paramref name="presented"/> and returns the rows it added, oldest
    /// first. A line that repeats the last row (same level, source and text) is not added again:
    /// the row's Occurrences goes up and its time moves to the repeat's. The list is then cut from
    /// the front to at most <paramref name="maxLines"/>.
    /// </summary>
    public IReadOnlyList<LogLineVm> PresentBatch(IReadOnlyList<LogLine> lines, List<LogLineVm> presented, int maxLines)
    {
        var added = new List<LogLineVm>();
        foreach (var line in lines)
        {
            var row = Present(line);
            if (presented.Count > 0 && IsRepeat(presented[^1], row))
            {
                presented[^1].Occurrences++;
                presented[^1].TimestampUtc = row.TimestampUtc;
                continue;
            }

            presented.Add(row);
            added.Add(row);
        }

        if (presented.Count > maxLines)
        {
            presented.RemoveRange(0, presented.Count - Math.Max(0, maxLines));
        }

        // Rows already cut from the list again are not returned, so the caller never shows a row
        // the list no longer holds.
        return added.Count > maxLines ? added.Skip(added.Count - Math.Max(0, maxLines)).ToList() : added;
    }

    /// <summary>
    /// A blank filter matches every row; otherwise the filter text must occur, ignoring case, in
    /// the row's level, source, message, metadata or details.
    /// </summary>
    public bool MatchesFilter(LogLineVm line, string? filter)
        => string.IsNullOrWhiteSpace(filter)
           || line.SearchText.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The history as feed rows: the newest <paramref name="maxLines"/> lines at or after the
    /// cutoff (null: all), repeats folded as PresentBatch folds them.
    /// </summary>
    public IReadOnlyList<LogLineVm> LoadHistory(IReadOnlyList<string> directories, DateTime? cutoffUtc, int maxLines)
        => PresentBatch(LoadRawHistory(directories, cutoffUtc, maxLines), [], maxLines);

    /// <summary>
    /// Parses every *.log file of the directories and keeps the newest <paramref name="maxLines"/>
    /// lines at or after the cutoff (null: all), oldest first.
    /// </summary>
    public IReadOnlyList<LogLine> LoadRawHistory(IReadOnlyList<string> directories, DateTime? cutoffUtc, int maxLines)
    {
        var lines = new List<LogLine>();
        foreach (var directory in directories
                     .Where(directory => !string.IsNullOrWhiteSpace(directory))
                     .Select(Path.GetFullPath)
                     .Distinct(StringComparer.Ordinal))
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            foreach (var file in Directory.GetFiles(directory, "*.log"))
            {
                lines.AddRange(ReadFile(file, cutoffUtc));
            }
        }

        // OrderBy is stable, so lines of one file with equal times keep their written order.
        var ordered = lines.OrderBy(line => ToUtc(line.Timestamp)).ToList();
        return ordered.Count > maxLines
            ? ordered.Skip(ordered.Count - Math.Max(0, maxLines)).ToList()
            : ordered;
    }

    private static IEnumerable<LogLine> ReadFile(string path, DateTime? cutoffUtc)
    {
        try
        {
            var lastWriteUtc = File.GetLastWriteTimeUtc(path);
            // Lines are appended in time order, so a file last written before the cutoff holds
            // nothing after it.
            if (cutoffUtc is not null && lastWriteUtc < cutoffUtc.Value)
            {
                return [];
            }

            // ReadWrite sharing, because the agent keeps appending while the history loads.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var rawLines = new List<string>();
            while (reader.ReadLine() is { } rawLine)
            {
                rawLines.Add(rawLine);
            }

            // Lines before the file's first header have no time of their own; the file's write
            // time stands in for it.
            return LogLine.ParseLines(rawLines, lastWriteUtc)
                .Where(line => cutoffUtc is null || ToUtc(line.Timestamp) >= cutoffUtc.Value)
                .ToList();
        }
        catch (IOException)
        {
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static LogLineVm Present(LogLine line)
    {
        var timestampUtc = ToUtc(line.Timestamp);
        var tags = line.Metadata.Select(pair => $"{pair.Key}={pair.Value}").ToList();
        var metadataText = string.Join(" ", tags);
        var friendlySource = FriendlySource(line.Category);
        // Details that only repeat the message add nothing to the row.
        var details = string.Equals(line.Details.Trim(), line.Message, StringComparison.Ordinal)
            ? string.Empty
            : line.Details;

        // LevelText is the row's own wording of the level, so the search matches what is shown.
        var levelText = new LogLineVm { Level = line.Level }.LevelText;

        return new LogLineVm
        {
            Level = line.Level,
            TimestampUtc = timestampUtc,
            TimestampText = timestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            FriendlySource = friendlySource,
            TechnicalSource = line.Category,
            MessageText = line.Message,
            MetadataText = metadataText,
            MetadataTags = tags,
            DetailsText = details,
            SearchText = string.Join(" ", levelText, friendlySource, line.Category, line.Message, metadataText, details),
        };
    }

    private static bool IsRepeat(LogLineVm last, LogLineVm next)
        => last.Level == next.Level
           && last.TechnicalSource == next.TechnicalSource
           && last.MessageText == next.MessageText
           && last.MetadataText == next.MetadataText
           && last.DetailsText == next.DetailsText;

    /// <summary>
    /// "BrareVel.Agent.Workers.JobRunner" shows as "JobRunner"; lines without a category of their
    /// own ("raw", from the journal form) show as "Agent".
    /// </summary>
    private static string FriendlySource(string category)
    {
        if (string.IsNullOrWhiteSpace(category) || string.Equals(category, "raw", StringComparison.OrdinalIgnoreCase))
        {
            return "Agent";
        }

        var lastDot = category.LastIndexOf('.');
        return lastDot >= 0 && lastDot < category.Length - 1 ? category[(lastDot + 1)..] : category;
    }

    /// <summary>
    /// The agent writes its log times in UTC without a zone, so an unspecified time is UTC.
    /// </summary>
    private static DateTime ToUtc(DateTime timestamp) => timestamp.Kind switch
    {
        DateTimeKind.Utc => timestamp,
        DateTimeKind.Local => timestamp.ToUniversalTime(),
        _ => DateTime.SpecifyKind(timestamp, DateTimeKind.Utc)
    };
}
