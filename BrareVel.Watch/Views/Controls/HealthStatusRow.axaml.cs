/*
 * Defines a row control with five styled properties (icon glyph, label, status, details, tone
 * brush) for its markup to bind to; each CLR property only forwards to GetValue or SetValue, so
 * bindings and styles go through the Avalonia property system.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace BrareVel.Watch.Views.Controls;

public partial class HealthStatusRow : UserControl
{
    /// <summary>
    /// Falls back to "#" when no glyph is given, while the three text properties below default to
    /// an empty string.
    /// </summary>
    public static readonly StyledProperty<string> IconGlyphProperty =
        AvaloniaProperty.Register<HealthStatusRow, string>(nameof(IconGlyph), "#");

    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<HealthStatusRow, string>(nameof(Label), string.Empty);

    public static readonly StyledProperty<string> StatusProperty =
        AvaloniaProperty.Register<HealthStatusRow, string>(nameof(Status), string.Empty);

    public static readonly StyledProperty<string> DetailsProperty =
        AvaloniaProperty.Register<HealthStatusRow, string>(nameof(Details), string.Empty);

    /// <summary>
    /// Registered with no default, so it would start as null; the constructor supplies a brush
    /// instead.
    /// </summary>
    public static readonly StyledProperty<IBrush?> ToneBrushProperty =
        AvaloniaProperty.Register<HealthStatusRow, IBrush?>(nameof(ToneBrush));

    public HealthStatusRow()
    {
        InitializeComponent();
        // Set as a local value, which outranks style setters, so a style alone cannot change this
        // white default.
        ToneBrush = Brushes.White;
    }

    public string IconGlyph
    {
        get => GetValue(IconGlyphProperty);
        set => SetValue(IconGlyphProperty, value);
    }

    public string Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Status
    {
        get => GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public string Details
    {
        get => GetValue(DetailsProperty);
        set => SetValue(DetailsProperty, value);
    }

    public IBrush? ToneBrush
    {
        get => GetValue(ToneBrushProperty);
        set => SetValue(ToneBrushProperty, value);
    }
}
