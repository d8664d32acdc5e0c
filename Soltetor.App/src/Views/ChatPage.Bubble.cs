using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;

namespace Soltetor.App.Views;

public sealed partial class ChatPage : Grid
{
    FrameworkElement Bubble(StoredMessage m, string? group, bool showsTime)
    {
        var outgoing = m.IsOutgoing;
        var f = m.File;
        // A "loose" message is a plain file card: not deleted, not an image or video, and not a
        // voice note. It gets its own light card styling even when outgoing, which is why it is
        // excluded from light text.
        var loose = !m.IsDeleted && f != null && !f.IsVisual && f.Voice == null;
        // Light text is used only on a filled outgoing bubble; deleted and loose bubbles are drawn
        // on a light background.
        var textIsLight = outgoing && !m.IsDeleted && !loose;
        var ink = textIsLight ? Ui.Brush("BubbleText") : Ui.Brush("Ink");
        var path = f != null ? Chat.Content.File(f.Sha256) : null;
        var showsMedia = !m.IsDeleted && f is { IsVisual: true };
        var visual = showsMedia ? f : null;

        var stack = new StackPanel();
        if (group != null && !outgoing && m.Author != null)
            stack.Children.Add(new TextBlock
            {
                Text = Chat.MemberName(m.Author, group),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("Deep"),
                Margin = new Thickness(visual != null ? 10 : 0, 2, 0, 2)
            });
        if (m.IsForwarded)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "↪ Forwarded",
                FontSize = 11.5,
                FontStyle = FontStyles.Italic,
                Foreground = textIsLight ? Ui.Brush("BubbleText") : Ui.Brush("Secondary"),
                Opacity = textIsLight ? 0.8 : 1.0,
                Margin = new Thickness(visual != null ? 10 : 0, visual != null ? 4 : 0, 0, 3)
            });
        }
        if (m.Reply is { } quote) stack.Children.Add(QuoteBlock(quote, textIsLight));

        // Meta brush choice: an uncaptioned image or video sets the time over the picture, so it
        // uses the light bubble text colour. A loose card uses the secondary colour with its own
        // read-tick brush. Everything else uses the body ink.
        var meta = MetaRow(m.IsStarred, m.EditedAt, showsTime, m.Timestamp,
            outgoing && !m.IsDeleted ? m.State : (MessageState?)null,
            showsMedia && visual!.Caption == null ? Ui.Brush("BubbleText") : loose ? Ui.Brush("Secondary") : ink,
            loose ? Ui.Brush("ReadTick") : null);
        // Text, deleted and media bubbles fold the meta row into their own layout. The other kinds
        // set this flag so the row is appended once, at the end of the stack.
        var carriesTheTime = false;

        if (m.IsDeleted)
        {
            var gone = new TextBlock
            {
                Text = outgoing ? "You deleted this message" : "This message was deleted",
                Foreground = Ui.Brush("Secondary"), FontSize = 13
            };
            stack.Children.Add(new TextWithMeta(gone, gone.Text, meta));
        }
        else if (showsMedia)
        {
            stack.Children.Add(MediaContent(m, visual!, path, ink, meta));
        }
        else if (f?.Voice is { } voice)
        {
            stack.Children.Add(VoiceBubble(m, f, voice, path, ink));
            if (Chat.WaitingNote(m, _target.Name) is { } voiceWait)
                stack.Children.Add(new TextBlock { Text = voiceWait, Foreground = ink, Opacity = 0.75, FontSize = 11 });
            carriesTheTime = true;
        }
        else if (f != null)
        {
            var card = new StackPanel { Orientation = Orientation.Horizontal, MinWidth = 220 };
            card.Children.Add(new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(8),
                Background = Ui.Brush("AccentSoft"), VerticalAlignment = VerticalAlignment.Top,
                Child = Ui.Icon("\uE8A5", 16, Ui.Brush("AccentSoftText"))
            });
            var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0), MaxWidth = 250, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = f.Name, Foreground = ink, FontSize = 13.5, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap });
            var waiting = Chat.WaitingNote(m, _target.Name);
            // The "waiting" fallback covers an incoming file that has no local copy and no
            // transfer in progress.
            var note = waiting != null ? " · " + waiting
                : (path == null && !outgoing && Chat.Progress(m) == null) ? " · waiting"
                : "";
            // A file we're stuck waiting on gets asked for again on demand, rather
            // than only on the next poll. Checked first, and handled with the
            // gesture, because the plain click on this bubble opens the file.
            if (note.Length > 0 || (outgoing && m.State is MessageState.Pending or MessageState.OnServer && Chat.Progress(m) == null))
            {
                card.Cursor = Cursors.Hand;
                card.ToolTip = "Click to try again now";
                card.MouseLeftButtonUp += (_, e) =>
                {
                    // While text is being selected, the mouse-up ends the selection and must not
                    // trigger a retry.
                    if (_selecting) return;
                    Chat.RetryWaitingFile(m);
                    // Marking the event handled keeps the bubble's own click logic from also
                    // opening or reacting to the file.
                    e.Handled = true;
                };
            }
            text.Children.Add(new TextBlock
            {
                Text = Format.Size(f.Size) + note,
                Foreground = Ui.Brush("Secondary"), FontSize = 11.5, FontFamily = Ui.Res<FontFamily>("MonoFont"), TextWrapping = TextWrapping.Wrap
            });
            card.Children.Add(text);
            stack.Children.Add(card);
            carriesTheTime = true;
        }
        else if (m.Attachment is MessageAttachment.Contact contact)
        {
            stack.Children.Add(ContactBubble(contact.Card, ink, textIsLight));
            carriesTheTime = true;
        }
        else if (m.Attachment is MessageAttachment.Location location)
        {
            stack.Children.Add(LocationBubble(m, location.Place, ink, textIsLight));
            carriesTheTime = true;
        }
        else
        {
            if (m.Preview is { } preview)
                stack.Children.Add(PreviewCard(preview, textIsLight));
            // A TextBox is selectable ("copy just this word") with nothing to build.
            var text = new TextBox
            {
                Text = m.Text,
                Foreground = ink, FontSize = 14, TextWrapping = TextWrapping.Wrap, IsReadOnly = true,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                MaxWidth = 440, Cursor = Cursors.IBeam,
                SelectionBrush = textIsLight ? Ui.Brush("BubbleText") : Ui.Brush("Mid")
            };
            stack.Children.Add(new TextWithMeta(text, m.Text, meta));
        }
        // Media draws its own progress. Here the bar appears only while a transfer is under way; a
        // value of 1 or no value hides it.
        if (!showsMedia && Chat.Progress(m) is { } p && p < 1f)
            stack.Children.Add(new ProgressBar { Value = p, Maximum = 1, Height = 4, Width = 180, Margin = new Thickness(0, 6, 0, 0), Foreground = textIsLight ? Ui.Brush("BubbleText") : Ui.Brush("Accent"), Background = textIsLight ? new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)) : Ui.Brush("Line"), BorderThickness = new Thickness(0) });

        // If the star, edit, time and state parts are all absent, the row is empty and is left out
        // entirely, along with the divider.
        if (carriesTheTime && meta.Children.Count > 0)
        {
            if (loose)
            {
                stack.Children.Add(new Border
                {
                    Height = 1, Background = Ui.Brush("Line"),
                    Margin = new Thickness(0, 10, 0, 0)
                });
            }
            meta.HorizontalAlignment = HorizontalAlignment.Right;
            meta.Margin = new Thickness(0, loose ? 6 : 3, 0, 0);
            stack.Children.Add(meta);
        }

        var bubble = new Border
        {
            Background = m.IsDeleted ? Brushes.Transparent
                : textIsLight ? Ui.Brush("Bubble") : Ui.Brush("Incoming"),
            BorderBrush = textIsLight || m.IsDeleted ? null : Ui.Brush("IncomingEdge"),
            BorderThickness = new Thickness(textIsLight || m.IsDeleted ? 0 : 1),
            CornerRadius = loose ? new CornerRadius(12)
                : m.IsDeleted ? new CornerRadius(16)
                : outgoing ? new CornerRadius(16, 16, 6, 16) : new CornerRadius(16, 16, 16, 6),
            Padding = visual != null ? new Thickness(4)
                : loose ? new Thickness(12)
                : new Thickness(12, 7, 12, 7),
            HorizontalAlignment = outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        // An 80-unit margin on the far side keeps every bubble from spanning the full width, so
        // the two sides stay visually apart.
        bubble.Margin = new Thickness(outgoing ? 80 : 0, 3, outgoing ? 0 : 80, 3);
        // Loose file cards are capped narrower than other bubbles.
        bubble.MaxWidth = loose ? 340 : 480;
        bubble.Child = stack;
        if (m.IsDeleted)
        {
            // A WPF element can have only one parent. The stack must be detached from the bubble
            // before it can be added to the dashed grid.
            bubble.Child = null;
            bubble.Padding = new Thickness(0);
            var gap = new Grid();
            gap.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Stroke = Ui.Brush("Line"), StrokeThickness = 1,
                StrokeDashArray = { 4, 3 }, RadiusX = 16, RadiusY = 16,
                SnapsToDevicePixels = true
            });
            stack.Margin = new Thickness(12, 6, 12, 6);
            gap.Children.Add(stack);
            bubble.Child = gap;
        }
        // A finished document is one click away, where it appears. Anything else
        // goes through the ordinary bubble click.
        if (path != null && f is { IsVoiceNote: false, IsVisual: false })
        {
            bubble.Cursor = Cursors.Hand;
            DelayedTap(bubble, bubble, m, () => Open(m, f));
        }
        else ClickOnBubble(bubble, m);
        bubble.ContextMenu = Menu(m, f, path);

        var wrap = new StackPanel { HorizontalAlignment = outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left };
        wrap.Children.Add(bubble);
        // Reactions are not shown on deleted messages.
        if (!m.IsDeleted && _reactions.TryGetValue(m.Id, out var reactions) && reactions.Count > 0)
            wrap.Children.Add(ReactionPills(m, reactions));
        wrap.Children.Add(DetailLine(m.Id, outgoing, DetailText([m])));
        // The undelivered explanation appears only under the single latest undelivered message,
        // not under each one.
        if (m.Id == _lastUndelivered && UndeliveredNote(m) is { } undelivered)
            wrap.Children.Add(new TextBlock
            {
                Text = undelivered, FontSize = 11, Foreground = Ui.Brush("Secondary"), TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 12, 4)
            });
        return wrap;
    }

    static StackPanel MetaRow(bool starred, long? editedAt, bool showsTime, long timestamp, MessageState? state,
        Brush ink, Brush? read = null)
    {
        var meta = new StackPanel { Orientation = Orientation.Horizontal };
        if (starred) meta.Children.Add(new TextBlock { Text = "★", FontSize = 11, Foreground = ink, Opacity = 0.85, Margin = new Thickness(0, 0, 4, 0), ToolTip = "Starred", VerticalAlignment = VerticalAlignment.Center });
        if (editedAt is { } edited)
            // 'edited' on its own: a tooltip keeps the time for anyone who wants it.
            meta.Children.Add(new TextBlock
            {
                Text = "edited", FontSize = 11, FontStyle = FontStyles.Italic, Foreground = ink, Opacity = 0.75,
                Margin = new Thickness(0, 0, 5, 0), ToolTip = "Edited " + Format.Time(edited),
                VerticalAlignment = VerticalAlignment.Center
            });
        if (showsTime)
            meta.Children.Add(new TextBlock
            {
                Text = Format.Time(timestamp), FontSize = 11, Foreground = ink, Opacity = 0.75,
                VerticalAlignment = VerticalAlignment.Center
            });
        if (state != null)
        {
            FrameworkElement mark = state switch
            {
                MessageState.Read => Ui.Ticks(true, read ?? Ui.Brush("BubbleReadTick"), 11),
                MessageState.Delivered => Ui.Ticks(true, ink, 11),
                MessageState.OnServer => Ui.Ticks(false, ink, 11),
                _ => Ui.Icon("\uE823", 10, ink)
            };
            // Read is still a tick; only its colour says so, which is the convention.
            mark.Opacity = state == MessageState.Read ? 1 : 0.6;
            mark.Margin = new Thickness(4, 0, 0, 0);
            mark.VerticalAlignment = VerticalAlignment.Center;
            mark.ToolTip = state switch
            {
                MessageState.Read => "Read",
                MessageState.Delivered => "Delivered",
                MessageState.OnServer => "Sent",
                _ => "Sending"
            };
            meta.Children.Add(mark);
        }
        return meta;
    }

    // A single click opens, once it is clear no second click follows; a double
    // click brings up the reaction picker. A click while selecting text, or with
    // a modifier held, is left alone.
    internal void DelayedTap(UIElement target, FrameworkElement anchor, StoredMessage m, Action open)
    {
        target.MouseLeftButtonUp += (_, e) =>
        {
            if (_selecting || Keyboard.Modifiers != ModifierKeys.None) return;
            e.Handled = true;
            // Each click restarts the double-click wait, so a timer left from an earlier click
            // cannot fire an open mid-gesture.
            _clickTimer.Stop();
            // First click of a pair: wait to see whether it becomes a double.
            if (!_clicks.Click(m.Id, Environment.TickCount64))
            {
                // The open action is remembered so the timer can run it if no second click
                // arrives.
                _pendingOpen = (m.Id, open);
                _clickTimer.Start();
                return;
            }
            // Second: where there is nothing to react to, or no way to send, it opens.
            _pendingOpen = null;
            // A deleted message, an event, or a chat that cannot be sent to has nothing to react
            // with, so a double click just opens.
            if (m.IsDeleted || m.IsEvent || !Chat.CanSend(_target)) { open(); return; }
            HideDetail();
            ShowReactions(anchor, m);
        };
    }

    void ClickOnBubble(Border bubble, StoredMessage m)
    {
        // This registers with handledEventsToo set to true, so the handler still sees clicks a
        // read-only TextBox has already marked handled. The walk up the tree then drops clicks on
        // buttons, on text with a live selection, and on hand-cursor elements such as the retry
        // card, which handle their own click.
        bubble.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (_selecting || Keyboard.Modifiers != ModifierKeys.None) return;
            for (DependencyObject? o = e.OriginalSource as DependencyObject; o != null && o != bubble; o = ParentOf(o))
                if (o is ButtonBase || (o is TextBox tb && tb.SelectionLength > 0)
                    || (o is FrameworkElement fe && fe.Cursor == Cursors.Hand))
                    return;

            _clickTimer.Stop();
            // Unlike DelayedTap, nothing is queued here. The first click only starts the timer.
            if (!_clicks.Click(m.Id, Environment.TickCount64))
            {
                _clickTimer.Start();
                return;
            }

            // Nothing to react to, or no way to send: the details panel instead.
            if (m.IsDeleted || m.IsEvent || !Chat.CanSend(_target)) { ToggleDetail(m.Id); return; }
            HideDetail();
            ShowReactions(bubble, m);
        }), true);
    }

    void ShowReactions(FrameworkElement bubble, StoredMessage m)
    {
        // Only one reaction picker exists at a time; opening a new one closes the previous one.
        CloseReactions();
        var outgoing = m.IsOutgoing;

        var popup = new Popup
        {
            PlacementTarget = bubble,
            Placement = PlacementMode.Custom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            // Just above the bubble, on the side it leans to. The point below
            // exists for when there is no room above.
            CustomPopupPlacementCallback = (popupSize, target, _) =>
            {
                // For an outgoing bubble, the popup's right edge sits 12 units in from the
                // bubble's right edge. For an incoming bubble, its left edge sits 12 in from the
                // bubble's left edge.
                var x = outgoing ? target.Width - popupSize.Width - 12 : 12;
                return new[]
                {
                    new CustomPopupPlacement(new Point(x, -popupSize.Height - 4), PopupPrimaryAxis.Vertical),
                    new CustomPopupPlacement(new Point(x, target.Height + 4), PopupPrimaryAxis.Vertical)
                };
            }
        };

        var panel = new Border
        {
            Background = Ui.Brush("Raise"),
            BorderBrush = Ui.Brush("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(4)
        };
        var row = QuickReactions(m, () => CloseReactions());
        var plus = new Button
        {
            Content = new TextBlock { Text = "+", FontSize = 18 },
            Style = Ui.Res<Style>("PlainButton"), Padding = new Thickness(7, 2, 7, 2),
            ToolTip = "More reactions"
        };
        // The button's content is just "+", so it needs an explicit name for screen readers.
        AutomationProperties.SetName(plus, "More reactions");
        plus.Click += (_, _) => panel.Child = MoreReactions(m, CloseReactions);
        row.Children.Add(plus);
        panel.Child = row;
        panel.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            CloseReactions();
        };

        popup.Child = panel;
        // The popup is cleared only if it is still the current one. A newer popup opened by
        // ShowReactions may already have replaced it, and that one must stay tracked.
        popup.Closed += (_, _) => { if (_reactionPopup == popup) _reactionPopup = null; };
        _reactionPopup = popup;
        popup.IsOpen = true;
    }

    void CloseReactions()
    {
        // The field is cleared even though the Closed handler would do the same. A popup that
        // never opened raises no Closed event.
        var old = _reactionPopup;
        if (old != null) old.IsOpen = false;
        _reactionPopup = null;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent only accepts Visual or Visual3D. Content elements such as a Run
    /// inside a TextBlock must be walked through the logical tree instead.
    /// </summary>
    static DependencyObject? ParentOf(DependencyObject d)
        => d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d);

    FrameworkElement DetailLine(string id, bool outgoing, string text)
    {
        var line = new TextBlock
        {
            Text = text, FontSize = 11, Foreground = Ui.Brush("Secondary"), TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(outgoing ? 0 : 12, -1, outgoing ? 12 : 0, 4),
            Visibility = _detailShown == id ? Visibility.Visible : Visibility.Collapsed
        };
        // Each build replaces the entry for this id, so the detail toggle always reaches the line
        // currently on screen.
        _details[id] = line;
        return line;
    }
}
