using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Soltetor.App.Views;
using Soltetor.Core.Chat;

namespace Soltetor.App.Controls;

/// <summary>
/// A click on an avatar opens a small card under it: the larger picture (a click shows the photo full screen), the
/// name, and Message and Info. The click stays on the avatar, so the row it sits in isn't opened as well.
/// </summary>
public static class QuickCard
{
    public static void Attach(Avatar avatar, Func<PhotoSubject> subject, ChatService chat, Action open, Action? info)
    {
        avatar.Cursor = Cursors.Hand;
        avatar.MouseLeftButtonDown += (_, e) => e.Handled = true;
        avatar.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            Show(avatar, subject(), chat, open, info);
        };
    }

    private static void Show(Avatar avatar, PhotoSubject who, ChatService chat, Action open, Action? info)
    {
        var popup = new Popup
        {
            PlacementTarget = avatar, Placement = PlacementMode.Bottom, StaysOpen = false,
            AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        };
        var picture = new Avatar
        {
            NameText = who.Name, IsGroup = who.IsGroup, Photo = who.File(), Thumb = who.Thumb() ?? avatar.Thumb,
            Size = 96, HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (who.HasPhoto)
        {
            picture.Cursor = Cursors.Hand;
            picture.ToolTip = "View photo";
            picture.MouseLeftButtonUp += (_, _) => { popup.IsOpen = false; PhotoViewerWindow.Open(avatar, who, chat); };
        }
        var name = Ui.Text(who.Name, "Headline");
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.Margin = new Thickness(0, 10, 0, 12);

        // Each action closes the card first.
        Button Pick(string text, Action act) => Ui.Button(text, () => { popup.IsOpen = false; act(); });
        var actions = info == null ? Ui.Buttons(Pick("Message", open)) : Ui.Buttons(Pick("Message", open), Pick("Info", info));
        actions.HorizontalAlignment = HorizontalAlignment.Center;

        var card = new StackPanel { Width = 220 };
        card.Children.Add(picture);
        card.Children.Add(name);
        card.Children.Add(actions);
        popup.Child = new Border
        {
            Background = Ui.Brush("Sheet"), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Margin = new Thickness(10),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.25 },
            Child = card,
        };
        popup.IsOpen = true;
    }
}
