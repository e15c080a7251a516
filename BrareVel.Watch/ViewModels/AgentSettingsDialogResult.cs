/*
 * Outcomes of the agent settings dialog: save only, or save and restart.
 */
namespace BrareVel.Watch.ViewModels;

public enum AgentSettingsDialogResult
{
    SaveOnly,
    SaveAndRestart
}
