/*
 * Dialog window whose buttons close it, returning null for cancel or an AgentSettingsDialogResult
 * that says whether to save only or save and restart.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Watch.Views;

public sealed partial class AgentSettingsWindow : Window
{
    public AgentSettingsWindow()
    {
        InitializeComponent();
    }

    private void CancelClick(object? sender, RoutedEventArgs e)
    {
        // A null result, rather than an enum value, marks the dialog as cancelled.
        Close(null);
    }

    private void SaveClick(object? sender, RoutedEventArgs e)
    {
        Close(AgentSettingsDialogResult.SaveOnly);
    }

    private void SaveAndRestartClick(object? sender, RoutedEventArgs e)
    {
        Close(AgentSettingsDialogResult.SaveAndRestart);
    }
}
