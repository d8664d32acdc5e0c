using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Soltetor.App;

/// <summary>A sheet built up piece by piece: a title, lines of text, any element and a row of buttons.</summary>
public sealed class SimpleSheet(Window owner, double width = 460) : Sheet(owner, width) {
    public void AddTitle(string text) => Title(text);

    /// <summary>
    /// Only Body text is dimmed with the Secondary brush; other styles keep their own colour.
    /// </summary>
    public void AddText(string text, string style = "Body")
        => Add(Ui.Text(text, style, style == "Body" ? Ui.Brush("Secondary") : null), 12);

    public void AddElement(UIElement element, double spacing = 12) => Add(element, spacing);

    /// <summary>
    /// Buttons sit 18 apart from the content above, wider than the 12 used between text and
    /// elements.
    /// </summary>
    public void AddButtons(params UIElement[] buttons) => Add(Ui.Buttons(buttons), 18);
}
