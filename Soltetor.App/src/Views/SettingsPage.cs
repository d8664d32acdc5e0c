/*
 * Builds the settings as one column of sections, each control given its current value from the
 * app's services and the action that changes it. Actions whose result changes what the page shows,
 * such as editing the profile, switching the app lock and unblocking, call Build again for a fresh
 * column. The backup block is a single panel kept across rebuilds and refilled by ShowBackup: on
 * each Build, after a file is chosen, and on every Chat.Changed while the page is loaded. Deleting
 * or leaving asks first, then stops the services, removes the data and quits the app.
 */
using System.Windows;
using System.Windows.Controls;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;

namespace Soltetor.App.Views;

/// <summary>
/// The settings: account and linked devices, privacy, appearance, chats, shared folders, backup,
/// and leaving. Each control reads and writes the setting its user reads. The shell builds the
/// page again when the profile changes; the backup's state follows the chat service while shown.
/// </summary>
public sealed class SettingsPage : ContentControl
{
    readonly AppServices _app;
    readonly ShellView _shell;
    /// <summary>
    /// Created once with the page and never replaced; Build moves it into each new column and
    /// ShowBackup refills it in place.
    /// </summary>
    readonly StackPanel _backup = new();
    ChatService Chat => _app.Chat;
    /// <summary>
    /// Looked up at each use, so dialogs are owned by whatever window holds the shell at that
    /// moment.
    /// </summary>
    Window Owner => Window.GetWindow(_shell);
    /// <summary>
    /// Evaluated anew on each use: every read or write below calls Settings.Open with the data
    /// folder again.
    /// </summary>
    Settings Prefs => Settings.Open(_app.DataDir);

    public SettingsPage(AppServices app, ShellView shell)
    {
        _app = app;
        _shell = shell;
        Build();
        // Queued on this control's dispatcher, so the backup panel is rebuilt on the UI thread
        // whichever thread raises Chat.Changed.
        Action changed = () => Dispatcher.BeginInvoke(ShowBackup);
        // Subscribed only while loaded; the same delegate instance is removed on unload, so a page
        // taken out of view stops refreshing.
        Loaded += (_, _) => Chat.Changed += changed;
        Unloaded += (_, _) => Chat.Changed -= changed;
    }

    void Build()
    {
        // The page expects a ready account; any other state makes this cast throw.
        var me = (Account.State.Ready)_app.Account.Current;
        var profile = me.Profile;
        var devices = _app.Account.LinkedDevices
            .Select(d => SettingsForm.Line(d.Name, "Linked device", "\uE7F4"))
            .Append(SettingsForm.Line("Link a device", "Give a new device this Soltetor ID, over the same network", "\uE710",
                () => Dialogs.LinkDevice(Owner, _app)));

        // Built again after the lock switch; the backup block moves to the new column.
        (_backup.Parent as Panel)?.Children.Remove(_backup);
        // A new column each time; the old one is dropped when Content is replaced at the end.
        var column = new StackPanel();
        void Add(params UIElement[] elements) { foreach (var e in elements) column.Children.Add(e); }

        Add(SettingsForm.Heading("Account", first: true),
            SettingsForm.List(SettingsForm.Line(profile.DisplayName, "Soltetor ID " + me.Identity.Id.Display, null, () =>
            {
                // A null result means the dialog was cancelled, and the account is left as it was.
                if (Dialogs.EditProfile(Owner, profile) is { } edited) _app.Account.Update(edited);
            }, new Controls.Avatar
            {
                NameText = profile.DisplayName, Size = 32,
                Photo = profile.Photo != null ? Chat.Content.File(profile.Photo) : null,
            }),
                SettingsForm.Line("Recovery phrase", "The 24 words that bring this Soltetor ID back on a new PC", "\uE8D7",
                    () => Dialogs.RecoveryPhraseSheet(Owner, me.Identity))),
            SettingsForm.Paragraph("Linked devices", top: 12),
            SettingsForm.List([.. devices]));

        Add(SettingsForm.Heading("Privacy"),
            SettingsForm.Toggle("App lock", "Windows Hello before Soltetor shows anything", _app.Lock.IsOn, async on =>
            {
                // Turning it on can be refused by Windows Hello; the switch then goes back.
                await _app.Lock.SetOnAsync(on, Owner);
                // Rebuilding reads Lock.IsOn again after the awaited change, so the switch and the
                // enabled state of the delay choice show what actually happened.
                Build();
            }),
            SettingsForm.Field("Lock after leaving", SettingsForm.Segmented(Enum.GetValues<LockRule.Delay>(), LockRule.Title,
                _app.Lock.Delay, _app.Lock.SetDelay, "Lock after leaving", enabled: _app.Lock.IsOn)),
            SettingsForm.Toggle("Hide notification content", "Notifications say a message came, not who sent it or what it says",
                Settings.HideNotificationContent(_app.DataDir), on => Prefs.Set(Settings.HideContentKey, on)),
            SettingsForm.Toggle("Open for networking", "People on the same Wi-Fi or LAN can see you and ask to chat",
                _app.Nearby.IsVisible, _app.Nearby.ChangeVisibility));

        // Whom this user blocked (id → name), each with its way back.
        Add(SettingsForm.Heading("Blocked"));
        // With no blocked ids a sentence stands in for the list; otherwise each entry's Unblock
        // rebuilds the page so it disappears.
        if (_app.Nearby.Blocked.Count == 0) Add(SettingsForm.Paragraph("You haven't blocked anyone."));
        else Add(SettingsForm.List([.. _app.Nearby.Blocked.Select(b => SettingsForm.Line(b.Value, null, "\uE8F8", trailing:
            SettingsForm.Button("Unblock", () => { Chat.Unblock(SoltetorId.Parse(b.Key)!.Value); Build(); }, small: true)))]));

        Add(SettingsForm.Heading("Appearance"),
            SettingsForm.Segmented(Enum.GetValues<Theme.Mode>(), Theme.Title, Theme.Current, Theme.SetMode, "Appearance"));

        Add(SettingsForm.Heading("Chats"),
            SettingsForm.Toggle("Send link previews", "Soltetor reads a linked page and sends its preview with your message",
                Chat.LinkPreviewsEnabled, Chat.UseLinkPreviews));

        Add(SettingsForm.Heading("Shared folders"),
            SettingsForm.Field("Download photos automatically", SettingsForm.Segmented(
                Enum.GetValues<FolderPreview.AutoDownloadSetting>(), FolderPreview.Title,
                FolderPreview.SettingOf(Prefs.Get<string>(FolderPreview.AutoDownloadKey, null)),
                setting => Prefs.Set(FolderPreview.AutoDownloadKey, FolderPreview.Stored(setting)), "Download photos automatically")));

        Add(SettingsForm.Heading("Backup"),
            SettingsForm.Paragraph("An encrypted copy of your chats, kept where you choose and made once a day. Only this Soltetor ID can open it."),
            _backup);
        // Filled after the panel has been added to the column, so the first build shows the
        // current backup state.
        ShowBackup();

        Add(SettingsForm.Rule(),
            SettingsForm.Action(SettingsForm.Button("Delete Everything on This Device", () => DeleteEverything(leave: false), danger: true),
                "Removes your chats, files and Soltetor ID from this PC. Your contacts aren't told."),
            SettingsForm.Action(SettingsForm.Button("Leave Soltetor", () => DeleteEverything(leave: true), danger: true),
                "Tells your contacts and groups you've left, then deletes everything on this PC."));

        Content = Ui.Page("Settings", null, null, column);
    }

