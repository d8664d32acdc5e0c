using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Soltetor.App.Controls;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using Microsoft.Win32;

namespace Soltetor.App.Views;

/// <summary>The conversation, and everything around it.</summary>
public sealed partial class ChatPage : Grid
{
    /// <summary>Map thumbnail width.</summary>
    private const double MapWidth = 300d;

    /// <summary>Map thumbnail height.</summary>
    private const double MapHeight = 150d;

    /// <summary>
    /// Ids of the location messages whose map was asked for in this session.
    /// </summary>
    private readonly HashSet<string> _mapsShown = [];

    // ----------------------------------------------------------- init

    private readonly ChatTarget _target;
    private readonly AppServices _app;
    private readonly ShellView _shell;

    private readonly StackPanel _messages;
    private readonly ScrollViewer _scroll;

    private readonly TextBlock _title;
    private readonly TextBlock _subtitle;
    private readonly Avatar _avatar;
    private readonly TextBox _draft;
    private readonly Grid _composer;
    private readonly TextBlock _cannotSend;


    // ---------------------------------------------------- blocked bar + buzz

    /// <summary>The banner over the composer while this contact is blocked.</summary>
    private readonly Border _blockedBar;

    private readonly TextBlock _blockedText;

    /// <summary>The overlay shown while a file is dragged over the conversation.</summary>
    private readonly Border _dropHint;

    /// <summary>"X sent a buzz"; brief, then gone.</summary>
    private readonly TextBlock _buzzToastText;

    private readonly Border _buzzToast;
    private readonly DispatcherTimer _buzzToastTimer;

    /// <summary>The store revision the page last showed.</summary>
    private int _shownRevision;

    /// <summary>The message count the page last showed.</summary>
    private int _shownCount;

    // ---------------------------------------------------- reply / edit

    /// <summary>The quote strip above the composer: who's being replied to, or
    /// that you're editing.</summary>
    private readonly Border _quoteBar;

    private readonly TextBlock _quoteAuthor;
    private readonly TextBlock _quoteText;

    /// <summary>What the next send quotes. Cleared once sent.</summary>
    private StoredMessage _replyTo;

    /// <summary>What the composer is editing, or null.</summary>
    private StoredMessage _editing;
    private readonly Button _send;
    private readonly Button _mic;
    private readonly Border _recordingStrip;
    private readonly TextBlock _recordingTime;
    private readonly ProgressBar _recordingLevel;
    private VoiceRecorder _recorder;
    private readonly DispatcherTimer _recordingClock;

    // ---------------------------------------------------- search / pins

    /// <summary>The find-in-chat strip.</summary>
    private readonly Border _searchBar;

    private readonly TextBox _searchField;
    private readonly TextBlock _searchCount;

    /// <summary>Result message ids.</summary>
    private List<string> _searchResults = [];

    /// <summary>Which of them is showing.</summary>
    private int _searchIndex;

    /// <summary>The search box has text worth a search.</summary>
    private bool _searching;

    /// <summary>Updaters of the voice bubbles on screen.</summary>
    private readonly List<Action> _voiceUpdaters = [];

    /// <summary>Reactions, keyed by the reacted-to message id.</summary>
    private IReadOnlyDictionary<string, List<StoredReaction>> _reactions =
        new Dictionary<string, List<StoredReaction>>();

    /// <summary>The pinned strip at the top.</summary>
    private readonly Border _pinBanner;

    private readonly TextBlock _pinText;
    private readonly TextBlock _pinCount;

    /// <summary>Pinned messages; empty hides the strip.</summary>
    private IReadOnlyList<StoredMessage> _pins = [];

    /// <summary>The ids of the pinned messages.</summary>
    private HashSet<string> _pinnedIds = [];

    /// <summary>Which pin is showing.</summary>
    private int _pinIndex;

    // ---------------------------------------------------- selection

    /// <summary>The selection strip that replaces the composer while selecting.</summary>
    private readonly DockPanel _selectBar;

    private readonly TextBlock _selectCount;
    private readonly Button _starSelected;


    /// <summary>Selection mode on.</summary>
    private bool _selecting;

    /// <summary>The selected message ids.</summary>
    private readonly HashSet<string> _selected = [];

