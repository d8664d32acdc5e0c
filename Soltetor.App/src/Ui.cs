/*
 * Static factories that build WPF controls in code, reading styles and brushes by key from the
 * application's resources. Text and Icon are the basic pieces. Row, Section and Page compose them
 * into grouped, settings-style layouts. Button, IconButton, Field and Switch connect a callback to
 * the control and, except Button, set an automation name. Res reads each value once when the
 * control is built, so brushes set this way do not follow a later resource swap, unlike
 * SetResourceReference.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Soltetor.App.Controls;

namespace Soltetor.App;

/// <summary>Window-building helpers shared by every screen, in a code-first style.</summary>
public static class Ui
{
    /// <summary>
    /// Direct cast of the application-level resource; the key must exist there with a value of type
    /// T.
    /// </summary>
    public static T Res<T>(string key) => (T)Application.Current.Resources[key];
    public static Brush Brush(string key) => Res<Brush>(key);

    public static TextBlock Text(string text, string style = "Body", Brush? color = null, double? size = null, bool wrap = true, bool trim = false)
    {
        TextBlock t = new() { Text = text, Style = Res<Style>(style) };
        if (color != null) t.Foreground = color;
        if (size != null) t.FontSize = size.Value;
        // Headline and Caption keep whatever wrapping their style gives them; every other style
        // wraps when wrap is true.
        if (wrap && style != "Headline" && style != "Caption") t.TextWrapping = TextWrapping.Wrap;
        // trim keeps the text to one line, cut with an ellipsis.
        if (trim) { t.TextWrapping = TextWrapping.NoWrap; t.TextTrimming = TextTrimming.CharacterEllipsis; }
        return t;
    }

    /// <summary>Icon-font glyph as a sized, centred text.</summary>
    public static TextBlock Icon(string glyph, double size = 16, Brush? color = null)
        => new() { Text = glyph, FontFamily = Soltetor.App.Controls.Icons.Font, FontSize = size,
            Foreground = color ?? Brush("Deep"), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center };

    /// <summary>Check marks (one for delivered, two for read) drawn as strokes in the given brush.
    /// Scales with <paramref name="height"/>.</summary>
    public static System.Windows.Shapes.Path Ticks(bool twice, Brush brush, double height = 11)
    {
        // Coordinates below are drawn in an 11-unit-high box. With height 22 the scale is 2, so
        // the path is 32 wide with a 2.8 stroke.
        double scale = height / 11;                       // the geometry's own height
        System.Windows.Media.PathGeometry geometry = new();
        // Adds one open, unfilled two-segment stroke from the first point through the second to
        // the third, each point scaled.
        void Tick(double x1, double y1, double x2, double y2, double x3, double y3)
        {
            System.Windows.Media.PathFigure f = new()
                { StartPoint = new System.Windows.Point(x1 * scale, y1 * scale), IsClosed = false, IsFilled = false };
            f.Segments.Add(new System.Windows.Media.LineSegment(
                new System.Windows.Point(x2 * scale, y2 * scale), true));
            f.Segments.Add(new System.Windows.Media.LineSegment(
                new System.Windows.Point(x3 * scale, y3 * scale), true));
            geometry.Figures.Add(f);
        }
        if (twice)  // read: both checks
        {
            // The second check is shifted right and ends at x = 15, inside the 16-unit width.
            Tick(1.0, 6.4, 4.0, 9.4, 10.9, 1.2);
            Tick(7.4, 7.8, 9.1, 9.4, 15.0, 1.2);
        }
        else        // delivered: a single check
            Tick(2.6, 6.4, 5.6, 9.4, 12.5, 1.2);
        // Round caps and joins soften the thin strokes; pixel snapping is turned off so that
        // fractional scaled coordinates are not moved to pixel edges.
        return new System.Windows.Shapes.Path
        {
            Data = geometry, Stroke = brush, StrokeThickness = 1.4 * scale,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            Width = 16 * scale, Height = height, VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = false,
        };
    }

    public static Button Button(string text, Action onClick, string style = "GlassButton", bool enabled = true)
    {
        Button b = new() { Content = text, Style = Res<Style>(style), IsEnabled = enabled };
        // The event arguments are dropped; onClick runs once for each click.
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Icon-only button with a tooltip that doubles as its accessible name.</summary>
    public static Button IconButton(string glyph, string tooltip, Action onClick, double size = 17)
    {
        // No Foreground on the TextBlock — it'd shadow the button's hover/pressed/disabled
        // triggers (a local value always beats a trigger). Let the ControlTemplate set it.
        TextBlock icon = Icon(glyph, size);
        // Icon always sets a local Foreground ("Deep" by default), so it has to be cleared here.
        icon.ClearValue(TextBlock.ForegroundProperty);
        Button b = new()
        {
            Content = icon,
            Style = Res<Style>("IconButton"),
            ToolTip = tooltip,
            Padding = new Thickness(8),
        };
        // A glyph gives no readable text, so the tooltip also becomes the automation name.
        SetAccessibleName(b, tooltip);
        b.Click += (_, _) => onClick();
        return b;
    }

    private static void SetAccessibleName(DependencyObject d, string name)
        => System.Windows.Automation.AutomationProperties.SetName(d, name);

    public static TextBox Field(string placeholder, string text = "", bool multiline = false, Action? onEnter = null)
    {
        // The placeholder is kept in Tag and is also used as the automation name; the initial text
        // may be empty.
        TextBox t = new() { Style = Res<Style>("GlassTextBox"), Tag = placeholder, Text = text };
        SetAccessibleName(t, placeholder);
        if (multiline) { t.AcceptsReturn = true; t.TextWrapping = TextWrapping.Wrap; t.MinHeight = 90; t.VerticalContentAlignment = VerticalAlignment.Top; }
        if (onEnter != null)
            t.KeyDown += (_, e) => { if (e.Key == Key.Enter) { onEnter(); e.Handled = true; } };
        return t;
    }

    /// <summary>An inset section: header → rounded grouped card of rows → footer.</summary>
    public static FrameworkElement Section(string? header = null, string? footer = null, params UIElement[] children)
    {
        // The 22-unit bottom margin separates consecutive sections.
        StackPanel stack = new() { Margin = new Thickness(0, 0, 0, 22) };
        if (header != null) stack.Children.Add(new TextBlock
        {
            Text = header, Style = Res<Style>("SectionHeader"), Margin = new Thickness(4, 0, 0, 6),
        });

        StackPanel card = new();
        // Dividers go only between children. Three rows give two dividers; with no children the
        // card is still drawn, empty.
        for (int i = 0; i < children.Length; i++)
        {
            if (i > 0) card.Children.Add(Divider());
            card.Children.Add(children[i]);
        }
        stack.Children.Add(new Border { Style = Res<Style>("GlassCard"), Child = card });

        if (footer != null) stack.Children.Add(new TextBlock
        {
            Text = footer, Style = Res<Style>("Caption"), TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None, Margin = new Thickness(4, 6, 4, 0),
        });
        return stack;
    }

    /// <summary>
    /// A 0.8-high filled border serves as the hairline between rows.
    /// </summary>
    public static Border Divider() => new() { Height = 0.8, Background = Brush("Separator") };

    /// <summary>A settings row: optional leading icon · title + secondary detail (which
    /// wraps instead of clipping) · trailing widget · chevron for navigation rows (set
    /// <paramref name="chevron"/> false and give <paramref name="onClick"/> to make the whole
    /// row clickable without reading as a disclosure).</summary>
    public static FrameworkElement Row(string title, string? subtitle = null, string? icon = null,
        Action? onClick = null, UIElement? trailing = null, Brush? titleColor = null, bool chevron = true)
    {
        Grid grid = new() { MinHeight = 40, Margin = new Thickness(0, 7, 0, 7) };
        // With no icon the first column is Auto and holds nothing, so it takes no width and the
        // text starts at the left edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = icon != null ? new GridLength(28) : GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (icon != null)
        {
            TextBlock i = Icon(icon, 16, Brush("Mute"));
            i.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(i);
        }

        StackPanel textPanel = new() { VerticalAlignment = VerticalAlignment.Center };
        textPanel.Children.Add(new TextBlock
        {
            Text = title, FontSize = 14, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap,
            Foreground = titleColor ?? Brush("Ink"),
        });
        if (subtitle != null) textPanel.Children.Add(new TextBlock
        {
            Text = subtitle, Style = Res<Style>("Caption"), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None,
        });
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        StackPanel trail = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (trailing != null) trail.Children.Add(trailing);
        // The chevron appears only on clickable rows that did not opt out. Any trailing widget
        // stays to its left.
        if (onClick != null && chevron) trail.Children.Add(Icon("\uE76C", 11, Brush("Secondary")));
        Grid.SetColumn(trail, 2);
        grid.Children.Add(trail);

        // Rows without onClick are returned as the bare grid. Clickable rows are wrapped in a
        // RowButton named after the title.
        if (onClick == null) return grid;
        Button b = new() { Style = Res<Style>("RowButton"), Content = grid };
        SetAccessibleName(b, title);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static CheckBox Switch(bool on, Action<bool> changed, string name)
    {
        // IsChecked is set before the handlers are attached, so building the switch never calls
        // changed. Later changes, whether from the user or from code, call changed.
        CheckBox c = new() { Style = Res<Style>("Switch"), IsChecked = on };
        SetAccessibleName(c, name);
        c.Checked += (_, _) => changed(true);
        c.Unchecked += (_, _) => changed(false);
        return c;
    }

    /// <summary>Right-aligned primary/cancel button row.</summary>
    public static StackPanel Buttons(params UIElement[] buttons)
    {
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        foreach (UIElement b in buttons)
        {
            // Each button's margin is replaced with a 10-unit left gap, which also applies to the
            // first one.
            if (b is FrameworkElement f) f.Margin = new Thickness(10, 0, 0, 0);
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>A navigation-pane page: large title + subtitle + a content column
    /// (max 680 wide), scroll-wrapped.</summary>
    public static FrameworkElement Page(string title, string? subtitle = null, UIElement? trailing = null,
        params UIElement[] body)
    {
        // MaxWidth caps the readable column at 680 on wide windows; the side margins apply at
        // every width.
        StackPanel column = new() { MaxWidth = 680, Margin = new Thickness(28, 0, 28, 28) };

        // Header: title, the action buttons filling the row's right, and the hairline that
        // divides it from the body.
        DockPanel header = new() { LastChildFill = true, MinHeight = 52 };
        // Trailing must be added before the heading. The DockPanel's last child fills the space
        // that remains, so the heading takes the width left of the right-docked actions.
        if (trailing != null)
        {
            if (trailing is FrameworkElement t) t.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(trailing, Dock.Right);
            header.Children.Add(trailing);
        }
        TextBlock heading = Text(title, "BarTitle", wrap: false);
        heading.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(heading);
        column.Children.Add(new Border
        {
            BorderBrush = Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 4, 0, 0), Child = header,
        });

        // Used only when there is no subtitle, standing in for the subtitle's 16-unit bottom
        // margin so the body starts at a similar distance.
        Border headerSpacer = new() { Height = 16 };
        if (subtitle != null)
        {
            TextBlock summary = Text(subtitle, "Body", Brush("Secondary"), 13.5);
            summary.Margin = new Thickness(0, 12, 0, 16);
            column.Children.Add(summary);
        }
        else
            column.Children.Add(headerSpacer);

        foreach (UIElement element in body) column.Children.Add(element);
        // Horizontal scrolling is disabled so the column is measured against the viewport width,
        // which lets text wrap and MaxWidth apply.
        return new ScrollViewer
        {
            Content = column,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brush("Background"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>A centred empty-state placeholder: large icon, title and explanatory text.</summary>
    public static FrameworkElement Empty(string glyph, string title, string text)
    {
        // MaxWidth 420 keeps the centred explanatory text in a narrow, readable block.
        StackPanel stack = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(32), MaxWidth = 420 };
        stack.Children.Add(Icon(glyph, 40, Brush("Mute")));
        TextBlock heading = Text(title, "Body", size: 15);
        heading.FontWeight = FontWeights.Medium;
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new Thickness(0, 12, 0, 6);
        stack.Children.Add(heading);
        TextBlock body = Text(text, "Body", Brush("Secondary"), 13.5);
        body.TextAlignment = TextAlignment.Center;
        stack.Children.Add(body);
        return stack;
    }

    /// <summary>A round count pill.</summary>
    public static Border Badge(int count)
    {
        // Height 18 with corner radius 9 gives a circle for one digit; longer counts widen
        // MinWidth and the padding into a pill. The text is count as is, with no cap.
        Border badge = new()
        {
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Background = Brush("Bubble"), CornerRadius = new CornerRadius(9), MinWidth = 18, Height = 18,
            Padding = new Thickness(5, 0, 5, 0),
        };
        badge.Child = new TextBlock
        {
            Text = count.ToString(), Foreground = Brush("BubbleText"), FontSize = 11, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        return badge;
    }

    /// <summary>A round unread-count pill, capped at "99+", with an accessible name.</summary>
    public static Border UnseenBadge(int count, string? label = null)
    {
        Border badge = new()
        {
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Background = Brush("Bubble"), CornerRadius = new CornerRadius(9), MinWidth = 18, Height = 18,
            Padding = new Thickness(5, 0, 5, 0),
        };
        badge.Child = new TextBlock
        {
            Text = count > 99 ? "99+" : count.ToString(), Foreground = Brush("BubbleText"), FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // A caller-supplied label replaces the default "{count} new" name.
        SetAccessibleName(badge, label ?? $"{count} new");
        return badge;
    }
}