    /// <summary>Where backups go, how the last one went, and its actions.</summary>
    void ShowBackup()
    {
        var backup = Chat.Backup;
        // Rebuilt from scratch each time. The status line prefers, in order: working, a pending
        // restore, the last backup time, then none, so a backup that is working while a restore is
        // pending shows "Working…".
        _backup.Children.Clear();
        var state = backup.IsWorking ? "Working…"
            : backup.RestorePending ? "A backup will be restored the next time Soltetor starts."
            : backup.LastBackup is { } last ? "Last backup: " + Format.Full(last.ToUnixTimeMilliseconds())
            : "No backup yet.";
        // The status kind is "Online" once a file is chosen, "Secondary" while the path reads "Not
        // chosen".
        _backup.Children.Add(SettingsForm.Field("Backup file", SettingsForm.Status(backup.FilePath ?? "Not chosen",
            backup.FilePath != null ? "Online" : "Secondary"), state));
        if (backup.Problem is { } problem) _backup.Children.Add(SettingsForm.Paragraph(problem, Ui.Brush("Danger")));
        _backup.Children.Add(SettingsForm.Toggle("Include photos and files", null, backup.IncludeFiles, backup.UseFiles));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(SettingsForm.Button("Choose File…", ChooseFile, enabled: !backup.IsWorking));
        // Backing up needs a chosen file and no job already working.
        buttons.Children.Add(SettingsForm.Button("Back Up Now", Chat.BackUpNow, primary: true,
            enabled: backup.FilePath != null && !backup.IsWorking));
        buttons.Children.Add(SettingsForm.Button("Restore…", Restore, enabled: !backup.IsWorking));
        // Gives every button the same right margin, whatever each factory set.
        foreach (FrameworkElement b in buttons.Children) b.Margin = new Thickness(0, 0, 8, 0);
        _backup.Children.Add(buttons);
    }

    void ChooseFile()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Keep backups in", FileName = "Soltetor backup.soltetor", Filter = "Soltetor backup|*.soltetor",
        };
        // ShowDialog returns null or false when the dialog is closed or cancelled, and nothing
        // changes.
        if (dialog.ShowDialog(Owner) != true) return;
        Chat.Backup.ChooseFile(dialog.FileName);
        // Shown again at once so the new path appears without waiting for a change event.
        ShowBackup();
    }

    void Restore()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Restore a backup", Filter = "Soltetor backup|*.soltetor|All files|*.*" };
        if (dialog.ShowDialog(Owner) != true) return;
        if (!Dialogs.Confirm(Owner, "Restore this backup?",
                "The chats on this PC are replaced by the backup's the next time Soltetor starts.", "Restore", destructive: true))
            return;
        // The restore is only scheduled here; as the confirmation says, the chats are replaced at
        // the next start.
        Chat.RestoreBackup(dialog.FileName);
    }

    async void DeleteEverything(bool leave)
    {
        if (!Dialogs.Confirm(Owner, leave ? "Leave Soltetor?" : "Delete everything on this device?",
                leave ? Leaving.ConfirmationText : "Your chats, files and Soltetor ID are removed from this PC, and Soltetor closes.",
                leave ? "Leave" : "Delete Everything", destructive: true))
            return;
        // Leaving finishes telling contacts and groups before the services are stopped below.
        if (leave) await Chat.LeaveSoltetorAsync();
        // The services hold the database open; they stop first so its files can go.
        _app.Dispose();
        // Runs after Dispose so the database files are no longer held open when they are removed.
        _app.Account.DeleteEverything(_app.DataDir);
        ((App)Application.Current).Quit();
    }
}
