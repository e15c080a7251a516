/*
 * Turns raw log text into structured entries by trying three formats in turn: a timestamped line
 * with a bracketed four-letter level and a category, a journal-style "timestamp level:" line, and
 * a bare "level:" line. key=value tokens are collected into a case-insensitive metadata map and
 * stripped from the display message, while the unstripped text is kept as Details. ParseLines
 * folds lines that match no format into the preceding parsed entry as continuation detail. Lines
 * that come before any parsed entry become standalone Info entries stamped with a caller-supplied
 * time.
 */
using System.Text.RegularExpressions;

namespace BrareVel.Watch.Services;

public sealed record LogLine(
    DateTime Timestamp,
    LogLevel Level,
    string Category,
    string Message,
    string Details,
    IReadOnlyDictionary<string, string> Metadata)
{
    /// <summary>
    /// Details repeats the message and metadata starts empty, so entries built without parsing
    /// still fill every record member.
    /// </summary>
    public LogLine(DateTime timestamp, LogLevel level, string category, string message)
        : this(
            timestamp,
            level,
            category,
            message,
            message,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
    {
    }

    /// <summary>
    /// Only the time of day is shown, e.g. "14:03:07 [warn] Disk low", so entries from different
    /// days look alike here.
    /// </summary>
    public string DisplayText => $"{Timestamp:HH:mm:ss} [{ShortLevel}] {Message}";

    /// <summary>
    /// The codes match the levels accepted by the first parse pattern; an undefined level gets four
    /// spaces so the bracketed column keeps its width.
    /// </summary>
    public string ShortLevel => Level switch
    {
        LogLevel.Info => "info",
        LogLevel.Warn => "warn",
        LogLevel.Error => "fail",
        LogLevel.Critical => "crit",
        LogLevel.Debug => "dbug",
        LogLevel.Trace => "trce",
        _ => "    "
    };

    /// <summary>
    /// Group 1 is the timestamp with milliseconds, 2 the level code, 3 the category up to the first
    /// ": " (lazy), and 4 the rest of the line.
    /// </summary>
    private static readonly Regex _pattern = new(
        @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) \[(info|warn|fail|crit|dbug|trce)\] (.+?): (.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Milliseconds are optional, levels may be short or long words in any case, and spaces may
    /// surround the colon; there is no category group.
    /// </summary>
    private static readonly Regex _journalPattern = new(
        @"^(?<timestamp>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d{3})?)\s+(?<level>info|information|warn|warning|error|err|fail|fatal|crit|critical|dbug|debug|trce|trace)\s*:\s*(?<message>.+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Same level-and-message shape without a timestamp; it is tried only after the journal pattern
    /// fails.
    /// </summary>
    private static readonly Regex _levelOnlyPattern = new(
        @"^(?<level>info|information|warn|warning|error|err|fail|fatal|crit|critical|dbug|debug|trce|trace)\s*:\s*(?<message>.+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Keys are 2 to 32 characters starting with a letter, and the lookbehind needs whitespace or
    /// start of text before them, so "url?id=5" yields nothing. Values stop at whitespace or ';',
    /// so "user=bob; id=7" gives user=bob and id=7.
    /// </summary>
    private static readonly Regex _metadataPattern = new(
        @"(?<!\S)([A-Za-z][A-Za-z0-9_.-]{1,31})=([^\s;]+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns null on no match so callers can fall through to the next format.
    /// </summary>
    public static LogLine? TryParse(string raw)
    {
        var match = _pattern.Match(raw);
        if (!match.Success)
        {
            return null;
        }

        // The pattern checks only the digit layout, so a value that is not a real date falls back
        // to the current UTC time.
        var timestamp = DateTime.TryParse(match.Groups[1].Value, out var parsed) ? parsed : DateTime.UtcNow;
        LogLevel level = match.Groups[2].Value switch
        {
            "info" => LogLevel.Info,
            "warn" => LogLevel.Warn,
            "fail" => LogLevel.Error,
            "crit" => LogLevel.Critical,
            "dbug" => LogLevel.Debug,
            "trce" => LogLevel.Trace,
            _ => LogLevel.Info
        };

        // The message is used twice: stripped of key=value tokens for Message, and unchanged for
        // Details.
        var message = match.Groups[4].Value;
        var metadata = ExtractMetadata(message);

        return new LogLine(
            timestamp,
            level,
            match.Groups[3].Value,
            NormalizeMessage(message),
            message,
            metadata);
    }

    /// <summary>
    /// Lines from either pattern get category "raw". Level-only lines carry no time, so they are
    /// stamped with the current UTC time.
    /// </summary>
    public static LogLine? TryParseJournalLine(string raw)
    {
        var match = _journalPattern.Match(raw);
        if (match.Success)
        {
            var timestamp = DateTime.TryParse(
                match.Groups["timestamp"].Value,
                out var parsed)
                    ? parsed
                    : DateTime.UtcNow;

            var message = match.Groups["message"].Value;
            var metadata = ExtractMetadata(message);

            return new LogLine(
                timestamp,
                ParseLevel(match.Groups["level"].Value),
                "raw",
                NormalizeMessage(message),
                message,
                metadata);
        }

        match = _levelOnlyPattern.Match(raw);
        if (!match.Success)
        {
            return null;
        }

        var messageWithoutTimestamp = match.Groups["message"].Value;
        var levelOnlyMetadata = ExtractMetadata(messageWithoutTimestamp);

        return new LogLine(
            DateTime.UtcNow,
            ParseLevel(match.Groups["level"].Value),
            "raw",
            NormalizeMessage(messageWithoutTimestamp),
            messageWithoutTimestamp,
            levelOnlyMetadata);
    }

    /// <summary>
    /// A parsed line, an unparsed stack-trace line, then another parsed line yield two entries, the
    /// first holding both of its lines in Details. Blank lines are skipped, so they neither close
    /// an entry nor add detail.
    /// </summary>
    public static IReadOnlyList<LogLine> ParseLines(IEnumerable<string> rawLines, DateTime fallbackTimestamp)
    {
        var entries = new List<LogLine>();
        PendingLogEntry? pending = null;

        foreach (var rawLine in rawLines)
        {
            if (string.IsNullOrWhiteSpace(rawLine))
            {
                continue;
            }

            // The bracketed format is tried first, so a line matching both keeps its category.
            var parsed = TryParse(rawLine) ?? TryParseJournalLine(rawLine);
            if (parsed is not null)
            {
                if (pending is not null)
                {
                    entries.Add(pending.Build());
                }

                pending = new PendingLogEntry(parsed);
            }
            else if (pending is not null)
            {
                pending.Append(rawLine);
            }
            else
            {
                var metadata = ExtractMetadata(rawLine);
                entries.Add(new LogLine(
                    fallbackTimestamp,
                    LogLevel.Info,
                    "raw",
                    NormalizeMessage(rawLine),
                    rawLine,
                    metadata));
            }
        }

        // The last open entry is only added here; without this the final entry would be lost.
        if (pending is not null)
        {
            entries.Add(pending.Build());
        }

        return entries;
    }

    /// <summary>
    /// "Saved - user=bob;" loses its token, collapses to "Saved - ;" and trims to "Saved". If
    /// nothing is left, as for "user=bob", the trimmed raw text is used instead.
    /// </summary>
    private static string NormalizeMessage(string rawMessage)
    {
        var cleaned = _metadataPattern.Replace(rawMessage, string.Empty);
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim(' ', '-', ';');

        return string.IsNullOrWhiteSpace(cleaned) ? rawMessage.Trim() : cleaned;
    }

    /// <summary>
    /// Case and surrounding whitespace are ignored; any unrecognised word maps to Info.
    /// </summary>
    private static LogLevel ParseLevel(string value)
        => value.Trim().ToLowerInvariant() switch
        {
            "info" or "information" => LogLevel.Info,
            "warn" or "warning" => LogLevel.Warn,
            "fail" or "error" or "fatal" or "err" => LogLevel.Error,
            "crit" or "critical" => LogLevel.Critical,
            "dbug" or "debug" => LogLevel.Debug,
            "trce" or "trace" => LogLevel.Trace,
            _ => LogLevel.Info
        };

    /// <summary>
    /// A repeated key keeps its last value, and keys compare case-insensitively, so "ID=1 id=2"
    /// keeps 2.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ExtractMetadata(string text)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in _metadataPattern.Matches(text))
        {
            metadata[match.Groups[1].Value] = match.Groups[2].Value;
        }

        return metadata;
    }

    /// <summary>
    /// Holds one parsed entry while continuation lines are gathered, until the next parsed line or
    /// the end of input.
    /// </summary>
    private sealed class PendingLogEntry
    {
        private readonly DateTime _timestamp;
        private readonly LogLevel _level;
        private readonly string _category;
        private readonly string _message;
        private readonly Dictionary<string, string> _metadata;
        private readonly List<string> _detailLines;

        public PendingLogEntry(LogLine seed)
        {
            _timestamp = seed.Timestamp;
            _level = seed.Level;
            _category = seed.Category;
            _message = seed.Message;
            // A separate dictionary, so appended metadata does not change the seed entry's map.
            _metadata = new Dictionary<string, string>(seed.Metadata, StringComparer.OrdinalIgnoreCase);
            // Details begins with the seed's message text, without its timestamp or level prefix.
            _detailLines = [seed.Details];
        }

        public void Append(string rawLine)
        {
            _detailLines.Add(rawLine);

            // A key found in a continuation line overrides the same key from earlier lines.
            foreach (var pair in ExtractMetadata(rawLine))
            {
                _metadata[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Detail lines are joined with the platform newline.
        /// </summary>
        public LogLine Build()
            => new(
                _timestamp,
                _level,
                _category,
                _message,
                string.Join(Environment.NewLine, _detailLines),
                _metadata);
    }
}
