/*
 * Builds the WPF pieces of a settings page in code, from headings and captions through toggles,
 * segmented pickers and buttons, to ruled lists of rows. Every text piece comes from the private
 * Label helper, and the named controls get their screen-reader names through Name. Callers get
 * change and click reports through the delegates they pass in, and no state is kept between calls.
 * Spacing follows one scheme: 28 above a section (Heading, Rule) and 12 above a field, toggle,
 * action or list.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Soltetor.App.Views;

/// A small factory for the settings form.
///
/// Every control takes a name, so that a screen reader can
/// announce it.
internal static class SettingsForm
{
    static void Name(DependencyObject d, string name) =>
        AutomationProperties.SetName(d, name);

    /// <summary>
    /// With wrap on, text flows onto more lines and is never cut short. With wrap off, it stays on
    /// one line and ends in an ellipsis when it runs out of room; only the subtitle in Line asks
    /// for that.
    /// </summary>
    static TextBlock Label(string text, double size,
                           FontWeight weight, string color, bool wrap = true) => new()
    {
        Text = text, FontSize = size, FontWeight = weight,
        Foreground = Ui.Brush(color),
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
    };

    /// Section label above a group of settings, exposed as a
    /// level-two heading.
    public static TextBlock Heading(string text, bool first = false)
    {
        var t = Label(text, 12.5, FontWeights.SemiBold, "Mute");
        // Only the first heading on a page sits 4 from the top; every later one gets 28, which
        // opens a gap between sections.
        t.Margin = new Thickness(0, first ? 4 : 28, 0, 0);
        AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level2);
        return t;
    }

    public static TextBlock Paragraph(string text, Brush? color = null, double top = 4)
    {
        var t = Label(text, 12.5, FontWeights.Normal, "Mute");
        // A given brush replaces the one Label set, so a paragraph can take on a status colour
        // while keeping its size and weight.
        if (color != null) t.Foreground = color;
        t.Margin = new Thickness(0, top, 0, 0);
        return t;
    }

    /// Caption above its control, then an optional hint.
    public static StackPanel Field(string label, UIElement control, string? hint = null)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        stack.Children.Add(Label(label, 12.5, FontWeights.Medium, "Mute"));
        // Only the top margin is changed, to put 4 between caption and control; the other sides
        // set by the caller stay. A control that is not a FrameworkElement keeps its margin as it
        // is.
        if (control is FrameworkElement f)
            f.Margin = new Thickness(f.Margin.Left, 4, f.Margin.Right, f.Margin.Bottom);
        stack.Children.Add(control);
        if (hint != null)
        {
            var h = Label(hint, 12, FontWeights.Normal, "Mute");
            h.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(h);
        }
        return stack;
    }

    /// A toggle: label and optional hint to the left, switch right.
    public static Grid Toggle(string label, string? hint, bool on,
                              Action<bool> changed)
    {
        var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(Label(label, 13.5, FontWeights.Medium, "Ink"));
        if (hint != null) copy.Children.Add(Label(hint, 12, FontWeights.Normal, "Mute"));
        row.Children.Add(copy);

        // IsChecked is set here, before the handlers below are attached, so building the row with
        // on = true does not call changed.
        var sw = new CheckBox
        {
            Style          = Ui.Res<Style>("FormSwitch"),
            IsChecked      = on,
            Margin         = new Thickness(16, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The accessible name is the label alone; the hint is not part of it.
        Name(sw, label);
        // Checked and Unchecked fire only when the state flips, so changed gets each real change
        // once, with the new value.
        sw.Checked   += (_, _) => changed(true);
        sw.Unchecked += (_, _) => changed(false);
        Grid.SetColumn(sw, 1);
        row.Children.Add(sw);
        return row;
    }

    /// A set of mutually exclusive choices shown flat, rather than
    /// behind a combo box. The accessible name of each option
    /// names the option with the group.
    public static UniformGrid Segmented<T>(IEnumerable<T> values,
        Func<T, string> title, T current, Action<T> pick, string name,
        bool enabled = true)
    {
        // The values are read once into a list, so a lazy sequence is enumerated a single time and
        // the column count matches the options built.
        var all = values.ToList();
        var row = new UniformGrid { Rows = 1, Columns = all.Count, IsEnabled = enabled };
        Name(row, name);

        // One group per picker, so that pickers on the same page do
        // not share a single selection.
        string group = $"{name}{Guid.NewGuid():N}";

        for (int i = 0; i < all.Count; i++)
        {
            var value  = all[i];
            var option = new RadioButton
            {
                Style     = Ui.Res<Style>("Segment"),
                Content   = title(value),
                GroupName = group,
                IsChecked = EqualityComparer<T>.Default.Equals(value, current),
                Margin    = new Thickness(i == 0 ? 0 : 3, 0, i == all.Count - 1 ? 0 : 3, 0),
            };
            Name(option, $"{name}: {title(value)}");
            // IsChecked was set before this handler was attached, so the starting selection does
            // not call pick. Choosing a new option calls it with that option's value. Clicking the
            // option that is already checked raises no Checked event.
            option.Checked += (_, _) => pick(value);
            row.Children.Add(option);
        }
        return row;
    }

    public static Button Button(string text, Action onClick,
                                bool primary = false, bool danger = false,
                                bool small = false, bool enabled = true)
    {
        // The flags are tested in order, so primary wins over danger and danger over small. For
        // example, primary and danger both true gives FormPrimaryButton.
        string style = primary ? "FormPrimaryButton" : danger ? "FormDangerButton"
                      : small ? "FormSmallButton" : "FormButton";
        var b = new Button { Content = text, Style = Ui.Res<Style>(style), IsEnabled = enabled };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// An action with an optional explanation below it.
    public static StackPanel Action(Button button, string? hint)
    {
        var row = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Left alignment keeps the button at its own width instead of stretching across the
        // vertical stack.
        button.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(button);
        if (hint != null)
        {
            var h = Label(hint, 12, FontWeights.Normal, "Mute");
            h.Margin = new Thickness(0, 5, 0, 0);
            row.Children.Add(h);
        }
        return row;
    }

    public static TextBox Box(string text, string name)
    {
        var b = new TextBox { Style = Ui.Res<Style>("FormBox"), Text = text };
        Name(b, name);
        return b;
    }

    /// Coloured dot plus plain words. The words are what gets read;
    /// the dot is a convenience for somebody looking at a screen.
    public static StackPanel Status(string text, string dotColor)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The dot has no accessible name, so a screen reader reads only the words.
        row.Children.Add(new Ellipse
        {
            Width = 8, Height = 8, Fill = Ui.Brush(dotColor),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 8, 0),
        });
        row.Children.Add(Label(text, 13.5, FontWeights.Medium, "Ink"));
        return row;
    }

    /// Rows on one raised surface, ruled between them.
    public static Border List(params UIElement[] lines)
    {
        var stack = new StackPanel();
        for (int i = 0; i < lines.Length; i++)
        {
            // A rule goes in only before the second and later rows, so n rows get n − 1 rules,
            // inset 10 on each side. With no rows the surface is still built, empty.
            if (i > 0) stack.Children.Add(new Border
            {
                Height = 1, Background = Ui.Brush("Line"),
                Margin = new Thickness(10, 0, 10, 0),
            });
            stack.Children.Add(lines[i]);
        }
        return new Border
        {
            Background      = Ui.Brush("Raise"),
            BorderBrush     = Ui.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(4),
            Margin          = new Thickness(0, 12, 0, 0),
            Child           = stack,
        };
    }

    /// One row of a settings list: a title, usually a subtitle, and
    /// either a whole-row button or a control of its own on the
    /// right.
    public static UIElement Line(string title, string? subtitle,
        string? icon, Action? onClick = null, UIElement? trailing = null)
    {
        var row = new Grid { MinHeight = 34 };
        // The icon column is a fixed 28 wide even when there is no icon, so titles line up across
        // rows.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (icon != null)
        {
            var g = Ui.Icon(icon, 15, Ui.Brush("Mute"));
            g.HorizontalAlignment = HorizontalAlignment.Left;
            row.Children.Add(g);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Label(title, 13.5, FontWeights.Medium, "Ink"));
        if (subtitle != null) text.Children.Add(Label(subtitle, 12, FontWeights.Normal, "Mute", wrap: false));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // A trailing control takes the right-hand column, and then the glyph below is not added,
        // even when onClick is also given.
        if (trailing is FrameworkElement tr)
        {
            tr.Margin = new Thickness(12, 0, 0, 0);
            tr.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(tr, 2);
            row.Children.Add(tr);
        }
        else if (onClick != null)
        {
            var go = Ui.Icon("\uE76C", 10, Ui.Brush("Mute"));
            go.Margin = new Thickness(12, 0, 4, 0);
            Grid.SetColumn(go, 2);
            row.Children.Add(go);
        }

        // Without onClick the row is a plain padded Border and cannot be clicked. With onClick the
        // whole grid becomes the content of a button named after the title.
        if (onClick == null)
            return new Border { Padding = new Thickness(8, 6, 8, 6), Child = row };

        var btn = new Button { Style = Ui.Res<Style>("FormRow"), Content = row };
        Name(btn, title);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// The 28 top margin matches the space Heading leaves above every heading except the first.
    /// </summary>
    public static Border Rule() => new()
    {
        Height = 1, Background = Ui.Brush("Line"),
        Margin = new Thickness(0, 28, 0, 0),
    };
}
