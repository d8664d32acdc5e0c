/*
 * Builds the app's modal sheets: confirmations, text prompts, recovery phrase entry, contact and
 * chat pickers, location sharing with a map picker, deletes, message info, device linking, profile
 * editing, groups and shared folders. Most public methods follow the same pattern. They create a
 * SimpleSheet, wire button handlers that write a captured local and close the sheet, call
 * ShowDialog, and return that local once the sheet closes. Sheets can open further sheets owned by
 * themselves, as SendLocation does with ChooseOnMap and GroupInfo does with PickPeople and
 * Confirm. GroupCandidates and Picker supply the shared member roster. Location, place-name and
 * search work is tied to a CancellationTokenSource that the sheet's Closed event cancels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Soltetor.App.Views;
using Soltetor.Core;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Nearby;
using Soltetor.Core.Session;
using Media = System.Windows.Media;
using QRCoder;
using W = System.Windows;
using WC = System.Windows.Controls;
using WI = System.Windows.Input;
using WM = System.Windows.Media.Imaging;

namespace Soltetor.App;

/// <summary>
/// Stateless: every method builds its controls from scratch, so nothing carries over from one call
/// to the next.
/// </summary>
public static class Dialogs
{
    /// <summary>The height of the map in the location picker.</summary>
    const double MapStageHeight = 380;

    /// <summary>
    /// Below this zoom the picker doesn't look a place name up; the
    /// coordinates are sent instead.
    /// </summary>
    const double MinPlaceNameZoom = 8;

    /// <summary>
    /// Returns true only when the confirm button was pressed; Cancel or closing the window any
    /// other way leaves ok false. The destructive flag only swaps the confirm button's style.
    /// </summary>
    public static bool Confirm(W.Window owner, string title, string text, string confirm, bool destructive = false)
    {
        var sheet = new SimpleSheet(owner, 460);
        var ok = false;
        sheet.AddTitle(title);
        sheet.AddText(text, "Body");
        // The last argument of Ui.Button sets whether the button starts enabled; elsewhere it is
        // false for buttons that wait on input and are switched on later.
        sheet.AddButtons(
            Ui.Button("Cancel", sheet.Close, "GlassButton", true),
            Ui.Button(confirm, () => { ok = true; sheet.Close(); }, destructive ? "DangerButton" : "ProminentButton", true));
        sheet.ShowDialog();
        return ok;
    }

    public static void Message(W.Window owner, string title, string text)
    {
        var sheet = new SimpleSheet(owner, 460);
        sheet.AddTitle(title);
        sheet.AddText(text, "Body");
        sheet.AddButtons(Ui.Button("OK", sheet.Close, "ProminentButton", true));
        sheet.ShowDialog();
    }

    /// <summary>
    /// Returns the field's text as typed, untrimmed, when confirmed, and null on Cancel or when the
    /// window is closed. An initial value that is only whitespace leaves the confirm button
    /// disabled until real text is entered.
    /// </summary>
    public static string? Ask(W.Window owner, string title, string placeholder, string confirm,
        string initial = "", string? note = null)
    {
        var sheet = new SimpleSheet(owner, 460);
        string? result = null;
        sheet.AddTitle(title);
        var field = Ui.Field(placeholder, initial, false, () => { result = null; });
        var ok = Ui.Button(confirm, () => { result = field.Text; sheet.Close(); }, "ProminentButton",
            initial.Trim().Length > 0);
        // The trimmed length decides the button, so "  " keeps it off while " a " turns it on; the
        // untrimmed text is still what gets returned.
        field.TextChanged += (_, _) => ok.IsEnabled = field.Text.Trim().Length > 0;
        field.KeyDown += (_, e) =>
        {
            // Enter confirms only under the same rule as the button, so pressing Enter on a blank
            // field does nothing.
            if (e.Key == WI.Key.Enter && ok.IsEnabled) { result = field.Text; sheet.Close(); }
        };
        sheet.AddElement(field);
        if (note is not null) sheet.AddText(note, "Caption");
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true), ok);
        sheet.Loaded += (_, _) => field.Focus();
        sheet.ShowDialog();
        return result;
    }

    /// <summary>Shows this Soltetor ID's 24-word recovery phrase, the words that RestorePhrase asks for.</summary>
    public static void RecoveryPhraseSheet(W.Window owner, Core.Identity.Identity identity)
    {
        // The words come from the identity's seed through RecoveryPhrase.Bundled and are joined by
        // single spaces. The mono font keeps the columns of characters even, which makes copying
        // them by hand easier.
        var sheet = new SimpleSheet(owner, 460);
        sheet.AddTitle("Recovery Phrase");
        var words = Ui.Text(string.Join(" ", RecoveryPhrase.Bundled.Words(identity.Seed)), "Body");
        words.FontFamily = Ui.Res<Media.FontFamily>("MonoFont");
        sheet.AddElement(words);
        sheet.AddText("These 24 words bring this Soltetor ID back on a new PC. Keep them somewhere safe and show them to no one.", "Caption");
        sheet.AddButtons(Ui.Button("Done", sheet.Close, "ProminentButton", true));
        sheet.ShowDialog();
    }

    /// <summary>Asks for the 24-word recovery phrase and returns its seed, or null.</summary>
    public static byte[]? RestorePhrase(W.Window owner)
    {
        // Returns a seed only if the Use button was pressed while the typed words formed a valid
        // phrase. Cancel, or closing the window, returns null even if a valid seed was derived
        // along the way.
        var sheet = new SimpleSheet(owner, 460);
        byte[]? seed = null;
        sheet.AddTitle("Recovery Phrase");
        var field = Ui.Field("24 words, separated by spaces", multiline: true);
        var status = Ui.Text("0 of 24 words.", "Caption");
        status.TextWrapping = W.TextWrapping.Wrap;
        var use = Ui.Button("Use", sheet.Close, "ProminentButton", false);
        // Every edit re-derives the seed from scratch. The status then takes one of three forms: a
        // valid phrase shows the Soltetor ID it restores, 24 or more words that fail show the
        // error in Danger, and anything shorter shows a running count.
        field.TextChanged += (_, _) =>
        {
            seed = RecoveryPhrase.Bundled.Seed(field.Text);
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps.
            // For example, "abandon  ability\nable" counts as 3 words, so extra spaces or line
            // breaks never inflate the count.
            var count = field.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            use.IsEnabled = seed is not null;
            // For example, 23 words gives Secondary with "23 of 24 words.", while 24 words that
            // don't check out turn Danger.
            status.Foreground = Ui.Brush(seed is not null ? "Deep" : count >= 24 ? "Danger" : "Secondary");
            status.Text = seed is not null
                ? "This is Soltetor ID " + Core.Identity.Identity.FromSeed(seed).Id.Display + "."
                : count >= 24
                    ? "Those words don't make a valid phrase. Check each word and the order."
                    : $"{count} of 24 words. " +
                      "Your chats aren't stored anywhere else, so only your Soltetor ID comes back. " +
                      "Chats return when you link to a device that still has them.";
        };
        sheet.AddElement(field);
        sheet.AddElement(status);
        var confirmed = false;
        // Use's own action closes the sheet, and this flag is what tells Use apart from other ways
        // of closing. Without it, a valid seed left in seed would be returned after a
        // window-close.
        use.Click += (_, _) => confirmed = true;
        // Cancel clears seed as well, so the return value is null whichever exit is taken.
        sheet.AddButtons(Ui.Button("Cancel", () => { seed = null; sheet.Close(); }, "GlassButton", true), use);
        sheet.Loaded += (_, _) => field.Focus();
        sheet.ShowDialog();
        // Returns the seed only when the Use button was pressed.
        return confirmed ? seed : null;
    }

    /// <summary>Picks a contact card to send: your own or one of your contacts'.</summary>
    public static ContactMessage? PickContact(W.Window owner, AppServices app)
    {
        // Returns the chosen card, or null when the sheet is cancelled or closed. A card that
        // can't be built keeps the picker open with an explanation instead of returning.
        var chat = app.Chat;
        var sheet = new SimpleSheet(owner, 520);
        ContactMessage? result = null;
        sheet.AddTitle(Attachments.Label(Attachments.Item.Contact, desktop: true));

        var search = Ui.Field("Search contacts");
        sheet.AddElement(search);

        // Only direct, non-request chats whose peer ID parses, who can be chatted with and whose
        // card is known are listed. Active chats come before archived ones in the Concat, so
        // GroupBy keeps the active entry for a peer found in both. The list is sorted by name,
        // ignoring case in the current culture.
        var people = chat.Conversations.Concat(chat.Archived)
            .Where(c => !c.IsGroup && !c.IsRequest && SoltetorId.Parse(c.PeerId) is { } id
                && chat.CanChat(id) && chat.HasCard(id))
            .GroupBy(c => c.PeerId).Select(g => g.First())
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // The own photo and name are only known while the account is Ready; otherwise the photo is
        // null and the name is empty.
        var myPhoto = (app.Account.Current as Account.State.Ready)?.Profile?.Photo is string mine
            ? chat.Content.File(mine) : null;
        var myName = (app.Account.Current as Account.State.Ready)?.Profile.DisplayName ?? "";

        var list = new WC.StackPanel();

        // A null card means the card couldn't be built; the message sheet opens over the picker
        // and the picker stays open for another choice.
        void confirmCard(ContactMessage? card)
        {
            if (card is null)
            {
                Message(sheet, "Can't send this card", "Soltetor doesn't have both of their keys yet. It will after they're next online.");
                return;
            }
            result = card;
            sheet.Close();
        }

        // Rebuilds the whole list on each search edit. Dividers go only between rows, which is
        // what the first flag tracks across the own card and the contact rows.
        void populate()
        {
            list.Children.Clear();
            var query = search.Text.Trim();
            var first = true;

            // The own card matches an empty query, text inside the literal "My card", or the own
            // name. Typing "car", for example, keeps it in the list.
            if (query.Length == 0 || "My card".Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || myName.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            {
                // The card and its photo thumbnail are built only when the row is tapped, not
                // while the list is drawn.
                list.Children.Add(Pages.PersonRow("My card", myName, myPhoto, false, () => confirmCard(chat.MyCard(Thumbnail(myPhoto)))));
                first = false;
            }

            foreach (var p in people.Where(p => query.Length == 0 || p.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
            {
                if (!first) list.Children.Add(Ui.Divider());
                first = false;
                // Every entry in people passed the Parse check in the filter above, so Value is
                // present.
                var id = SoltetorId.Parse(p.PeerId)!.Value;
                var photo = chat.PhotoFile(p.PeerId);
                list.Children.Add(Pages.PersonRow(p.Name, id.Display, photo, false, () => confirmCard(chat.CardOf(id, Thumbnail(photo)))));
            }
            // An empty list gets one of two hints. "No contacts yet" shows when there are no
            // contacts at all, even if the own card was filtered out by the query; otherwise "No
            // one by that name".
            if (list.Children.Count == 0)
                list.Children.Add(Ui.Text(people.Count == 0 ? "No contacts yet. People you chat with appear here." : "No one by that name.", "Caption"));
        }

        populate();
        search.TextChanged += (_, _) => populate();

        sheet.AddElement(new WC.Border
        {
            Style = Ui.Res<W.Style>("GlassCard"),
            Child = new WC.ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = WC.ScrollBarVisibility.Auto }
        });
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true));
        sheet.Loaded += (_, _) => search.Focus();
        sheet.ShowDialog();
        return result;
    }

    /// <summary>
    /// The photo's thumbnail bytes for a contact card, or null on any
    /// failure, which sends the card without a photo.
    /// </summary>
    static byte[]? Thumbnail(string? photoPath)
    {
        // Loads the photo with its orientation applied and shrinks it through GroupPhotoMaker. A
        // missing path or any exception from either step gives null.
        if (photoPath is null) return null;
        try { return GroupPhotoMaker.Thumbnail(MediaPrep.LoadOriented(photoPath)); }
        catch { return null; }
    }

    /// <summary>Shares the current location, a place chosen on the map, or typed coordinates.</summary>
    public static LocationMessage? SendLocation(W.Window owner, ChatTarget target)
    {
        // Returns the message for whichever option was used, or null on Cancel or close. fix and
        // placeName are filled in later, by the Loaded handler, while the sheet is open. cancel
        // stops that handler's lookups once the sheet closes.
        var sheet = new SimpleSheet(owner, 460);
        LocationMessage? result = null;
        Geolocation.Fix? fix = null;
        string? placeName = null;
        var cancel = new CancellationTokenSource();
        sheet.AddTitle(Attachments.Label(Attachments.Item.Location, desktop: true));
        sheet.AddText($"Share where you are with {target.Name}. Soltetor uses your location only when you open Location in a chat. It's sent only to that chat. Place names and map search go through OpenStreetMap, which sees the place you look up.", "Caption");

        // One choice becomes one location message, sent on the tap.
        var title = Ui.Text("Send my current location", "Headline");
        var status = Ui.Text("Finding your location…", "Caption", Ui.Brush("Secondary"));
        status.TextWrapping = W.TextWrapping.Wrap;
        var column = new WC.StackPanel();
        column.Children.Add(title);
        column.Children.Add(status);

        var glyph = Ui.Icon("\uE81D", 20, Ui.Brush("Mute"));
        glyph.Margin = new W.Thickness(0, 0, 14, 0);
        glyph.VerticalAlignment = W.VerticalAlignment.Center;
        var inner = new WC.DockPanel { Margin = new W.Thickness(0, 10, 0, 10) };
        W.Controls.DockPanel.SetDock(glyph, W.Controls.Dock.Left);
        inner.Children.Add(glyph);
        inner.Children.Add(column);

        // Disabled until a location fix arrives, so the row can't be sent before there's something
        // to send.
        var current = new WC.Button
        {
            Style = Ui.Res<W.Style>("RowButton"),
            Content = inner,
            IsEnabled = false,
            HorizontalContentAlignment = W.HorizontalAlignment.Stretch
        };
        W.Automation.AutomationProperties.SetName(current, "Send my current location");
        current.Click += (_, _) =>
        {
            // The guard repeats the disabled state, in case the click arrives without a fix.
            if (fix is not { } f) return;
            // Sends whatever place name has arrived by now; if the reverse lookup is still running
            // or found nothing, the message goes without a name.
            result = LocationMessage.Of(f.Lat, f.Lon, f.AccuracyMetres, placeName);
            sheet.Close();
        };

        // Hidden until the location lookup reports that access is denied.
        var settings = Ui.Button("Open Settings", Geolocation.OpenSettings, "GlassButton", true);
        settings.Visibility = W.Visibility.Collapsed;
        settings.HorizontalAlignment = W.HorizontalAlignment.Left;
        settings.Margin = new W.Thickness(40, 0, 0, 10);

        var choose = new WC.StackPanel();
        choose.Children.Add(Ui.Text("Choose on map", "Headline"));
        choose.Children.Add(Ui.Text("Drag the map to any place, or search for one", "Caption", Ui.Brush("Secondary")));
        var chooseGlyph = Ui.Icon("\uE774", 20, Ui.Brush("Mute"));
        chooseGlyph.Margin = new W.Thickness(0, 0, 14, 0);
        chooseGlyph.VerticalAlignment = W.VerticalAlignment.Center;
        var chooseInner = new WC.DockPanel { Margin = new W.Thickness(0, 10, 0, 10) };
        W.Controls.DockPanel.SetDock(chooseGlyph, W.Controls.Dock.Left);
        chooseInner.Children.Add(chooseGlyph);
        chooseInner.Children.Add(choose);
        var chosen = new WC.Button
        {
            Style = Ui.Res<W.Style>("RowButton"),
            Content = chooseInner,
            HorizontalContentAlignment = W.HorizontalAlignment.Stretch
        };
        W.Automation.AutomationProperties.SetName(chosen, "Choose on map");
        chosen.Click += (_, _) =>
        {
            // Opens the map picker as a sheet owned by this one, centred on the fix if there is
            // one. A null answer means the map was cancelled, and this sheet stays open.
            var picked = ChooseOnMap(sheet, target, fix);
            if (picked is null) return;
            result = picked;
            sheet.Close();
        };

        var panel = new WC.Border
        {
            Style = Ui.Res<W.Style>("GlassCard"),
            Child = new WC.StackPanel
            {
                Children =
                {
                    current,
                    settings,
                    Ui.Divider(),
                    chosen
                }
            }
        };
        sheet.AddElement(panel);

        // Coordinates, for someone who already has them.
        sheet.AddText("Or enter coordinates", "Caption");
        // The placeholders show the Unicode minus sign (−), so parsing below accepts it as well as
        // the ASCII hyphen.
        var lat = Ui.Field("Latitude (−90 to 90)");
        var lon = Ui.Field("Longitude (−180 to 180)");
        var name = Ui.Field("Place name (optional)");
        var row = new WC.Grid();
        row.ColumnDefinitions.Add(new W.Controls.ColumnDefinition { Width = new W.GridLength(1, W.GridUnitType.Star) });
        row.ColumnDefinitions.Add(new W.Controls.ColumnDefinition { Width = new W.GridLength(1, W.GridUnitType.Star) });
        lat.Margin = new W.Thickness(0, 0, 4, 0); lon.Margin = new W.Thickness(4, 0, 0, 0);
        W.Controls.Grid.SetColumn(lon, 1); row.Children.Add(lat); row.Children.Add(lon);
        sheet.AddElement(row, 8);
        sheet.AddElement(name, 8);

        // Parses both boxes with the invariant culture, so the decimal separator is always '.'.
        // For example, "−33.8688" becomes -33.8688. Either box failing to parse gives null.
        LocationMessage? coordinateMessage()
        {
            if (!double.TryParse(lat.Text.Trim().Replace('−', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out var la)
                || !double.TryParse(lon.Text.Trim().Replace('−', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out var lo))
                return null;
            // If LocationMessage.Of also returns null for some input, Send stays disabled for it
            // too, because validate checks only this result.
            return LocationMessage.Of(la, lo, null, name.Text);
        }
        var typed = Ui.Button("Send", () => { if (coordinateMessage() is { } m) { result = m; sheet.Close(); } }, "ProminentButton", false);

        // Send is enabled exactly when coordinateMessage yields a message; the place name is
        // rechecked too, since it goes into the same call.
        void validate() => typed.IsEnabled = coordinateMessage() is not null;
        lat.TextChanged += (_, _) => validate();
        lon.TextChanged += (_, _) => validate();
        name.TextChanged += (_, _) => validate();
        // Enter in any of the three boxes sends, but only while the Send button is enabled.
        WI.KeyEventHandler enter = (_, e) => { if (e.Key == WI.Key.Enter && typed.IsEnabled) { result = coordinateMessage(); sheet.Close(); } };
        foreach (var box in new[] { lat, lon, name }) box.KeyDown += enter;

        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true), typed);

        // Runs after the sheet has appeared. Each await is followed by a check of cancel, because
        // the sheet may have been closed while the lookup was running.
        sheet.Loaded += async (_, _) =>
        {
            // The location lookup can take a while, so it starts once the sheet is showing.
            var (access, found) = await Geolocation.CurrentAsync();
            if (cancel.IsCancellationRequested) return;

            switch (access)
            {
                // Denied reveals the Open Settings button and turns the status red. Unavailable
                // only changes the text, and the current-location row stays disabled.
                case Geolocation.Access.Denied:
                    status.Text = "Location access is off. Turn it on for apps in Windows Settings, then try again.";
                    status.Foreground = Ui.Brush("Danger");
                    settings.Visibility = W.Visibility.Visible;
                    break;
                case Geolocation.Access.Unavailable:
                    status.Text = "Your location isn't available on this computer right now. You can enter coordinates below.";
                    break;
                default:
                    // The remaining case stores the fix and enables the current-location row
                    // before the slower place-name lookup starts.
                    fix = found;
                    current.IsEnabled = true;
                    status.Text = accuracy();
                    // The boxes are filled only when both are still empty, so coordinates the user
                    // has typed are never overwritten. Six decimals are written with the invariant
                    // culture; for example, 51.5 becomes "51.500000".
                    if (lat.Text.Length == 0 && lon.Text.Length == 0)
                    {
                        lat.Text = found!.Value.Lat.ToString("0.000000", CultureInfo.InvariantCulture);
                        lon.Text = found.Value.Lon.ToString("0.000000", CultureInfo.InvariantCulture);
                    }
                    // The reverse lookup takes the sheet's token, so closing the sheet cancels it.
                    placeName = await Geolocation.PlaceNameAsync(found!.Value.Lat, found.Value.Lon, cancel.Token);
                    // A name arriving after close, or no name at all, leaves the accuracy-only
                    // status in place.
                    if (cancel.IsCancellationRequested || placeName is null) break;
                    status.Text = $"{placeName} · {accuracy()}";
                    // Fills the name box only when it is empty, so a name the user typed stays.
                    if (name.Text.Length == 0) name.Text = placeName;
                    break;
            }
        };
        // Cancelling on close stops the place-name lookup and makes the Loaded handler drop any
        // late result.
        sheet.Closed += (_, _) => cancel.Cancel();
        sheet.ShowDialog();
        return result;

        // Shows the accuracy text when the fix reports metres, the plain coordinates when it
        // doesn't, and an empty string before there is a fix.
        string accuracy() => fix is { } f
            ? f.AccuracyMetres is { } m ? Attachments.Accuracy(m) : LocationMessage.CoordinatesText(f.Lat, f.Lon)
            : "";
    }

    /// <summary>Starts a chat from an invite link, a contact link or a Soltetor ID.</summary>
    public static ChatTarget? NewChat(W.Window owner, ChatService chat)
    {
        // Returns the target of a chat that was started, or null. A failed lookup keeps the sheet
        // open and shows the reason in the note instead.
        var sheet = new SimpleSheet(owner, 460);
        ChatTarget? result = null;
        sheet.AddTitle("New Chat");
        var field = Ui.Field("Invite link, contact link or Soltetor ID");
        var note = Ui.Text("Paste someone's invite link (chat.example/add#…) or Soltetor ID. People on the same Wi-Fi are listed in the sidebar.", "Caption");
        note.TextWrapping = W.TextWrapping.Wrap;
        note.TextTrimming = W.TextTrimming.None;

        // Runs as async void so that both the button and the Enter key can start it. Only
        // StartChatException is handled here, and it maps each StartChatError to a sentence; any
        // other reason gets the not-found text.
        async void startChat()
        {
            try
            {
                result = await chat.Target(field.Text);
                sheet.Close();
            }
            catch (ChatService.StartChatException ex)
            {
                note.Foreground = Ui.Brush("Danger");
                note.Text = ex.Reason switch
                {
                    ChatService.StartChatError.OwnId => "That's your own Soltetor ID.",
                    ChatService.StartChatError.Invalid => "That isn't a Soltetor ID or contact link.",
                    ChatService.StartChatError.Unreachable => "Couldn't reach Soltetor to look that ID up. Check the internet connection, or ask them for their invite link.",
                    _ => "Nobody with this Soltetor ID was found. Check it, or scan their QR code."
                };
            }
        }

        var start = Ui.Button("Start Chat", startChat, "ProminentButton", false);
        field.TextChanged += (_, _) =>
        {
            // Editing resets the note to the normal colour but leaves its error text in place
            // until the next attempt.
            start.IsEnabled = field.Text.Trim().Length > 0;
            note.Foreground = Ui.Brush("Secondary");
        };
        field.KeyDown += (_, e) =>
        {
            if (e.Key == WI.Key.Enter && start.IsEnabled) startChat();
        };
        sheet.AddElement(field);
        sheet.AddElement(note);
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true), start);
        sheet.Loaded += (_, _) => field.Focus();
        sheet.ShowDialog();
        return result;
    }

    /// <summary>
    /// Statuses not named here, including Pending and GivenUp, read as "Sending"; MessageInfo
    /// spells out those two for group members itself.
    /// </summary>
    internal static string MessageStateSummary(MessageState state) => state switch
    {
        MessageState.Read => "Read",
        MessageState.Delivered => "Delivered",
        MessageState.OnServer => "Sent: waiting on Soltetor's server",
        _ => "Sending"
    };

    /// <summary>A wrapped caption used as a note inside a list.</summary>
    internal static WC.TextBlock InfoNote(string text)
    {
        // Used for the "no results" and "couldn't reach" notes in the map search list.
        var t = Ui.Text(text, "Caption");
        t.TextWrapping = W.TextWrapping.Wrap;
        t.Margin = new W.Thickness(0, 10, 0, 10);
        return t;
    }

    /// <summary>
    /// Returns true when either delete was carried out. Delete for Everyone is offered only for an
    /// outgoing message that isn't already deleted; otherwise the text says the delete is local
    /// only.
    /// </summary>
    public static bool DeleteMessage(W.Window owner, StoredMessage message, string peerName,
        bool isGroup, ChatService chat)
    {
        var sheet = new SimpleSheet(owner, 460);
        var done = false;
        var everyone = message.IsOutgoing && !message.IsDeleted;
        sheet.AddTitle("Delete message?");
        sheet.AddText(everyone
            ? $"Delete for Everyone removes it from {(isGroup ? "everyone's devices" : peerName + "'s device")} too, unless they saved a copy."
            : "It's removed from this computer only.", "Body");
        var buttons = new List<W.UIElement>
        {
            Ui.Button("Cancel", sheet.Close, "GlassButton", true),
            Ui.Button("Delete for Me", () => { chat.DeleteForMe(message); done = true; sheet.Close(); }, "GlassButton", true)
        };
        if (everyone)
            buttons.Add(Ui.Button("Delete for Everyone", () =>
            {
                chat.DeleteForEveryone(message);
                done = true; sheet.Close();
            }, "DangerButton", true));
        sheet.AddButtons(buttons.ToArray());
        sheet.ShowDialog();
        return done;
    }

    /// <summary>
    /// Delete for Everyone appears only if every message is outgoing, not deleted and not an event,
    /// so one message that fails the test removes the option for the whole selection. The title and
    /// text switch between singular and plural on the count.
    /// </summary>
    public static bool DeleteMessages(W.Window owner, IReadOnlyList<StoredMessage> messages,
        string peerName, bool isGroup, ChatService chat)
    {
        var sheet = new SimpleSheet(owner, 460);
        var done = false;
        var everyone = messages.All(m => m.IsOutgoing && !m.IsDeleted && !m.IsEvent);
        sheet.AddTitle(messages.Count == 1 ? "Delete message?" : $"Delete {messages.Count} messages?");
        sheet.AddText(everyone
            ? $"Delete for Everyone removes {(messages.Count == 1 ? "it" : "them")} from {(isGroup ? "everyone's devices" : peerName + "'s device")} too, unless they saved a copy."
            : messages.Count == 1 ? "It's removed from this computer only." : "They're removed from this computer only.", "Body");
        var buttons = new List<W.UIElement>
        {
            Ui.Button("Cancel", sheet.Close, "GlassButton", true),
            Ui.Button("Delete for Me", () =>
            {
                // Each message is deleted on its own; the sheet closes and reports success once
                // the loop ends.
                foreach (var m in messages) chat.DeleteForMe(m);
                done = true; sheet.Close();
            }, "GlassButton", true)
        };
        if (everyone)
            buttons.Add(Ui.Button("Delete for Everyone", () =>
            {
                foreach (var m in messages) chat.DeleteForEveryone(m);
                done = true; sheet.Close();
            }, "DangerButton", true));
        sheet.AddButtons(buttons.ToArray());
        sheet.ShowDialog();
        return done;
    }

    /// <summary>Picks the chats a message is forwarded to.</summary>
    public static List<ChatTarget> ForwardTo(W.Window owner, ChatService chat)
    {
        // Returns the targets that were ticked, or an empty list on Cancel or close. Only chats
        // that yield a target and that CanSend allows are listed, from the active chats first,
        // then the archived ones.
        var sheet = new SimpleSheet(owner, 520);
        var result = new List<ChatTarget>();
        sheet.AddTitle("Forward to");
        var chats = chat.Conversations.Concat(chat.Archived)
            .Select(c => (c, Target: ChatTarget.Of(c)))
            .Where(c => c.Target is not null && chat.CanSend(c.Target!))
            .Select(c => (c.c, Target: c.Target!)).ToList();

        // Selection is keyed by PeerId. Send turns on with the first tick and off again when the
        // last tick is cleared.
        var selected = new HashSet<string>();
        var send = Ui.Button("Send", () =>
        {
            // The result follows the list order, not the order in which boxes were ticked.
            result = chats.Where(c => selected.Contains(c.c.PeerId)).Select(c => c.Target).ToList();
            sheet.Close();
        }, "ProminentButton", false);

        if (chats.Count == 0)
            sheet.AddText("There are no chats to forward to yet.", "Body");
        else
        {
            var rows = new WC.StackPanel();
            for (var i = 0; i < chats.Count; i++)
            {
                var summary = chats[i].c;
                if (i > 0) rows.Children.Add(Ui.Divider());
                var box = new WC.CheckBox { VerticalAlignment = W.VerticalAlignment.Center };
                W.Automation.AutomationProperties.SetName(box, summary.Name);
                box.Checked += (_, _) => { selected.Add(summary.PeerId); send.IsEnabled = true; };
                box.Unchecked += (_, _) => { selected.Remove(summary.PeerId); send.IsEnabled = selected.Count > 0; };
                // Tapping anywhere on the row toggles its box. Groups use the group photo and
                // thumbnail, and direct chats use the peer's photo.
                rows.Children.Add(Pages.PersonRow(summary.Name, summary.IsGroup ? "Group" : null,
                    summary.GroupId is string g ? chat.GroupPhotoFile(g) : chat.PhotoFile(summary.PeerId),
                    summary.IsGroup, () => box.IsChecked = !box.IsChecked, box,
                    thumb: summary.GroupId is string gt ? chat.GroupPhotoThumb(gt) : null));
            }
            sheet.AddElement(new WC.Border
            {
                Style = Ui.Res<W.Style>("GlassCard"),
                Child = new WC.ScrollViewer { Content = rows, MaxHeight = 340, VerticalScrollBarVisibility = WC.ScrollBarVisibility.Auto }
            });
        }
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true), send);
        sheet.ShowDialog();
        return result;
    }

    /// <summary>
    /// When a message was sent and how far it got: one status row for a
    /// direct message, one row per member for a group.
    /// </summary>
    public static void MessageInfo(W.Window owner, StoredMessage message, string chatName, ChatService chat)
    {
        // Shows the message preview and when it was sent. A group message is recognised by
        // MessageStore.GroupIdOf returning an id for its PeerId.
        var sheet = new SimpleSheet(owner, 460);
        sheet.AddTitle("Message Info");

        var preview = Ui.Text(Quote.Preview(message.Text, message.File), "Body");
        preview.Margin = new W.Thickness(0, 10, 0, 10);
        sheet.AddElement(new WC.Border { Style = Ui.Res<W.Style>("GlassCard"), Child = preview });

        var when = new List<W.UIElement> { Ui.Row("Sent", Format.Full(message.Timestamp)) };
        var groupId = MessageStore.GroupIdOf(message.PeerId);
        if (groupId is not null)
        {
            sheet.AddElement(Ui.Section(null, null, when.ToArray()));
            // One receipt per other member. Sorting by state in descending order puts the states
            // with higher enum values first, and ties are ordered by the member's name.
            var receipts = chat.Receipts(message);
            var rows = receipts.Count == 0
                ? new W.UIElement[] { Ui.Row("Nobody else is in this group") }
                : receipts.OrderByDescending(r => r.State)
                    .ThenBy(r => chat.MemberName(r.Member, groupId), StringComparer.CurrentCultureIgnoreCase)
                    .Select(r => (W.UIElement)Pages.PersonRow(chat.MemberName(r.Member, groupId),
                        r.State switch
                        {
                            MessageState.GivenUp => "Couldn't be delivered",
                            MessageState.Pending => "Not delivered yet",
                            _ => MessageStateSummary(r.State)
                        }, chat.PhotoFile(r.Member)))
                    .ToArray();
            var list = new WC.StackPanel();
            for (var i = 0; i < rows.Length; i++)
            {
                if (i > 0) list.Children.Add(Ui.Divider());
                list.Children.Add(rows[i]);
            }
            sheet.AddElement(Ui.Text("Members", "SectionHeader"));
            sheet.AddElement(new WC.Border
            {
                Style = Ui.Res<W.Style>("GlassCard"),
                Child = new WC.ScrollViewer { Content = list, MaxHeight = 300, VerticalScrollBarVisibility = WC.ScrollBarVisibility.Auto }
            }, 6);
        }
        else
        {
            // A direct message has one recipient, so its state is one more row.
            when.Add(Ui.Row(MessageStateSummary(message.State),
                message.State == MessageState.Pending ? "Waiting until " + chatName + " can be reached" : null));
            // A direct message's state joins the Sent row in one section; a pending one also says
            // who it is waiting on.
            sheet.AddElement(Ui.Section(null, null, when.ToArray()));
        }
        sheet.AddButtons(Ui.Button("Done", sheet.Close, "ProminentButton", true));
        sheet.ShowDialog();
    }

    public static void LinkOffer(W.Window owner, Account account)
    {
        // The offer listens for the other device over the local network through MdnsLink. It
        // starts before the sheet is shown and is disposed when the sheet closes, whichever way it
        // closes.
        var sheet = new SimpleSheet(owner, 460);
        var offer = new DeviceLink.Offer(account.Device, new MdnsLink());
        // Granted may be raised off the UI thread, so the account update and the close are
        // marshalled to the sheet's dispatcher.
        offer.Granted += grant => sheet.Dispatcher.BeginInvoke(() =>
        {
            account.LinkGranted(grant.Seed, grant.DisplayName, grant.From);
            sheet.Close();
        });
        offer.Start();
        sheet.AddTitle("Link to My Other Device");
        sheet.AddText("On your other device: Settings › Account › Linked devices › Link a device, and scan this code. " +
            "Both need to be on the same Wi-Fi or LAN.", "Body");
        // The QR code and the copied link carry the same request URI, so either can be used on the
        // other device.
        sheet.AddElement(QrImage(offer.Request.Uri, 240));
        var copy = Ui.Button("Copy Link Instead", () => W.Clipboard.SetText(offer.Request.Uri), "PlainButton", true);
        copy.HorizontalAlignment = W.HorizontalAlignment.Center;
        sheet.AddElement(copy, 6);
        sheet.AddText("Waiting for your other device…", "Caption");
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true));
        sheet.Closed += (_, _) => offer.Dispose();
        sheet.ShowDialog();
    }

    /// <summary>Links a new device from its pasted link, over the same network.</summary>
    public static void LinkDevice(W.Window owner, AppServices app)
    {
        // Finds the new device on the local network from its pasted link and grants it this
        // account's identity. The sheet stays open afterwards and shows the result in the status
        // line.
        var sheet = new SimpleSheet(owner, 460);
        sheet.AddTitle("Link a Device");
        sheet.AddText("On the new device: Settings › Account › Linked devices. " +
            "Choose Link to my other device, copy the link under its QR code and paste it here. " +
            "Both must be on the same Wi-Fi or LAN.", "Body");
        sheet.AddText("A new Windows PC starts with an empty chat list: " + "Chat history isn't on Windows yet".ToLowerInvariant() + ".", "Caption");
        var field = Ui.Field("soltetor://link?…");
        var status = Ui.Text("", "Body", Ui.Brush("Secondary"));
        var link = Ui.Button("Link", () => { }, "ProminentButton", false);
        // Link is enabled only while the trimmed text parses as a link request.
        field.TextChanged += (_, _) => link.IsEnabled = DeviceLink.Request.Parse(field.Text.Trim()) is not null;
        link.Click += async (_, _) =>
        {
            // The account must be Ready, since its identity and display name are what get granted;
            // the link is parsed again at the moment of the click.
            if (app.Account.Current is not Account.State.Ready ready
                || DeviceLink.Request.Parse(field.Text.Trim()) is not { } request) return;
            // The button is disabled for the duration of the attempt, so a second click can't
            // start a parallel link.
            link.IsEnabled = false;
            status.Text = "Looking for the new device…";
            try
            {
                // The 20-second token starts counting before the search, so the search and the
                // grant share one budget. For example, a search that takes 15 seconds leaves the
                // grant about 5 seconds.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var at = await DeviceLink.FindAsync(new MdnsLink(), request, TimeSpan.FromSeconds(20));
                var linked = await DeviceLink.GrantDetailedAsync(request, at, ready.Identity,
                    ready.Profile.DisplayName, app.Account.Device, cts.Token);
                // Records the newly linked device as one of the account's own devices.
                app.Account.OwnDeviceSeen(linked.Device);
                status.Text = "Linked " + linked.Device.Name + ". It now has your Soltetor ID." +
                    (DeviceLink.IsWindows(linked.Os) ? " Chat history isn't on Windows yet." : "");
            }
            catch (Exception ex)
            {
                // A cancellation or a timeout is read as the device not being on this network; any
                // other error shows its own message. The button is re-enabled so another try is
                // possible.
                status.Text = "Couldn't link: " + (ex is OperationCanceledException or TimeoutException
                    ? "the device wasn't found on this network." : ex.Message);
                link.IsEnabled = true;
            }
        };
        sheet.AddElement(field);
        sheet.AddElement(status);
        sheet.AddButtons(Ui.Button("Close", sheet.Close, "GlassButton", true), link);
        sheet.ShowDialog();
    }

    /// <summary>
    /// Returns an updated copy of the profile, or null on Cancel or close. Save is enabled at first
    /// and turns off only once an edit to the name makes it invalid.
    /// </summary>
    public static Profile? EditProfile(W.Window owner, Profile profile)
    {
        var sheet = new SimpleSheet(owner, 520);
        Profile? result = null;
        sheet.AddTitle("Edit Profile");
        var name = Ui.Field("Name", profile.DisplayName);
        var designation = Ui.Field("Designation (job title)", profile.Designation ?? "");
        var profession = Ui.Field("Profession", profile.Profession ?? "");
        var company = Ui.Field("Company", profile.Company ?? "");
        var about = Ui.Field("About (140 characters)", profile.About ?? "", multiline: true);
        var phone = Ui.Field("Phone number to share with contacts (optional)", profile.Phone ?? "");
        foreach (var field in new[] { name, designation, profession, company, about, phone })
            sheet.AddElement(field, 8);
        sheet.AddText("Shown to your contacts, and to people on the same network while you're visible.", "Caption");
        var save = Ui.Button("Save", () =>
        {
            // The optional fields go through ProfileInfo.Of, which also receives the current
            // photo; only the fields assigned below are taken from its result.
            var trimmed = ProfileInfo.Of(profession.Text, company.Text, about.Text, profile.Photo, phone.Text, designation.Text);
            // The with-expression keeps every field not listed, such as Photo. An invalid name
            // would fall back to the old display name, but Save is disabled in that case anyway.
            result = profile with
            {
                DisplayName = Profile.ValidatedName(name.Text) ?? profile.DisplayName,
                Designation = trimmed.Designation,
                Profession = trimmed.Profession,
                Company = trimmed.Company,
                About = trimmed.About,
                Phone = trimmed.Phone
            };
            sheet.Close();
        }, "ProminentButton", true);
        name.TextChanged += (_, _) => save.IsEnabled = Profile.ValidatedName(name.Text) is not null;
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true), save);
        sheet.ShowDialog();
        return result;
    }

    /// <summary>Everyone you're chatting with directly, sorted by name: the roster
    /// an invite is built from. Groups don't qualify, and a contact needs a
    /// valid name and a key that matches their ID.</summary>
    public static List<GroupMember> GroupCandidates(ChatService chat, NearbyService nearby)
    {
        // Keyed by the raw ID, so a person found in both the active and the archived lists appears
        // once. The archived entry comes later and overwrites the active one.
        var people = new Dictionary<string, GroupMember>();
        foreach (var c in chat.Conversations.Concat(chat.Archived))
        {
            // A contact is skipped unless the chat is direct, the stored key is 32 bytes long and
            // matches the parsed ID, the contact hasn't left, and the name validates.
            if (c.IsGroup || c.PublicKey.Length != 32 || SoltetorId.Parse(c.PeerId) is not { } id
                || !id.Matches(c.PublicKey) || chat.HasLeft(id)
                || Profile.ValidatedName(c.Name) is not { } name) continue;
            // Every candidate gets the plain Member role; callers change roles afterwards if they
            // need to.
            people[id.Raw] = GroupMember.Of(id, c.PublicKey, name, GroupMember.Member);
        }
        return [.. people.Values.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    public static ChatTarget? NewGroup(W.Window owner, ChatService chat, NearbyService nearby)
    {
        // Returns the new group's target, or null on Cancel or close.
        var sheet = new SimpleSheet(owner, 520);
        ChatTarget? result = null;
        sheet.AddTitle("New Group");
        var name = Ui.Field("Group name");

        var people = GroupCandidates(chat, nearby);
        var selected = new HashSet<string>();
        // The sheet closes only after CreateGroup completes. Only the ticked candidates are
        // passed, as Member entries.
        var create = Ui.Button("Create", async () =>
        {
            result = await chat.CreateGroup(name.Text,
                people.Where(c => selected.Contains(c.Id)).ToList());
            sheet.Close();
        }, "ProminentButton", false);

        // Create needs a name that isn't blank and at least one person ticked; the Picker reruns
        // this check after each tick.
        void validate() => create.IsEnabled = name.Text.Trim().Length > 0 && selected.Count > 0;
        name.TextChanged += (_, _) => validate();

        sheet.AddElement(name);
        sheet.AddElement(Ui.Text("Members", "SectionHeader"), 12);
        sheet.AddElement(Picker(people, selected, chat, () => validate()), 6);
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true), create);
        sheet.Loaded += (_, _) => name.Focus();
        sheet.ShowDialog();
        return result;
    }

    /// <summary>
    /// The selectable roster the group and folder sheets share. An empty
    /// candidate list shows a hint instead. Whole rows toggle their box.
    /// </summary>
    static W.FrameworkElement Picker(List<GroupMember> candidates, HashSet<string> selected,
        ChatService chat, Action changed)
    {
        // The caller's selected set is changed in place, and changed runs after each add or
        // remove. Boxes start ticked for IDs already in the set, so a Picker rebuilt with the same
        // set keeps its ticks.
        if (candidates.Count == 0)
            return Ui.Text("Chat with someone first to add them here. " +
                "People nearby who aren't contacts yet need a chat request.", "Body", Ui.Brush("Secondary"));
        var list = new WC.StackPanel();
        for (var i = 0; i < candidates.Count; i++)
        {
            var member = candidates[i];
            if (i > 0) list.Children.Add(Ui.Divider());
            var box = new WC.CheckBox
            {
                IsChecked = selected.Contains(member.Id), VerticalAlignment = W.VerticalAlignment.Center
            };
            W.Automation.AutomationProperties.SetName(box, member.Name);
            box.Checked += (_, _) => { selected.Add(member.Id); changed(); };
            box.Unchecked += (_, _) => { selected.Remove(member.Id); changed(); };
            list.Children.Add(Pages.PersonRow(member.Name, SoltetorId.Parse(member.Id)?.Display,
                chat.PhotoFile(member.Id), false, () => box.IsChecked = !box.IsChecked, box));
        }
        return new WC.Border
        {
            Style = Ui.Res<W.Style>("GlassCard"),
            Child = new WC.ScrollViewer { Content = list, MaxHeight = 300, VerticalScrollBarVisibility = WC.ScrollBarVisibility.Auto }
        };
    }

    /// <summary>A group's details: its name, a rename field for admins, the
    /// member roster whose right-click menu changes roles or removes
    /// members, and the leave and add buttons.</summary>
    public static void GroupInfo(W.Window owner, string g, AppServices app)
    {
        // An unknown group id returns without showing anything. edits is true only when the own ID
        // is an admin in the group's latest state, and that gates renaming, the member menus and
        // Add People.
        var chat = app.Chat;
        if (!chat.Groups.TryGetValue(g, out var chain)) return;
        var sheet = new SimpleSheet(owner, 540);
        var myId = chat.MyId;
        var edits = myId is { } me && chain.Latest.Member(me)?.IsAdmin == true;

        var header = new WC.StackPanel { Orientation = W.Controls.Orientation.Horizontal };
        header.Children.Add(new Controls.Avatar { NameText = chain.Latest.Name, Size = 48, Margin = new W.Thickness(0, 0, 12, 0) }
            .ForGroup(chat, g));
        var texts = new WC.StackPanel { VerticalAlignment = W.VerticalAlignment.Center };
        texts.Children.Add(Ui.Text(chain.Latest.Name, "Title"));
        texts.Children.Add(Ui.Text($"{chain.Latest.Members.Count} members" +
            (chain.Latest.IsFolderShare ? " · shared folder" : ""), "Caption"));
        header.Children.Add(texts);
        sheet.AddElement(header);

        // Failures from rename, the member actions and leave are all written to this one line.
        var problem = Ui.Text("", "Body", Ui.Brush("Danger"));

        // Admins can rename the group and change its members; every call
        // returns whether it stuck.
        if (edits)
        {
            var naming = new WC.DockPanel();
            var field = Ui.Field("Group name", chain.Latest.Name);
            // UpdateGroup's result decides the text: success clears the problem line, and failure
            // fills it.
            var rename = Ui.Button("Rename", async () =>
                problem.Text = await chat.UpdateGroup(g, name: field.Text) ? "" : "Couldn't rename the group.", "PlainButton", true);
            WC.DockPanel.SetDock(rename, W.Controls.Dock.Right);
            naming.Children.Add(rename);
            naming.Children.Add(field);
            sheet.AddElement(naming);
        }

        var rosterList = new WC.StackPanel();
        // false sorts before true, so admins come first, then everyone else; both parts are
        // ordered by name.
        var roster = chain.Latest.Members.OrderBy(x => !x.IsAdmin)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        for (var i = 0; i < roster.Count; i++)
        {
            var member = roster[i];
            if (i > 0) rosterList.Children.Add(Ui.Divider());
            // With no own ID, no row matches, so every row is treated as someone else's.
            var you = member.Id == myId?.Raw;
            var readOnly = chain.Latest.Readonly?.Contains(member.Id) == true;
            var sub = member.IsAdmin ? "Admin" : readOnly ? "Read-only" : null;
            var shownName = you ? "You" : chat.MemberName(member.Id, g);
            var row = Pages.PersonRow(shownName, sub,
                you ? null : chat.PhotoFile(member.Id));
            // Only admins get the menus, and never on their own row.
            if (edits && !you)
            {
                var menu = new WC.ContextMenu();
                void item(string title, Func<Task<bool>> action, string failure)
                {
                    var it = new WC.MenuItem { Header = title };
                    // The sheet closes after every menu action, whether it succeeded or failed.
                    it.Click += async (_, _) => { problem.Text = await action() ? "" : failure; sheet.Close(); };
                    menu.Items.Add(it);
                }
                // The member list is rebuilt from the group's latest state at click time, flipping
                // only this member's role. The member's admin flag is taken from when the sheet
                // was built.
                item(member.IsAdmin ? "Make Member" : "Make Admin",
                     () => chat.UpdateGroup(g, members: [.. chain.Latest.Members.Select(x =>
                         x.Id == member.Id ? x.WithRole(member.IsAdmin ? "member" : "admin") : x)]),
                     "A group needs at least one admin.");
                // The read-only toggle is offered only for non-admins, and it flips the state read
                // when the row was built.
                if (!member.IsAdmin)
                    item(readOnly ? "Allow adding files" : "Make read-only",
                         () => chat.SetFolderReadOnly(g, member.Id, !readOnly), "Couldn't change that.");
                item("Remove from Group", async () =>
                {
                    var (title, text, confirm) = InfoRules.RemoveMemberConfirmation(shownName);
                    // Declining the confirmation returns true, so no failure text is shown.
                    if (!Confirm(sheet, title, text, confirm, destructive: true)) return true;
                    // Removal sends the latest member list without this member.
                    return await chat.UpdateGroup(g, members: [.. chain.Latest.Members.Where(x => x.Id != member.Id)]);
                }, $"Couldn't remove {shownName}.");
                row.ContextMenu = menu;
            }
            rosterList.Children.Add(row);
        }
        sheet.AddElement(new WC.Border
        {
            Style = Ui.Res<W.Style>("GlassCard"),
            Child = new WC.ScrollViewer { Content = rosterList, MaxHeight = 320, VerticalScrollBarVisibility = WC.ScrollBarVisibility.Auto }
        });
        if (edits) sheet.AddText("Right-click a member to change their role or remove them.", "Caption");
        sheet.AddElement(problem, 4);

        var buttons = new List<W.UIElement>();
        // Leave appears only when CanLeave allows it. A failed leave keeps the sheet open and says
        // that another admin is needed first.
        if (chat.CanLeave(g))
            buttons.Add(Ui.Button("Leave Group", async () =>
            {
                var (title, text, confirm) = InfoRules.Confirmation(InfoRules.Entry.LeaveGroup, "")!.Value;
                if (!Confirm(sheet, title, text, confirm, destructive: true)) return;
                if (await chat.LeaveGroup(g)) sheet.Close();
                else problem.Text = "Make someone else an admin first.";
            }, "PlainButton", true));
        if (edits) buttons.Add(Ui.Button("Add People", async () =>
        {
            // Current members are excluded, so the picker offers only people who aren't in the
            // group yet.
            var inGroup = chain.Latest.Members.Select(x => x.Id).ToHashSet();
            var candidates = GroupCandidates(chat, app.Nearby).Where(c => !inGroup.Contains(c.Id)).ToList();
            var added = PickPeople(sheet, "Add People", candidates, chat);
            // New people are appended with the Member role that GroupCandidates gave them; the
            // sheet closes whether or not anyone was added.
            if (added.Count > 0)
                await chat.UpdateGroup(g, members: [.. chain.Latest.Members.Concat(added)]);
            sheet.Close();
        }, "GlassButton", true));
        buttons.Add(Ui.Button("Done", sheet.Close, "ProminentButton", true));
        sheet.AddButtons(buttons.ToArray());
        sheet.ShowDialog();
    }

    /// <summary>
    /// Returns the ticked candidates only if Add was pressed, and an empty list otherwise. Add is
    /// enabled while at least one box is ticked.
    /// </summary>
    internal static List<GroupMember> PickPeople(W.Window owner, string title,
        List<GroupMember> candidates, ChatService chat)
    {
        var sheet = new SimpleSheet(owner, 520);
        var selected = new HashSet<string>();
        var go = false;
        sheet.AddTitle(title);
        var add = Ui.Button("Add", () => { go = true; sheet.Close(); }, "ProminentButton", false);
        sheet.AddElement(Picker(candidates, selected, chat, () => add.IsEnabled = selected.Count > 0));
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true), add);
        sheet.ShowDialog();
        return go ? candidates.Where(c => selected.Contains(c.Id)).ToList() : [];
    }

    /// <summary>What is known about a contact, locally: whatever their card
    /// brought, their Soltetor ID, and Block.</summary>
    public static void ContactInfo(W.Window owner, SoltetorId peer, string name, AppServices app)
    {
        // info can be null, in which case only the avatar, name and ID are shown. The add helper
        // centres each element and its text.
        var chat = app.Chat;
        var info = chat.ContactInfo(peer);
        var sheet = new SimpleSheet(owner, 460);
        var column = new WC.StackPanel { HorizontalAlignment = W.HorizontalAlignment.Center };
        void add(W.FrameworkElement e)
        {
            e.HorizontalAlignment = W.HorizontalAlignment.Center;
            e.Margin = new W.Thickness(0, 4, 0, 0);
            if (e is WC.TextBlock t) t.TextAlignment = W.TextAlignment.Center;
            column.Children.Add(e);
        }
        add(new Controls.Avatar { NameText = name, Size = 96, Photo = chat.PhotoFile(peer.Raw) });
        add(Ui.Text(name, "Title"));
        // Designation is shown in preference to profession when both are present.
        if ((info?.Designation ?? info?.Profession) is { } role) add(Ui.Text(role, "Headline", Ui.Brush("Secondary")));
        if (info?.Company is { } company) add(Ui.Text(company, "Body", Ui.Brush("Secondary")));
        if (info?.About is { } about) { var t = Ui.Text($"“{about}”", "Body", Ui.Brush("Secondary")); t.FontStyle = W.FontStyles.Italic; add(t); }
        if (info?.Phone is { } phone) add(Ui.Text(phone, "Body", Ui.Brush("Secondary")));
        var code = Ui.Text(peer.Display, "Caption");
        code.FontFamily = Ui.Res<Media.FontFamily>("MonoFont");
        add(code);
        sheet.AddElement(column);
        // Blocking asks for confirmation first; declining keeps the sheet open.
        sheet.AddButtons(Ui.Button("Block", () =>
        {
            var (title, text, confirm) = ChatRequests.BlockConfirm(name);
            if (!Confirm(sheet, title, text, confirm, destructive: true)) return;
            app.Nearby.Block(peer, name);
            sheet.Close();
        }, "PlainButton", true),
        Ui.Button("Copy Soltetor ID", () => W.Clipboard.SetText(peer.Display), "GlassButton", true),
        Ui.Button("Done", sheet.Close, "ProminentButton", true));
        sheet.ShowDialog();
    }

    /// <summary>Your own contact card, shown as a QR code with your name and ID.</summary>
    public static void ContactCardSheet(W.Window owner, ContactCard card)
    {
        // The QR code holds the card's URI, while Copy Invite Link copies the separate invite
        // link.
        var sheet = new SimpleSheet(owner, 460);
        sheet.AddTitle("My Contact Card");
        sheet.AddElement(QrImage(card.Uri, 240));
        var name = Ui.Text(card.DisplayName, "Headline");
        name.HorizontalAlignment = W.HorizontalAlignment.Center;
        sheet.AddElement(name, 8);
        var code = Ui.Text(card.Id.Display, "Body", Ui.Brush("Secondary"));
        code.FontFamily = Ui.Res<Media.FontFamily>("MonoFont");
        code.HorizontalAlignment = W.HorizontalAlignment.Center;
        sheet.AddElement(code, 2);
        sheet.AddText("Someone scans this in Soltetor to chat with you. It works with no network: " +
            "the code proves it's you.", "Caption");
        sheet.AddButtons(
            Ui.Button("Copy Invite Link", () => W.Clipboard.SetText(card.InviteLink), "GlassButton", true),
            Ui.Button("Done", sheet.Close, "ProminentButton", true));
        sheet.ShowDialog();
    }

    /// <summary>A QR code on a white card, scaled nearest-neighbour so the
    /// modules stay crisp.</summary>
    public static W.FrameworkElement QrImage(string text, double size)
    {
        // Error correction level M, with 10 pixels per module and a quiet zone, rendered as PNG
        // bytes.
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var bytes = new PngByteQRCode(data).GetGraphic(pixelsPerModule: 10, drawQuietZones: true);
        var bitmap = new WM.BitmapImage();
        bitmap.BeginInit();
        bitmap.StreamSource = new MemoryStream(bytes);
        // OnLoad reads the whole stream during EndInit, so the image no longer depends on the
        // MemoryStream afterwards.
        bitmap.CacheOption = WM.BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        var image = new WC.Image { Source = bitmap, Width = size, Height = size };
        // Nearest-neighbour scaling keeps the module edges sharp when the bitmap is shrunk or
        // stretched to size.
        W.Media.RenderOptions.SetBitmapScalingMode(image, W.Media.BitmapScalingMode.NearestNeighbor);
        return new WC.Border { Background = W.Media.Brushes.White, CornerRadius = new W.CornerRadius(12), Padding = new W.Thickness(8), HorizontalAlignment = W.HorizontalAlignment.Center, Child = image };
    }

    /// <summary>Creates a shared folder for chosen people or a group's
    /// members, and says whether they may add files. Returns its id.</summary>
    public static string? NewFolderShare(W.Window owner, ChatService chat, NearbyService nearby)
    {
        // Returns the new folder's id, or null on Cancel or close. Share creates the folder with
        // the name, the current recipients and whether others may add files.
        var sheet = new SimpleSheet(owner, 540);
        string? result = null;
        sheet.AddTitle("New Shared Folder");
        var name = Ui.Field("Folder name");
        sheet.AddElement(name);

        var people = GroupCandidates(chat, nearby);
        var selected = new HashSet<string>();
        var me = chat.MyId;

        // Groups you're in, other than shared folders.
        var groups = chat.Groups.Values.Where(c => !c.Latest.IsFolderShare && me is { } a && c.Latest.Member(a) is not null).ToList();
        // Only the groups you belong to that aren't folder shares are offered; with no own ID the
        // list is empty.
        string? groupId = null;
        var withGroup = false;

        // The button's real work is attached as the async Click handler further down.
        var share = Ui.Button("Share", () => { }, "ProminentButton", false);
        void validate()
        {
            // Share needs a name that isn't blank and at least one recipient in the current mode.
            share.IsEnabled = name.Text.Trim().Length > 0 && recipients().Count > 0;
        }

        name.TextChanged += (_, _) => validate();

        // A group's members, without yourself, are invited as members.
        List<GroupMember> recipients()
        {
            // Recipients are worked out at the moment they are needed. In People mode they are the
            // ticked candidates. In group mode they are the chosen group's latest members minus
            // yourself, all set to the member role, or none if no group is chosen.
            if (!withGroup)
                return [.. people.Where(p => selected.Contains(p.Id))];
            return groupId is not null && chat.Groups.TryGetValue(groupId, out var g)
                ? [.. g.Latest.Members.Where(x => x.Id != me?.Raw).Select(x => x.WithRole("member"))]
                : [];
        }

        W.FrameworkElement groupList()
        {
            if (groups.Count == 0)
                return Ui.Text("You're not in any groups yet.", "Body", Ui.Brush("Secondary"));
            var list = new WC.StackPanel();
            foreach (var c in groups)
            {
                var radio = new WC.RadioButton { GroupName = "folder-group", VerticalAlignment = W.VerticalAlignment.Center };
                // Choosing a group stores its id and rechecks Share, since recipients() reads it.
                radio.Checked += (_, _) => { groupId = c.GroupId; validate(); };
                list.Children.Add(Pages.PersonRow(c.Latest.Name, $"{c.Latest.Members.Count} members", null,
                    true, () => radio.IsChecked = true, radio));
            }
            return new WC.Border
            {
                Style = Ui.Res<W.Style>("GlassCard"),
                Child = new WC.ScrollViewer { Content = list, MaxHeight = 260, VerticalScrollBarVisibility = WC.ScrollBarVisibility.Auto }
            };
        }

        // People versus a group: two kinds of invite, one picker.
        var(modes, host) = (new WC.StackPanel { Orientation = W.Controls.Orientation.Horizontal }, new WC.ContentControl());
        // The two radio buttons switch the host between the people Picker and the group list. The
        // people Picker is rebuilt on each switch back from the same selected set, so earlier
        // ticks survive.
        var fromPeople = new WC.RadioButton { Content = "People", IsChecked = true, FontSize = 14, Margin = new W.Thickness(0, 0, 18, 0) };
        var fromGroup = new WC.RadioButton { Content = "A group", FontSize = 14 };
        modes.Children.Add(fromPeople); modes.Children.Add(fromGroup);
        sheet.AddElement(modes);
        host.Content = Picker(people, selected, chat, () => validate());
        fromPeople.Checked += (_, _) => { withGroup = false; host.Content = Picker(people, selected, chat, () => validate()); validate(); };
        fromGroup.Checked += (_, _) => { withGroup = true; host.Content = groupList(); validate(); };
        sheet.AddElement(host, 8);

        // Others may add files unless the switch is turned off.
        var canAdd = true;
        sheet.AddElement(new WC.Border
        {
            Style = Ui.Res<W.Style>("GlassCard"),
            Child = Ui.Row("Others can add files",
                "Off: only you add; everyone else can look and download.",
                trailing: Ui.Switch(true, on => canAdd = on, "Others can add files"))
        });
        share.Click += async (_, _) =>
        {
            result = await chat.CreateFolderShare(name.Text, recipients(), canAdd);
            sheet.Close();
        };
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true), share);
        sheet.Loaded += (_, _) => name.Focus();
        sheet.ShowDialog();
        return result;
    }

    /// <summary>
    /// Drag the map under a fixed pin; the centre is the place sent. The
    /// name under the pin is looked up once the map rests, and a place can
    /// also be searched for.
    /// </summary>
    public static LocationMessage? ChooseOnMap(W.Window owner, ChatTarget target, Geolocation.Fix? start)
    {
        // Returns the location at the map's centre, or null on Cancel or close. The name is looked
        // up only after the map rests, only while online, and only at zoom 8 or more. A name is
        // sent only if the centre hasn't moved since it was found.
        var sheet = new SimpleSheet(owner, 600);
        LocationMessage? result = null;
        var cancel = new CancellationTokenSource();

        sheet.AddTitle("Choose on map");
        sheet.AddText($"Drag the map to put the pin on a place, or search for one, then send it to {target.Name}.", "Caption");

        var online = IsOnline();
        var map = new TileMap();
        // With a starting fix the map opens on it at zoom 16; otherwise the map keeps its own
        // initial camera.
        if (start is { } s) map.SetCamera(s.Lat, s.Lon, 16);
        W.Automation.AutomationProperties.SetName(map, "Map");

        var stage = new WC.Grid { Height = MapStageHeight, ClipToBounds = true };
        // The clip is rebuilt on each resize, so the rounded 16-pixel corners follow the stage's
        // actual size.
        stage.SizeChanged += (_, e) => stage.Clip = new W.Media.RectangleGeometry(
            new W.Rect(0, 0, e.NewSize.Width, e.NewSize.Height), radiusX: 16, radiusY: 16);
        stage.Children.Add(map);
        // A small dot marks the exact centre, which is the point that gets sent; it ignores hit
        // testing so dragging passes through to the map.
        stage.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 7, Height = 7, Fill = Ui.Brush("Deep"),
            Stroke = W.Media.Brushes.White, StrokeThickness = 1.5,
            HorizontalAlignment = W.HorizontalAlignment.Center,
            VerticalAlignment = W.VerticalAlignment.Center, IsHitTestVisible = false
        });
        // The pin lifts while the map moves under it.
        var lift = new W.Media.TranslateTransform();
        // The bottom margin raises the pin above the centre dot, and the lift transform animates
        // only its vertical offset.
        var pin = MapPin.Create(38);
        pin.Margin = new W.Thickness(0, 0, 0, 38);
        pin.RenderTransform = lift;
        stage.Children.Add(pin);

        // The pin rises 6 pixels in 90 milliseconds when a gesture starts, and drops back in 180
        // milliseconds when it ends.
        map.GestureChanged += active => lift.BeginAnimation(W.Media.TranslateTransform.YProperty,
            new W.Media.Animation.DoubleAnimation(active ? -6 : 0, TimeSpan.FromMilliseconds(active ? 90 : 180))
            { EasingFunction = new W.Media.Animation.QuadraticEase { EasingMode = W.Media.Animation.EasingMode.EaseOut } });

        stage.Children.Add(new WC.Border
        {
            Background = new Media.SolidColorBrush(Media.Color.FromArgb(179, 255, 255, 255)),
            Padding = new W.Thickness(5, 1, 5, 1), CornerRadius = new W.CornerRadius(0, 4, 0, 0),
            HorizontalAlignment = W.HorizontalAlignment.Left, VerticalAlignment = W.VerticalAlignment.Bottom,
            IsHitTestVisible = false, Child = new WC.TextBlock { Text = "© OpenStreetMap contributors", FontSize = 9,
            Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(51, 51, 51)) }
        });

        // Offline stops searching and naming places, and says so.
        var offlineChip = new WC.Border
        {
            Background = new Media.SolidColorBrush(Media.Color.FromArgb(204, 51, 51, 51)),
            CornerRadius = new W.CornerRadius(12), Padding = new W.Thickness(10, 4, 10, 4),
            HorizontalAlignment = W.HorizontalAlignment.Center, VerticalAlignment = W.VerticalAlignment.Top,
            Margin = new W.Thickness(0, 62, 0, 0), IsHitTestVisible = false,
            Child = new WC.TextBlock { Text = "Offline — map can't load", FontSize = 12, Foreground = W.Media.Brushes.White },
            Visibility = W.Visibility.Collapsed
        };
        stage.Children.Add(offlineChip);

        // The selected place, read from underneath the pin.
        string? knownName = null;
        // knownName is the name for the current centre, or null. finding is true while a lookup is
        // pending or running. Together they decide what refreshPlace shows.
        var finding = false;
        var nameText = Ui.Text("", "Headline");
        nameText.VerticalAlignment = W.VerticalAlignment.Center;
        var busy = new WC.ProgressBar { IsIndeterminate = true, Width = 90, Height = 3,
            VerticalAlignment = W.VerticalAlignment.Center, Margin = new W.Thickness(10, 0, 0, 0),
            Visibility = W.Visibility.Collapsed };
        var coords = Ui.Text("", "Caption", Ui.Brush("Secondary"));
        var nameRow = new WC.StackPanel { Orientation = W.Controls.Orientation.Horizontal };
        nameRow.Children.Add(nameText);
        nameRow.Children.Add(busy);
        var selected = new WC.StackPanel();
        selected.Children.Add(nameRow);
        selected.Children.Add(coords);
        var card = new WC.Border { Style = Ui.Res<W.Style>("GlassCard"), Padding = new W.Thickness(14, 10, 14, 10), Child = selected };

        // Three states. A known name shows above the coordinates. A pending lookup shows the
        // finding text with the progress bar. Otherwise the coordinates become the title and the
        // caption explains that they are sent without a name, with separate wording for offline.
        void refreshPlace()
        {
            var coordinates = LocationMessage.CoordinatesText(map.Lat, map.Lon);
            nameText.Text = knownName ?? (finding ? "Finding the place name…" : coordinates);
            busy.Visibility = knownName is null && finding ? W.Visibility.Visible : W.Visibility.Collapsed;
            coords.Text = knownName is null && !finding
                ? (online ? "No place name is known here; the coordinates are sent." : "Offline: the coordinates are sent without a name.")
                : coordinates;
        }
        CancellationTokenSource? lookup = null;
        // Any earlier lookup is cancelled first. The new token is linked to the sheet's, so
        // closing the sheet cancels it as well.
        async void lookupAt()
        {
            lookup?.Cancel();
            var token = lookup = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
            var (lat, lon) = (map.Lat, map.Lon);
            string? found;
            try { found = await Nominatim.PlaceNameAsync(lat, lon, token.Token); }
            catch (OperationCanceledException) { return; }
            // The map moved while the lookup was in flight: the answer
            // belongs to a place the pin has left.
            if (token.IsCancellationRequested || map.Lat != lat || map.Lon != lon) return;
            // Only the lookup for the current centre reaches here; a null answer clears finding,
            // so the coordinates are shown in place of a name.
            finding = false;
            knownName = found;
            refreshPlace();
        }

        // The pin must rest a moment before the name is looked up.
        var lookupTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(MapSearch.PlaceNameDelayMs) };
        lookupTimer.Tick += (_, _) => { lookupTimer.Stop(); lookupAt(); };
        void viewportMoved()
        {
            // No lookup while a name is already known, while offline, or at zoom below 8.
            if (knownName is not null || !online || map.Zoom < MinPlaceNameZoom) return;
            finding = true;
            refreshPlace();
            lookupTimer.Stop();
            lookupTimer.Start();
        }

        // A shown name stops being the answer the moment the pin moves.
        var namedLat = map.Lat;
        // Holds the last centre the camera reported; both the CameraChanged handler and the send
        // button compare against it.
        var namedLon = map.Lon;
        // Camera moves made by the code don't supersede a pending My Location.
        var codeMove = false;
        // Counts camera moves and searches, so that a My Location answer arriving after one of
        // them is discarded.
        var locateTurn = 0;
        map.CameraChanged += () =>
        {
            // Only moves the user makes count; camera jumps made through cameraCode don't.
            if (!codeMove) locateTurn++;
            // A change that leaves the centre where it was, such as a zoom about the centre, keeps
            // the name and only refreshes the text.
            if (map.Lat == namedLat && map.Lon == namedLon) { refreshPlace(); return; }
            namedLat = map.Lat;
            namedLon = map.Lon;
            // The centre moved, so the old name no longer applies and any pending or running
            // lookup is dropped.
            knownName = null;
            finding = false;
            lookup?.Cancel();
            lookupTimer.Stop();
            refreshPlace();
        };
        // The flag is raised around JumpTo, so any CameraChanged raised during the jump isn't
        // counted as a user move; finally lowers it even if JumpTo throws.
        void cameraCode(double lat, double lon, double zoom)
        {
            codeMove = true;
            try { map.JumpTo(lat, lon, zoom); }
            finally { codeMove = false; }
        }
        // A lookup is scheduled only once the camera settles, not on every frame of a drag.
        map.CameraSettled += () => viewportMoved();

        // Search. Enter searches, or picks the first result shown for the
        // same query; Down moves into the list; Escape hides it.
        var shown = new List<MapSearch.Row>();
        string? shownQuery = null;
        var results = new WC.StackPanel();
        var resultsCard = new WC.Border
        {
            Style = Ui.Res<W.Style>("GlassCard"),
            Child = new WC.ScrollViewer { Content = results, MaxHeight = 270, VerticalScrollBarVisibility = WC.ScrollBarVisibility.Auto },
            Margin = new W.Thickness(0, 6, 0, 0), Visibility = W.Visibility.Collapsed
        };
        // The background comes from the Sheet resource by reference, so it follows theme changes
        // while the sheet is open.
        resultsCard.SetResourceReference(WC.Border.BackgroundProperty, "Sheet");
        void hideResults()
        {
            shown = [];
            shownQuery = null;
            results.Children.Clear();
            resultsCard.Visibility = W.Visibility.Collapsed;
        }
        var (block, search) = (new WC.StackPanel(), Ui.Field("Search a place"));
        block.Children.Add(search);
        var privacyNote = new WC.TextBlock { Text = "Place names and map search go through OpenStreetMap, " +
            "which sees the place you look up.",
            FontSize = 10.5, TextWrapping = W.TextWrapping.Wrap, Margin = new W.Thickness(10, 2, 10, 5) };
        privacyNote.SetResourceReference(WC.TextBlock.ForegroundProperty, "Secondary");
        block.Children.Add(privacyNote);
        var field = new WC.Border { CornerRadius = new W.CornerRadius(12), Child = block };
        field.SetResourceReference(WC.Border.BackgroundProperty, "Sheet");
        var topbar = new WC.StackPanel
        {
            VerticalAlignment = W.VerticalAlignment.Top,
            Margin = new W.Thickness(12, 12, 12, 0),
            Children = { field, resultsCard }
        };
        stage.Children.Add(topbar);
        CancellationTokenSource? searching = null;
        // Set while the code writes the field, so the change doesn't hide results.
        var settingText = false;

        // null rows means the search service couldn't be reached, and an empty list means nothing
        // matched; both show a note and leave shown empty. Each result row jumps the map to its
        // place.
        void show(string query, List<MapSearch.Row>? rows)
        {
            results.Children.Clear();
            shown = rows ?? [];
            shownQuery = query;
            if (rows is null)
                results.Children.Add(InfoNote("Couldn't reach the search service. Check the internet connection and try again."));
            else if (rows.Count == 0)
                results.Children.Add(InfoNote("No places found"));
            for (var i = 0; i < shown.Count; i++)
            {
                var row = shown[i];
                if (i > 0) results.Children.Add(Ui.Divider());
                results.Children.Add(Ui.Row(row.Title, row.Subtitle, null, () => jumpTo(row), null, null, false));
            }
            resultsCard.Visibility = W.Visibility.Visible;
        }

        // Cancels any earlier search. A result that arrives for a cancelled search, or after the
        // sheet closes, is dropped.
        async void searchFor(string query)
        {
            searching?.Cancel();
            var token = searching = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
            List<MapSearch.Row>? rows;
            try { rows = await Nominatim.SearchAsync(query, token.Token); }
            catch (OperationCanceledException) { return; }
            if (token.IsCancellationRequested) return;
            show(query, rows);
        }

        search.TextChanged += (_, _) =>
        {
            // Writes made by jumpTo are skipped via settingText, so putting the chosen title in
            // the field doesn't clear anything.
            if (settingText) return;
            // Changing the text away from the shown query cancels the search and hides the list;
            // typing back to the same query keeps the results.
            if (search.Text.Trim() != shownQuery)
            {
                searching?.Cancel();
                hideResults();
            }
        };

        // Bumps locateTurn so that a pending My Location can't move the map away afterwards. The
        // name is set after the jump, because the CameraChanged raised by the move clears it
        // first. That handler also stores the new centre, so Send attaches the title.
        void jumpTo(MapSearch.Row row)
        {
            searching?.Cancel();
            locateTurn++;
            hideResults();
            cameraCode(row.Lat, row.Lon, MapSearch.PickedZoom);
            knownName = row.Title;
            finding = false;
            refreshPlace();
            settingText = true;
            search.Text = row.Title;
            settingText = false;
            map.Focus();
        }

        search.KeyDown += (_, e) =>
        {
            var query = search.Text.Trim();
            switch (e.Key)
            {
                case WI.Key.Enter:
                    e.Handled = true;
                    // Enter picks the first shown result for the same query. Otherwise it starts a
                    // search when online and the query has at least MapSearch.MinQueryLength
                    // characters, and that search also supersedes a pending My Location.
                    if (shown.Count > 0 && query == shownQuery) jumpTo(shown[0]);
                    else if (online && query.Length >= MapSearch.MinQueryLength)
                    {
                        locateTurn++;
                        searchFor(query);
                    }
                    break;
                case WI.Key.Escape when resultsCard.Visibility == W.Visibility.Visible:
                    hideResults();
                    e.Handled = true;
                    break;
                // Down moves focus to the first item in the list, which may be a result row or the
                // info note.
                case WI.Key.Down when results.Children.Count > 0:
                    results.Children[0].Focus();
                    e.Handled = true;
                    break;
            }
        };

        var locate = RoundButton(Ui.Icon("\uE81D", 15, null), "My location");

        async Task goToMe()
        {
            // The button stays disabled while the location is being found, so a repeat click can't
            // start a second lookup.
            locate.IsEnabled = false;
            // A newer search or jump supersedes this answer.
            var turn = ++locateTurn;
            var (access, here) = await Geolocation.CurrentAsync();
            // After close, the lookup result is ignored and the button stays as it is.
            if (cancel.IsCancellationRequested) return;
            locate.IsEnabled = true;
            // A user move, a search or a jump since the request has bumped the counter, so this
            // answer is stale and the map isn't moved.
            if (turn != locateTurn) return;
            switch (access)
            {
                // Allowed without a fix falls through to the unavailable message. The zoom is the
                // larger of MapCamera.Settled(map.Zoom) and 16, so a wide view closes in while a
                // closer view is kept.
                case Geolocation.Access.Allowed when here is { } f:
                    cameraCode(f.Lat, f.Lon, Math.Max(MapCamera.Settled(map.Zoom), 16));
                    // Called directly so the name lookup starts for the new spot.
                    viewportMoved();
                    break;
                case Geolocation.Access.Denied:
                    Message(sheet, "Location access is off", "Turn it on for apps in Windows Settings › Privacy & security › Location, then try again.");
                    break;
                default:
                    Message(sheet, "Location unavailable", "Your location isn't available on this computer right now. Drag the map or search for the place instead.");
                    break;
            }
        }

        locate.Margin = new W.Thickness(0, 0, 0, 10);
        locate.Click += async (_, _) => await goToMe();

        var zoom = new WC.StackPanel
        {
            HorizontalAlignment = W.HorizontalAlignment.Right,
            VerticalAlignment = W.VerticalAlignment.Bottom,
            Margin = new W.Thickness(0, 0, 12, 12)
        };
        zoom.Children.Add(locate);

        var plus = RoundButton(new WC.TextBlock { Text = "+", FontSize = 18, FontWeight = W.FontWeights.SemiBold, Foreground = Ui.Brush("Deep"), Margin = new W.Thickness(0, -2, 0, 0) }, "Zoom in");
        plus.Click += (_, _) => map.ZoomBy(1);
        var minus = RoundButton(new WC.TextBlock { Text = "−", FontSize = 18, FontWeight = W.FontWeights.SemiBold, Foreground = Ui.Brush("Deep"), Margin = new W.Thickness(0, -2, 0, 0) }, "Zoom out");
        minus.Margin = new W.Thickness(0, 4, 0, 0);
        minus.Click += (_, _) => map.ZoomBy(-1);
        zoom.Children.Add(plus);
        zoom.Children.Add(minus);
        stage.Children.Add(zoom);

        sheet.AddElement(stage);
        sheet.AddElement(card, 10);
        // StopFling halts any glide first, so the centre read is final. The name goes along only
        // if the centre still equals the last recorded one.
        var send = Ui.Button("Send this location", () =>
        {
            map.StopFling();
            result = LocationMessage.Of(map.Lat, map.Lon, null, map.Lat == namedLat && map.Lon == namedLon ? knownName : null);
            sheet.Close();
        }, "ProminentButton", true);
        sheet.AddButtons(Ui.Button("Cancel", sheet.Close, "GlassButton", true), send);

        // Going offline disables search and cancels searches and lookups. Coming online clears
        // remembered tile failures and restarts the name lookup if none is known or pending. Both
        // cases redraw the map and the place card.
        void goOnline(bool now)
        {
            online = now;
            offlineChip.Visibility = now ? W.Visibility.Collapsed : W.Visibility.Visible;
            search.IsEnabled = now;
            search.Tag = now ? "Search a place" : "Search needs internet";
            if (!now)
            {
                searching?.Cancel();
                hideResults();
                lookupTimer.Stop();
                lookup?.Cancel();
                finding = false;
            }
            else
            {
                // Tiles that failed once can be asked for again.
                MapSnapshots.ForgetFailures();
                if (knownName is null && !finding) viewportMoved();
            }
            map.InvalidateVisual();
            refreshPlace();
        }
        // The change can arrive on a thread that is not this window's.
        System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler networkChanged = (_, _) =>
            sheet.Dispatcher.BeginInvoke(() => { if (!cancel.IsCancellationRequested) goOnline(IsOnline()); });

        // The map gets focus when the sheet opens.
        sheet.Loaded += (_, _) => map.Focus();
        sheet.Closed += (_, _) =>
        {
            // Unsubscribing from the static NetworkChange event removes its reference to this
            // handler once the sheet is gone. Cancelling stops searches and lookups, which use
            // linked tokens.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= networkChanged;
            cancel.Cancel();
            lookupTimer.Stop();
        };
        // The network change event can be raised on another thread, so the handler moves the work
        // to the sheet's dispatcher and ignores changes after close. goOnline below applies the
        // state found at open before the sheet is shown.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += networkChanged;
        goOnline(online);
        sheet.ShowDialog();
        return result;
    }

    /// <summary>
    /// If the network check throws, the map assumes it is online, so search and naming stay
    /// available.
    /// </summary>
    static bool IsOnline()
    {
        try { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
        catch { return true; }
    }

    /// <summary>
    /// The same text serves as the tooltip and the automation name, so screen readers announce what
    /// the icon-only button does.
    /// </summary>
    static WC.Button RoundButton(W.UIElement content, string tooltip)
    {
        var button = new WC.Button
        {
            Style = Ui.Res<W.Style>("GlassButton"),
            Content = content,
            Width = 36,
            Height = 36,
            Padding = new W.Thickness(0),
            ToolTip = tooltip
        };
        W.Automation.AutomationProperties.SetName(button, tooltip);
        return button;
    }
}
