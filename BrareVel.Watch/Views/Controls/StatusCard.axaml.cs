/*
 * Defines a user control that shows a title, a summary and details. Each is a styled string
 * property with an empty-string default, so markup can bind or style it, and the CLR wrappers only
 * forward to the property system.
 */
using Avalonia;
using Avalonia.Controls;

namespace BrareVel.Watch.Views.Controls;

public partial class StatusCard : UserControl
{
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<StatusCard, string>(nameof(Title), string.Empty);
    public static readonly StyledProperty<string> SummaryProperty = AvaloniaProperty.Register<StatusCard, string>(nameof(Summary), string.Empty);
    public static readonly StyledProperty<string> DetailsProperty = AvaloniaProperty.Register<StatusCard, string>(nameof(Details), string.Empty);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Summary
    {
        get => GetValue(SummaryProperty);
        set => SetValue(SummaryProperty, value);
    }

    public string Details
    {
        get => GetValue(DetailsProperty);
        set => SetValue(DetailsProperty, value);
    }

    /// <summary>
    /// Loads the control's compiled XAML so the bound elements exist.
    /// </summary>
    public StatusCard()
        => InitializeComponent();
}
