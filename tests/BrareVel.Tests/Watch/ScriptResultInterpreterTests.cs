using BrareVel.Watch.Services;

namespace BrareVel.Tests.Watch;

public sealed class ScriptResultInterpreterTests
{
    private readonly ScriptResultInterpreter _interpreter = new();

    [Fact]
    public void A_failed_command_is_an_error_summarised_by_its_first_error_line_else_its_own_last_line()
    {
        // The first line starting with "Error" wins over the later "Failed" line.
        var result = _interpreter.Interpret(false, "Checking service...\nError: unit brarevel-agent not found\nFailed: exit code 5\n");

        Assert.Equal("Error", result.Tone);
        Assert.Equal("Error: unit brarevel-agent not found", result.Summary);
        // With no Error line, the summary is the last line before the exit-code trailer.
        Assert.Equal("mirerio: agent is not running", _interpreter.Interpret(false, "$ mirerio status brarevel\nActive: inactive (dead)\nmirerio: agent is not running\nExit code 3.").Summary);
    }

    [Fact]
    public void A_successful_command_that_warns_is_a_warning()
    {
        // A successful run that has a warning line gets the Warning tone, and that line becomes
        // the summary.
        var result = _interpreter.Interpret(true, "Doctor\nwarning: disk 91% full\nAll checks done.");

        Assert.Equal("Warning", result.Tone);
        Assert.Equal("warning: disk 91% full", result.Summary);
    }

    [Fact]
    public void A_clean_success_is_summarised_by_its_last_line_or_a_default()
    {
        Assert.Equal(new ScriptResultInterpretation("Success", "Service restarted."), _interpreter.Interpret(true, "$ mirerio restart brarevel\nRestarting...\nService restarted.\nExit code 0."));
        // Only the command echo, a blank line and the exit line are left, so the default text is
        // used.
        Assert.Equal(new ScriptResultInterpretation("Success", "Command finished successfully."), _interpreter.Interpret(true, "$ mirerio restart brarevel\n  \nExit code 0."));
    }
}
