/*
 * Builds a borderless, transparent, non-resizable dialog window whose visible part is a rounded,
 * shadowed card. Subclasses fill that card's vertical stack through Add and Title. The window
 * centres on its owner when there is one, closes on Escape and can be dragged by any left-button
 * press. The card's colours follow the theme's "Sheet" and "Line" resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Soltetor.App;

/// <summary>A small frosted modal window: WPF Window + a card border, closed with Esc.</summary>
public class Sheet : Window
{
    /// <summary>
    /// The card's only child. Subclasses should fill it through Add so that the spacing rule is
    /// applied.
    /// </summary>
    protected readonly StackPanel Body = new();

    public Sheet(Window owner, double width = 460)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.Height;
        // The card's 20-unit margin on each side leaves room for the drop shadow, so the card
        // itself keeps the requested width; 460 gives a 500-wide window.
        Width = width + 40;
        ShowInTaskbar = false;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        FontFamily = (FontFamily)Application.Current.Resources["UiFont"];

        Border card = new()
        {
            Margin = new Thickness(20),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(22, 18, 22, 18),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.16, Color = System.Windows.Media.Colors.Black },
            Child = Body,
        };
        // Re-themeable: follows the theme's resources.
        card.SetResourceReference(Border.BackgroundProperty, "Sheet");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        Content = card;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // DragMove throws when the left button is not actually down, so both the state check and
        // the empty catch guard the drag.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { } };
    }

    /// <summary>
    /// Every element after the first gets its top margin replaced by spacing, keeping its other
    /// margins. Elements that are not a FrameworkElement are added with no spacing.
    /// </summary>
    protected void Add(UIElement element, double spacing = 12)
    {
        if (element is FrameworkElement f && Body.Children.Count > 0)
            f.Margin = new Thickness(f.Margin.Left, spacing, f.Margin.Right, f.Margin.Bottom);
        Body.Children.Add(element);
    }

    protected void Title(string text) => Add(Ui.Text(text, "Title"));
}
