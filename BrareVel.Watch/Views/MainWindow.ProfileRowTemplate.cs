/*
 * Builds, entirely in code, the visual row used for each profile in the profiles list. The static
 * template ignores the item it is given and calls BuildProfileRow for a fresh control tree, which
 * then draws its values from the inherited DataContext through named bindings. BuildProfileRow
 * lays nine cells across a star-sized grid and calls BuildCapabilityBadge for the three capability
 * badges and BuildRowButton for the two action buttons. The buttons get their commands from the
 * window's data context and pass the row's own item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Watch.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The profiles page names this in its XAML (x:Static), so the code-built row is its item
    /// template without any wiring in the constructor.
    /// </summary>
    public static IDataTemplate ProfileRowTemplate { get; } = new FuncDataTemplate<ProfileRowVm>((_, _) => BuildProfileRow());

    /// <summary>
    /// Returns a new, unshared tree on each call, so each row holds its own controls. Every binding
    /// path names a property on the row's DataContext; a mistyped path fails silently and leaves
    /// that cell empty rather than throwing.
    /// </summary>
    internal static Control BuildProfileRow()
    {
        // Star widths add up to 11.7, so each column gets its weight divided by 11.7 of the grid
        // width. For 1170 px of grid, column 0 gets 230 px and column 8 gets 95 px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2.3*,1.45*,1.15*,1.15*,1.15*,1.15*,1.35*,1.05*,0.95*")
        };

        // Auto then star, so the avatar keeps its fixed 38 px and the name and details take
        // whatever is left of column 0.
        var identity = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(identity, 0);
        // A corner radius far above half the 38 px size rounds the square into a circle; the same
        // 999 value turns the later badges into pills.
        identity.Children.Add(new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(999),
            [!Border.BackgroundProperty] = new Binding("AvatarBackground"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("AvatarText"),
                Foreground = Brush.Parse("#FFFFFF"),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });

        // Column 1 here is the inner identity grid's column, not the outer grid's, so this sits
        // beside the avatar inside column 0.
        var details = new StackPanel { Margin = new Thickness(12, 0, 0, 0), Spacing = 3 };
        Grid.SetColumn(details, 1);
        details.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("ProfileName"),
            Foreground = Brush.Parse("#F4F8FF"),
            FontWeight = FontWeight.SemiBold,
            FontSize = 15
        });
        // Wrapping lets long identity details grow the row's height instead of being cut off at
        // the column edge.
        details.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("IdentityDetails"),
            Foreground = Brush.Parse("#8FA0B5"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        identity.Children.Add(details);
        grid.Children.Add(identity);

        var capabilities = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        // This is column 1 of the outer grid, separate from the details panel placed in the
        // identity grid's own column 1.
        Grid.SetColumn(capabilities, 1);
        // Each badge reads its brush and glyph from its own pair of properties, so the three
        // capabilities can show different states.
        capabilities.Children.Add(BuildCapabilityBadge("Post", "PostCapabilityBrush", "PostCapabilityGlyph"));
        capabilities.Children.Add(BuildCapabilityBadge("Comment", "CommentCapabilityBrush", "CommentCapabilityGlyph"));
        capabilities.Children.Add(BuildCapabilityBadge("Warm Up", "WarmupCapabilityBrush", "WarmupCapabilityGlyph"));
        grid.Children.Add(capabilities);

        var state = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 6 };
        Grid.SetColumn(state, 2);
        // Both the pill's fill and its text colour are bound, so the state's look comes wholly
        // from the item.
        state.Children.Add(new Border
        {
            [!Border.BackgroundProperty] = new Binding("StateBackground"),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("State"),
                [!TextBlock.ForegroundProperty] = new Binding("StateBrush"),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            }
        });
        state.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StateDetailText"),
            Foreground = Brush.Parse("#5FB2FF"),
            FontSize = 12
        });
        grid.Children.Add(state);

        var lastUsed = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        Grid.SetColumn(lastUsed, 3);
        lastUsed.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LastUsedText"),
            Foreground = Brush.Parse("#E8EEF8")
        });
        lastUsed.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LastUsedRelativeText"),
            Foreground = Brush.Parse("#8FA0B5"),
            FontSize = 12
        });
        grid.Children.Add(lastUsed);

        // Plain text cells without a panel, centred vertically against the taller identity cell.
        var lastPostTarget = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LastPostTargetText"),
            Foreground = Brush.Parse("#C9D6E6"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(lastPostTarget, 4);
        grid.Children.Add(lastPostTarget);

        var lastCommentTarget = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("LastCommentTargetText"),
            Foreground = Brush.Parse("#C9D6E6"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(lastCommentTarget, 5);
        grid.Children.Add(lastCommentTarget);

        var cooldown = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        Grid.SetColumn(cooldown, 6);
        cooldown.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CooldownPrimaryText"),
            Foreground = Brush.Parse("#F2C24C"),
            FontWeight = FontWeight.SemiBold
        });
        // IsVisible false takes the line out of layout, so a row with no secondary text shows only
        // the primary line without a blank gap.
        cooldown.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CooldownSecondaryText"),
            Foreground = Brush.Parse("#8FA0B5"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("HasCooldownSecondaryText")
        });
        grid.Children.Add(cooldown);

        // Sized to its text and left-aligned, so the pill does not stretch across the 1.05-weight
        // column.
        var verification = new Border
        {
            [!Border.BackgroundProperty] = new Binding("VerificationBackground"),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 5, 10, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("VerificationText"),
                [!TextBlock.ForegroundProperty] = new Binding("VerificationBrush"),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            }
        };
        Grid.SetColumn(verification, 7);
        grid.Children.Add(verification);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 8);
        // The path starts with DataContext because the binding source is the Window found as an
        // ancestor, not the row item.
        actions.Children.Add(BuildRowButton("View", "DataContext.SelectProfileRowCommand"));
        actions.Children.Add(BuildRowButton("Copy", "DataContext.CopyProfileRowInfoCommand"));
        grid.Children.Add(actions);

        // Only the top edge is drawn, giving a one-pixel divider above each row; the 18 px side
        // padding comes off the width before the grid shares it out.
        return new Border
        {
            BorderBrush = Brush.Parse("#1F2A3B"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(18, 14, 18, 14),
            Child = grid
        };
    }

    /// <summary>
    /// The label is fixed text while the glyph and brush come from bindings. The brush path is
    /// bound to both the ring and the glyph colour, so the two always match.
    /// </summary>
    private static Control BuildCapabilityBadge(string label, string brushPath, string glyphPath)
    {
        var badge = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        badge.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Brush.Parse("#8A98AB"),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        // The dark fixed fill stays the same for every state; only the ring and glyph carry the
        // bound colour.
        badge.Children.Add(new Border
        {
            Width = 28,
            Height = 28,
            Background = Brush.Parse("#101723"),
            [!Border.BorderBrushProperty] = new Binding(brushPath),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Margin = new Thickness(0, 6, 0, 0),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(glyphPath),
                [!TextBlock.ForegroundProperty] = new Binding(brushPath),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        return badge;
    }

    /// <summary>
    /// The command is looked up on the nearest ancestor Window's data context, since the row item
    /// is not where the command lives. A pathless binding makes the parameter the row's own
    /// DataContext, so the command learns which profile was clicked.
    /// </summary>
    private static Button BuildRowButton(string content, string commandPath)
    {
        // The toolbar class links the button to the window's styles, while the locally set brushes
        // and padding take precedence over style values for those properties.
        return new Button
        {
            Classes = { "toolbar" },
            Content = content,
            [!Button.CommandProperty] = new Binding(commandPath)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            },
            [!Button.CommandParameterProperty] = new Binding(),
            Background = Brush.Parse("#172536"),
            Foreground = Brush.Parse("#D8E4F5"),
            Padding = new Thickness(10, 6, 10, 6)
        };
    }
}
