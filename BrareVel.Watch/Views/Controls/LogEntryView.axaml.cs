/*
 * Avalonia user control whose content is defined in its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrareVel.Watch.Views.Controls;

public partial class LogEntryView : UserControl
{
    public LogEntryView()
    {
        // Builds the XAML-defined child controls; without this call the control shows nothing.
        InitializeComponent();
    }
}
