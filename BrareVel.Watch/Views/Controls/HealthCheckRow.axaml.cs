/*
 * Row control whose label text, value text and optional state brush are Avalonia styled
 * properties, so markup can bind or style them; each CLR property forwards to GetValue/SetValue.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrareVel.Watch.Views.Controls;

public partial class HealthCheckRow : UserControl
{
    /// <summary>
    /// Label and Value default to an empty string, not null.
    /// </summary>
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<HealthCheckRow, string>(nameof(Label), string.Empty);

    public static readonly StyledProperty<string> ValueProperty =
        AvaloniaProperty.Register<HealthCheckRow, string>(nameof(Value), string.Empty);

    /// <summary>
    /// No default is given, so StateBrush is null until set.
    /// </summary>
    public static readonly StyledProperty<Avalonia.Media.IBrush?> StateBrushProperty =
        AvaloniaProperty.Register<HealthCheckRow, Avalonia.Media.IBrush?>(nameof(StateBrush));

    public string Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Avalonia.Media.IBrush? StateBrush
    {
        get => GetValue(StateBrushProperty);
        set => SetValue(StateBrushProperty, value);
    }

    public HealthCheckRow()
    {
        // Loads the control's markup before any use.
        InitializeComponent();
    }
}
