/*
 * Copies the bound result's Details text to the desktop clipboard when the row's copy button is
 * clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Watch.Views.Controls;

public partial class ScriptResultRow : UserControl
{
    public ScriptResultRow()
    {
        InitializeComponent();

        // If the markup has no CopyButton, no handler is attached.
        if (this.FindControl<Button>("CopyButton") is { } copyButton)
            copyButton.Click += OnCopyClicked;
    }

    private async void OnCopyClicked(object? sender, RoutedEventArgs e)
    {
        // Skips rows not bound to a ScriptResultVm, or whose Details is null, empty or whitespace.
        if (DataContext is not ScriptResultVm item || string.IsNullOrWhiteSpace(item.Details))
            return;

        // Without a desktop lifetime or main window, the click does nothing.
        if (global::Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { } lifetime &&
            lifetime.MainWindow?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(item.Details);
        }
    }
}
