using System.Text.RegularExpressions;

namespace BrareVel.Watch.Services;

/// <summary>
/// Tone is one of the tones ScriptResultVm colours: "Success", "Warning" or "Error".
/// </summary>
public sealed record ScriptResultInterpretation(string Tone, string Summary);

/// <summary>
/// Reads a finished command's outcome and output and says how the result card should look: a
/// failed command is an Error, a command that succeeded but printed warnings is a Warning, anything
/// else a Success. The summary is the output line that best says what happened.
/// </summary>
public sealed class ScriptResultInterpreter
{
    private const int MaxSummaryLength = 160;

    private static readonly Regex WarningLine = new(@"\b(warn|warning)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ErrorLine = new(@"\b(error|failed|failure|fatal|denied|not found)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // The runner's own lines around the output ("$ command", "Exit code N.") are not the command's words.
    private static readonly Regex RunnerLine = new(@"^(\$ .*|Exit code -?\d+\.)$", RegexOptions.Compiled);

    public ScriptResultInterpretation Interpret(bool success, string? details)
    {
        var lines = (details ?? string.Empty)
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !RunnerLine.IsMatch(line))
            .ToList();

        if (!success)
        {
            // The first error line is usually the cause; later ones tend to be its consequences.
            var cause = lines.FirstOrDefault(ErrorLine.IsMatch) ?? lines.LastOrDefault();
            return new ScriptResultInterpretation("Error", Shorten(cause, "Command failed."));
        }

        var warning = lines.FirstOrDefault(WarningLine.IsMatch);
        if (warning is not null)
        {
            return new ScriptResultInterpretation("Warning", Shorten(warning, "Command finished with warnings."));
        }

        // A successful command's last line is normally its closing message.
        return new ScriptResultInterpretation("Success", Shorten(lines.LastOrDefault(), "Command finished successfully."));
    }

    private static string Shorten(string? line, string fallback)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return fallback;
        }

        return line.Length <= MaxSummaryLength ? line : line[..(MaxSummaryLength - 1)] + "…";
    }
}
