/*
 * A card control with four styled properties (title, value text, percent, value brush); each CLR
 * wrapper only reads or writes its registered property, so bindings, styles and change
 * notification all go through Avalonia's property system.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BrareVel.Watch.Views.Controls;

public partial class MetricCard : UserControl
{
    /// <summary>
    /// Defaults to an empty string, so an unset title reads as empty rather than null.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<MetricCard, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<string> ValueTextProperty =
        AvaloniaProperty.Register<MetricCard, string>(nameof(ValueText), string.Empty);

    /// <summary>
    /// No coercion or validation is registered, so any double, including negatives or values above
    /// 100, is stored as given.
    /// </summary>
    public static readonly StyledProperty<double> PercentProperty =
        AvaloniaProperty.Register<MetricCard, double>(nameof(Percent), 0d);

    /// <summary>
    /// No default is given, so the brush is null until set.
    /// </summary>
    public static readonly StyledProperty<IBrush?> ValueBrushProperty =
        AvaloniaProperty.Register<MetricCard, IBrush?>(nameof(ValueBrush));

    public MetricCard()
    {
        // Loads the paired XAML content for this control.
        InitializeComponent();
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string ValueText
    {
        get => GetValue(ValueTextProperty);
        set => SetValue(ValueTextProperty, value);
    }

    public double Percent
    {
        get => GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public IBrush? ValueBrush
    {
        get => GetValue(ValueBrushProperty);
        set => SetValue(ValueBrushProperty, value);
    }
}
