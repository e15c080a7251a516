/*
 * Copies the bound log line's details text to the desktop clipboard when the row's copy button is
 * clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Watch.Views.Controls;

public partial class LogRow : UserControl
{
    public LogRow()
    {
        InitializeComponent();
        // If the markup has no button with this name, no handler is attached and copying is
        // unavailable.
        var copyButton = this.FindControl<Button>(nameof(CopyButton));
        if (copyButton is not null)
        {
            copyButton.Click += OnCopyClicked;
        }
    }

    private async void OnCopyClicked(object? sender, RoutedEventArgs e)
    {
        // Blank details are skipped, so the clipboard keeps its current contents.
        if (DataContext is not LogLineVm vm || string.IsNullOrWhiteSpace(vm.DetailsText))
        {
            return;
        }
        // The clipboard is reached through the main window, so under any other application
        // lifetime nothing is copied.
        if (global::Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var clipboard = lifetime.MainWindow?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(vm.DetailsText);
            }
        }
    }
}
