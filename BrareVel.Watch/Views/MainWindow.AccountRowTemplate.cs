/*
 * Builds in code the visual for one account-import row: a bordered six-column grid whose cells
 * bind by property path to the row's data context. The static template calls BuildAccountRow for
 * each item, so each row gets its own controls and bindings. AddRowCell fills the plain text
 * columns, while the status pill in column 1 is built inline. All colors are fixed ARGB values
 * except the status background and text brush, which come from the bound item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
using BrareVel.Watch.Services;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Watch.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The account-imports page names this in its XAML (x:Static), so the code-built row is its
    /// item template without any wiring in the constructor.
    /// </summary>
    public static IDataTemplate AccountRowTemplate { get; } = new FuncDataTemplate<AccountImportRowVm>((_, _) => BuildAccountRow());

    /// <summary>
    /// Creates a new, unshared control tree on each call; its bindings resolve against whatever
    /// DataContext the items control later assigns to the row.
    /// </summary>
    private static Control BuildAccountRow()
    {
        var row = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1F2A3B)),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(18, 14, 18, 14)
        };
        // Hovering anywhere on the row shows ErrorDetail as its tooltip.
        row.Bind(ToolTip.TipProperty, new Binding("ErrorDetail"));

        // Star widths split the row proportionally, and the six columns match the indices 0–5 used
        // below.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,1.2*,1.3*,0.9*,1.3*,1.3*")
        };
        row.Child = grid;

        AddRowCell(grid, 0, "Email", 0xFFF4F8FF, 13);

        // A 999 corner radius fully rounds the ends into a pill for any text length.
        var status = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 1);
        status.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));

        var statusText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        status.Child = statusText;
        grid.Children.Add(status);

        // A nested path that binds Step on the item's Source object.
        AddRowCell(grid, 2, "Source.Step", 0xFF9FB0C4, 12);
        AddRowCell(grid, 3, "ImportedVia", 0xFF9FB0C4, 12);
        AddRowCell(grid, 4, "CreatedText", 0xFF8FA0B5, 12);
        AddRowCell(grid, 5, "UpdatedText", 0xFF8FA0B5, 12);

        return row;
    }

    /// <summary>
    /// color is an ARGB uint, so a leading FF byte, as in 0xFF9FB0C4, means fully opaque.
    /// </summary>
    private static void AddRowCell(Grid grid, int column, string path, uint color, double fontSize)
    {
        var cell = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(color)),
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center
        };
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        // Column 0 is the Grid default, so the setter is needed only for other columns.
        if (column != 0)
        {
            Grid.SetColumn(cell, column);
        }
        grid.Children.Add(cell);
    }
}