    // ---------------------------------------------- windowed bubbles (paging)

    /// <summary>Where the open window of messages is anchored, or null.</summary>
    private string _anchor;

    /// <summary>The messages currently on screen, or null until the page has loaded.</summary>
    private IReadOnlyList<StoredMessage> _shown;

    /// <summary>Live bubble rows by message id.</summary>
    private readonly Dictionary<string, Grid> _rows = [];

    /// <summary>Whether the whole history is in the window.</summary>
    private bool _showAll;

    /// <summary>How many messages the open window holds.</summary>
    public const int PageSize = 400;

    private int _loadTurn;

    /// <summary>The message to land on once its page shows, or null.</summary>
    private string _pendingJump;

    /// <summary>
    /// The last undelivered bubble announced to the screen reader, so the
    /// announcement fires for each new one and not on every tick.
    /// </summary>
    private string _lastUndelivered;

    /// <summary>The detail pill currently shown, by parent message.</summary>
    private string _detailShown;

    /// <summary>Detail pills by parent message.</summary>
    private readonly Dictionary<string, FrameworkElement> _details = [];

    /// <summary>One shared hover timer for every detail pill.</summary>
    private readonly DispatcherTimer _detailTimer;

    // ------------------------------- click / deliberate open

    /// <summary>Single / double click detection on the bubbles.</summary>
    private readonly BubbleClick _clicks;

    private readonly DispatcherTimer _clickTimer;

    private Popup _reactionPopup;

    private string _shownTransfers;

    private (string, Action)? _pendingOpen;

    private Dictionary<string, string> _groupNotes;

    private const double MaxTileWidth = 300d;

    private const double MaxTileHeight = 340d;

    /// <summary>The least an image still looks like a photo if one of its sides is squeezed to reach it.</summary>
    private const double MinTileSide = 110d;

    /// <summary>Squares in an album, and the join between them.</summary>
    private const double AlbumCell = 150d;

    private const double AlbumGap = 3d;

    // ----------------------------------------------------- sending & room

    /// <summary>Attaches a location</summary>
    private void AttachLocation()
    {
        // Nothing is sent where sending is blocked, and the dialog is never opened.
        if (!Chat.CanSend(_target)) { return; }

        LocationMessage place = Dialogs.SendLocation(Window.GetWindow(this), _target);
        // A cancelled dialog returns null and sends nothing.
        if (place != null) { Chat.SendLocation(place, _target); }
    }

    /// <summary>A contact card; sent like a location is.</summary>
    private void AttachContact()
    {
        if (!Chat.CanSend(_target)) { return; }

        ContactMessage card = Dialogs.PickContact(Window.GetWindow(this), _app);
        // A cancelled pick returns null and sends nothing.
        if (card != null) { Chat.SendContact(card, _target); }
    }

    /// <summary>
    /// A shared contact: its name and ID, with <b>Message</b> and <b>Save</b>
    /// under it unless it is your own.
    /// </summary>
    private FrameworkElement ContactBubble(
        ContactMessage card, Brush ink, bool filled)
    {
        // The card width is capped by the tile height constant, 340, not the tile width of 300.
        StackPanel panel = new() { MinWidth = 220, MaxWidth = MaxTileHeight };
        DockPanel header = new();

        Avatar avatar = new()
        {
            NameText = card.Name,
            Size = 48d,
            Thumb = card.Photo,
            Margin = new Thickness(0d, 0d, 12d, 0d),
            VerticalAlignment = VerticalAlignment.Center
        };

        // The card's own photo wins; the locally stored photo for that ID is only a fallback when
        // the card carries none.
        if (card.Photo == null && Chat.PhotoFile(card.Id.Raw) is { } known)
        {
            avatar.Photo = known;
        }

        DockPanel.SetDock(avatar, Dock.Left);
        header.Children.Add(avatar);

        StackPanel lines = new() { VerticalAlignment = VerticalAlignment.Center };
        lines.Children.Add(new TextBlock
        {
            Text = card.Name,
            Foreground = ink,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14.5,
            TextWrapping = TextWrapping.Wrap
        });
        lines.Children.Add(new TextBlock
        {
            Text = card.Id.Display,
            Foreground = ink,
            Opacity = 0.75,
            FontSize = 12,
            FontFamily = Ui.Res<FontFamily>("MonoFont")
        });
        header.Children.Add(lines);
        panel.Children.Add(header);

        AutomationProperties.SetName(panel, card.Preview);

        // Your own card gets no actions.
        if (Chat.MyId is { } mine && card.Id == mine) { return panel; }

        Grid row = new() { Margin = new Thickness(0d, 10d, 0d, 0d) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });

