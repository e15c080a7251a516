/*
 * Defines a header pill control with six styled properties: icon glyph, label, value text, value
 * brush, percent and hint. Each CLR property is a thin wrapper over GetValue/SetValue, so
 * bindings, styles and change notification all go through Avalonia's property system.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BrareVel.Watch.Views.Controls;

public partial class HeaderStatusPill : UserControl
{
    /// <summary>
    /// The glyph defaults to "#" until a value is set or bound.
    /// </summary>
    public static readonly StyledProperty<string> IconGlyphProperty =
        AvaloniaProperty.Register<HeaderStatusPill, string>(nameof(IconGlyph), "#");

    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<HeaderStatusPill, string>(nameof(Label), string.Empty);

    public static readonly StyledProperty<string> ValueTextProperty =
        AvaloniaProperty.Register<HeaderStatusPill, string>(nameof(ValueText), string.Empty);

    /// <summary>
    /// Registered with no default, so it would be null; the constructor supplies white instead.
    /// </summary>
    public static readonly StyledProperty<IBrush?> ValueBrushProperty =
        AvaloniaProperty.Register<HeaderStatusPill, IBrush?>(nameof(ValueBrush));

    /// <summary>
    /// No coercion or validation is registered, so any double, including negatives or values above
    /// 100, is stored unchanged.
    /// </summary>
    public static readonly StyledProperty<double> PercentProperty =
        AvaloniaProperty.Register<HeaderStatusPill, double>(nameof(Percent), 0);

    public static readonly StyledProperty<string> HintProperty =
        AvaloniaProperty.Register<HeaderStatusPill, string>(nameof(Hint), string.Empty);

    public HeaderStatusPill()
    {
        InitializeComponent();
        // This assigns a local value, which outranks style setters in Avalonia. A style targeting
        // ValueBrush will not take effect; only direct assignment or a binding can replace white.
        ValueBrush = Brushes.White;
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

    public string ValueText
    {
        get => GetValue(ValueTextProperty);
        set => SetValue(ValueTextProperty, value);
    }

    public IBrush? ValueBrush
    {
        get => GetValue(ValueBrushProperty);
        set => SetValue(ValueBrushProperty, value);
    }

    public double Percent
    {
        get => GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public string Hint
    {
        get => GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }
}
