using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Soltetor.App.Controls;

/// <summary>
/// A message's text with its time and ticks: on the text's last line, at the right, when that line has room for
/// them, and on a line of their own under it when it does not.
/// </summary>
public sealed class TextWithMeta : Panel
{
    private const double Gap = 6;
    // A TextBox draws its text 2 px in from each side of its box.
    private const double TextBoxInset = 2;

    private readonly FrameworkElement _text;
    private readonly string _plain;
    private readonly StackPanel _meta;
    private bool _inline;

    /// <param name="text">A TextBlock or a read-only TextBox showing <paramref name="plain"/>.</param>
    public TextWithMeta(FrameworkElement text, string plain, StackPanel meta)
    {
        _text = text;
        _plain = plain.TrimEnd();
        _meta = meta;
        Children.Add(text);
        Children.Add(meta);
    }

    protected override Size MeasureOverride(Size available)
    {
        _text.Measure(available);
        _meta.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Size text = _text.DesiredSize, meta = _meta.DesiredSize;
        // The row may widen the text's box up to the room the text itself may take.
        var room = Math.Max(text.Width, Math.Min(available.Width, _text.MaxWidth + _text.Margin.Left + _text.Margin.Right));
        var lineEnd = LastLineEnd(text.Width) + Gap + meta.Width;
        _inline = lineEnd <= room;
        return _inline
            ? new Size(Math.Max(text.Width, lineEnd), Math.Max(text.Height, meta.Height))
            : new Size(Math.Max(text.Width, meta.Width), text.Height + meta.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        Size text = _text.DesiredSize, meta = _meta.DesiredSize;
        _text.Arrange(new Rect(0, 0, text.Width, text.Height));
        var top = _inline ? Math.Max(0, final.Height - meta.Height) : text.Height;
        _meta.Arrange(new Rect(Math.Max(0, final.Width - meta.Width), top, meta.Width, meta.Height));
        return final;
    }

    /// <summary>Where the text's last line ends, from this panel's left edge, with the text laid out
    /// <paramref name="width"/> wide.</summary>
    private double LastLineEnd(double width)
    {
        if (_plain.Length == 0) return 0;
        double left = _text.Margin.Left, right = _text.Margin.Right;
        if (_text is Control box)
        {
            left += box.Padding.Left + box.BorderThickness.Left + TextBoxInset;
            right += box.Padding.Right + box.BorderThickness.Right + TextBoxInset;
        }
        var typeface = new Typeface(
            (FontFamily)_text.GetValue(TextElement.FontFamilyProperty),
            (FontStyle)_text.GetValue(TextElement.FontStyleProperty),
            (FontWeight)_text.GetValue(TextElement.FontWeightProperty),
            (FontStretch)_text.GetValue(TextElement.FontStretchProperty));
        var formatted = new FormattedText(_plain, CultureInfo.CurrentUICulture, FlowDirection, typeface,
            (double)_text.GetValue(TextElement.FontSizeProperty), Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            // The half pixel keeps rounding from breaking the widest line anew.
            MaxTextWidth = Math.Max(1, width - left - right + 0.5),
        };
        // The last character's box ends where the last line does; with none to measure, the line counts as full.
        var last = formatted.BuildHighlightGeometry(new Point(0, 0), _plain.Length - 1, 1);
        return last == null ? width : left + last.Bounds.Right;
    }
}