        // Two controls: start a chat, or save the contact.
        Button message = Ui.Button("Message",
            () => _shell.OpenInvite(card.AsCard),
            filled ? "GlassButton" : "ProminentButton", true);
        message.Margin = new Thickness(0d, 0d, 4d, 0d);
        message.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.Children.Add(message);

        // A contact already known starts as "Saved" and disabled, so the card can't re-save it.
        bool added = Chat.IsKnownContact(card);
        // Declared before the lambda so the handler can reach the button it belongs to; it is
        // assigned before any click can run.
        Button save = null;
        save = Ui.Button(added ? "Saved" : "Save",
            async () =>
            {
                // Disabled first so a second click can't start another save while the first is
                // awaited.
                save.IsEnabled = false;
                if (await Chat.SaveContact(card))
                {
                    save.Content = "Saved";
                }
                else
                {
                    // A refused save re-enables the button so the user can try again after the
                    // toast.
                    save.IsEnabled = true;
                    App.Notify("Couldn't save the contact",
                        $"{card.Name}'s card doesn't match what Soltetor already knows about that ID.");
                }
            },
            "GlassButton", !added);
        save.Margin = new Thickness(4d, 0d, 0d, 0d);
        save.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(save, 1);
        row.Children.Add(save);

        panel.Children.Add(row);
        return panel;
    }

    /// <summary>A location: the map thumbnail on a card, with its title and details under it.</summary>
    private FrameworkElement LocationBubble(
        StoredMessage m, LocationMessage place, Brush ink, bool filled)
    {
        StackPanel panel = new() { Width = MapWidth };

        Grid map = new()
        {
            Width = MapWidth,
            Height = MapHeight,
            Cursor = Cursors.Hand,
            ToolTip = "Open in OpenStreetMap"
        };
        // The clip rounds the snapshot's corners too, since UniformToFill can overflow the grid.
        map.Clip = new RectangleGeometry(
            new Rect(0d, 0d, MapWidth, MapHeight), 12d, 12d);

        // Until an image is there: a plain tile.
        map.Background = filled
            ? new SolidColorBrush(Color.FromArgb(51, 255, 255, 255))
            : Ui.Brush("Tile");

        Image image = new() { Stretch = Stretch.UniformToFill, Visibility = Visibility.Collapsed };
        map.Children.Add(image);

        // The location card: a pin, the title and the coordinates.
        StackPanel card = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        System.Windows.Shapes.Path marker = MapPin.Create(32d);
        marker.Margin = new Thickness(0d, 0d, 0d, 2d);
        card.Children.Add(marker);

        card.Children.Add(new TextBlock
        {
            Text = place.Title,
            Foreground = ink,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 260,
            Margin = new Thickness(0d, 4d, 0d, 0d)
        });

        // Coordinates show as a second line only when the place has a name; otherwise the title
        // already stands for the spot.
        if (place.Name != null)
        {
            card.Children.Add(new TextBlock
            {
                Text = place.Coordinates,
                Foreground = ink,
                Opacity = 0.75,
                FontSize = 11,
                TextAlignment = TextAlignment.Center
            });
        }

        map.Children.Add(card);

        // The overlay pin, offset so its tip, not its middle, sits on the coordinate.
        System.Windows.Shapes.Path overlay = MapPin.Create(30d);
        // Bottom margin of 30, the pin's height, lifts the pin so its tip lands on the centre of
        // the map, where the coordinate is.
        overlay.Margin = new Thickness(0d, 0d, 0d, 30d);
        overlay.Visibility = Visibility.Collapsed;
        map.Children.Add(overlay);

        // The tiles' attribution line in the bottom-right corner.
        Border credit = new()
        {
            Background = new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)),
            Padding = new Thickness(5d, 1d, 5d, 1d),
            CornerRadius = new CornerRadius(4d, 0d, 0d, 0d),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "© OpenStreetMap contributors",
                FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 51, 51))
            }
        };
        map.Children.Add(credit);

        // The snapshot replaces the card, with the pin and the attribution over it.
        void ShowMap(BitmapSource picture)
        {
            image.Source = picture;
            image.Visibility = Visibility.Visible;
            card.Visibility = Visibility.Collapsed;
            overlay.Visibility = Visibility.Visible;
            credit.Visibility = Visibility.Visible;
        }

        // A snapshot already cached costs nothing, so it shows even for a received location the
        // user never opened.
        if (MapSnapshots.Cached(place.Lat, place.Lon) is { } local)
        {
            ShowMap(local);
        }
        else if (m.IsOutgoing || _mapsShown.Contains(m.Id))
        {
            LoadMap(map, place, ShowMap);
        }
        else
        {
            // A received location only fetches its map once asked to.
            TextBlock showMap = new()
            {
                Text = "Show map",
                Foreground = ink,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextDecorations = TextDecorations.Underline,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0d, 6d, 0d, 0d),
                Cursor = Cursors.Hand
            };
            AutomationProperties.SetName(showMap, "Show map");
            // The click stays on the text and never reaches the bubble.
            showMap.MouseLeftButtonUp += (_, ev) =>
            {
                // Remembered before the fetch so the bubble, if rebuilt while paging, loads its
                // map without a second click.
                _mapsShown.Add(m.Id);
                LoadMap(map, place, ShowMap, failed: () =>
                {
                    // Only the link goes; the card with title and coordinates stays as it was.
                    showMap.Visibility = Visibility.Collapsed;
                });
                // Handled keeps the tap from also reaching DelayedTap on the map and opening the
                // place.
                ev.Handled = true;
            };
            card.Children.Add(showMap);
        }

        // The map opens through DelayedTap, so a single tap is told apart from a double click on
        // the bubble.
        DelayedTap(map, map, m, () => OpenMaps(place));

        AutomationProperties.SetName(map, "📍 Location: " + place.Title);
        panel.Children.Add(map);

        // The title and the details as text under the map.
        StackPanel captions = new() { Margin = new Thickness(2d, 6d, 2d, 0d) };
        captions.Children.Add(new TextBlock
        {
            Text = place.Title,
            Foreground = ink,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap
        });

        // Nulls are dropped before joining, so one present part shows alone with no stray
        // separator, and none leaves an empty string.
        string detail = string.Join(" · ", new[]
        {
            place.Name != null ? place.Coordinates : null,
            place.AccuracyText
        }.Where(static s => s != null));

        // An empty detail adds no line, keeping the captions compact.
        if (detail.Length > 0)
        {
            captions.Children.Add(new TextBlock
            {
                Text = detail,
                Foreground = ink,
                Opacity = 0.75,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            });
        }

        panel.Children.Add(captions);
        return panel;
    }


    /// <summary>
    /// Fetches the map snapshot and hands it to <paramref name="show"/>, or runs
    /// <paramref name="failed"/> when there is none.
    /// </summary>
    private static async void LoadMap(
        Grid map, LocationMessage place, Action<BitmapSource> show, Action failed = null)
    {
        try
        {
            BitmapSource picture = await MapSnapshots.GetAsync(place.Lat, place.Lon);
            // A null picture means no map could be had; the return keeps the failure callback from
            // running after a success.
            if (picture != null) { show(picture); return; }

            // A failed fetch leaves the card as it is.
            failed?.Invoke();
        }
        catch (Exception error)
        {
            // Never toasts: a missing map is not worth an error box.
            Log.Info("Maps", $"Map not shown: {error.Message}");
            failed?.Invoke();
        }
    }

    // --------------------------------------------------- search / pins / select

    private Soltetor.Core.Chat.ChatService Chat => _app.Chat;

    /// <summary>The result the window is on right now, or null when none.</summary>
    private string SearchHit =>
        _searching && _searchResults.Count > 0
            ? _searchResults[Math.Clamp(_searchIndex, 0, _searchResults.Count - 1)]
            : null;
}
