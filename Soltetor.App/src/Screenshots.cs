using System.Net.Http;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Soltetor.App.Calls;
using Soltetor.Core;
using Soltetor.Core.Calls;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Microsoft.Win32;

namespace Soltetor.App;

/// <summary>Dev tool: given <c>--screenshots &lt;folder&gt;</c>, a demo account is seeded and each surface (shell sections, the taskbar badge, the call screen)
/// is rendered and saved there as a PNG. Fixed names keep the output comparable between runs.</summary>
public static class Screenshots
{
    /// <summary>The folder given with <c>--screenshots</c>, or null if they didn't ask for any.</summary>
    public static string? Folder(string[] args)
    {
        // The flag counts only when a value follows it; a trailing "--screenshots" with nothing
        // after it returns null, as if absent.
        var at = Array.IndexOf(args, "--screenshots");
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    const string Name = "Priya Sharma";

    /// <summary>Fills <paramref name="dataDir"/> with a signed-in demo account: contacts with chat history, a message request, a group chat and a shared folder
    /// with files in it.</summary>
    public static void Seed(string dataDir)
    {
        // Non-Windows platforms keep the identity key in a file beside the data instead of using
        // DPAPI.
        IKeyProtector protector = OperatingSystem.IsWindows() ? new DpapiProtector() : new FileKeyProtector(System.IO.Path.Combine(dataDir, "files", "identity.bin.key"));
        var account = new Account(dataDir, "DESKTOP-SOLTETOR", protector);
        account.Create(Name, null);
        // The cast assumes Create leaves the account in the Ready state; any other state throws
        // here.
        var me = ((Account.State.Ready)account.Current).Identity;
        account.Update(new Profile(Name, null, "Harbourlight Studios", null, null, null, "Product Lead"));
        using var store = new MessageStore(System.IO.Path.Combine(dataDir, "databases", "messages.sqlite"));
        // All seeded timestamps are offsets from this one clock reading, so the demo history
        // always looks recent, e.g. now - 600_000 is ten minutes ago.
        long now = Rules.NowMs();
        var arjun = Identity.Generate();
        var asha = Identity.Generate();
        var ravi = Identity.Generate();

        store.UpsertConversation(arjun.Id, "Arjun Mehta", arjun.PublicKey, false);
        store.SaveContactInfo("Product Designer", null, "Northwind Studio", "Making things people love.", null, null, arjun.Id);
        store.InsertIncoming(Guid.NewGuid().ToString(), arjun.Id, "Hey Priya! Are you at the office today?", now - 600_000);
        store.InsertOutgoing(Guid.NewGuid().ToString(), arjun.Id, "Yes, on the 3rd floor. Sending you the deck now", now - 540_000);
        string documentId = Guid.NewGuid().ToString();
        // The attachment hash is a fixed 64-character hex string, the length of a SHA-256 digest.
        store.InsertOutgoing(documentId, arjun.Id, "Launch deck.pdf", now - 530_000,
            new FileAttachment(new string('a', 64), "Launch deck.pdf", 2_400_000, "application/pdf"));
        // Settled as read rather than left "sent".
        store.AdvanceOutgoing(documentId, arjun.Id, MessageState.Read);
        store.InsertIncoming(Guid.NewGuid().ToString(), arjun.Id, "Got it, that was instant! What a view 🌄", now - 300_000);
        store.InsertIncoming(Guid.NewGuid().ToString(), arjun.Id, "Lunch at 1?", now - 120_000);

        store.UpsertConversation(asha.Id, "Asha Rao", asha.PublicKey, false);
        store.InsertOutgoing(Guid.NewGuid().ToString(), asha.Id, "See you at the review tomorrow", now - 86_400_000);

        // A stranger who has reached out — lands in Requests.
        store.UpsertConversation(ravi.Id, "Ravi Kumar", ravi.PublicKey, true);
        store.InsertIncoming(Guid.NewGuid().ToString(), ravi.Id, "Hi! We met at the design meetup. Can we chat?", now - 60_000);

        // A group chain created by this account and saved the way a real one is.
        var members = new[]
        {
            GroupMember.Of(arjun.Id, arjun.PublicKey, "Arjun Mehta", "member"),
            GroupMember.Of(asha.Id, asha.PublicKey, "Asha Rao", "member")
        };
        var team = GroupChain.Create("Design Team", me, Name, members, null);
        store.SaveGroupChainJson(team.GroupId, team.ToJson(), "Design Team", null);
        store.InsertOutgoingGroupMessage(Guid.NewGuid().ToString(), team.GroupId, "Welcome to the team chat 👋", now - 200_000, null, Array.Empty<SoltetorId>());
        store.InsertIncomingGroupMessage(team.GroupId, Guid.NewGuid().ToString(), asha.Id, "Thanks! Glad to be here", now - 100_000);

        // A shared folder with files in it, some added by a contact.
        var folderGroup = GroupChain.Create("Launch Assets", me, Name, members, "folder");
        store.SaveGroupChainJson(folderGroup.GroupId, folderGroup.ToJson(), "Launch Assets", null);
        foreach ((string name, long bytes, string mime) in new[]
        {
            ("Brand guide.pdf", 3_100_000L, "application/pdf"),
            ("Hero photo.jpg", 980_000L, "image/jpeg"),
            ("Notes.txt", 2_000L, "text/plain"),
        })
        {
            // Hashing each file name gives every seeded file a distinct, stable 64-character
            // content hash without any real file data.
            var attachment = new FileAttachment(Enc.Hex(Crypto.Sha256(Enc.Utf8(name))), name, bytes, mime);
            var op = FolderOp.Add(folderGroup, me, attachment);
            store.SaveFolderOpJson(op.G, op.Id, op.Op, op.Sha256, op.Ref, op.Ts, op.ToJson());
        }
        foreach ((string name, long bytes, string mime) in new[]
        {
            ("Launch video.mp4", 48_000_000L, "video/mp4"),
            ("Press kit.zip", 12_500_000L, "application/zip"),
        })
        {
            var attachment = new FileAttachment(Enc.Hex(Crypto.Sha256(Enc.Utf8(name))), name, bytes, mime);
            // Signed by arjun rather than me, so these files show as added by a contact.
            var op = FolderOp.Add(folderGroup, arjun, attachment);
            store.SaveFolderOpJson(op.G, op.Id, op.Op, op.Sha256, op.Ref, op.Ts, op.ToJson());
        }

        // The shared folder's seen marker is set on record.
        // Every new Set call replaces the whole "folderSeen" map; 0 is the seen marker for the one
        // seeded folder.
        Settings.Open(dataDir).Set("folderSeen", new Dictionary<string, int>
        {
            [folderGroup.GroupId] = 0,
        });
    }

    /// <summary>Appends the failure to <c>error.txt</c> in <paramref name="folder"/> and writes it to stderr.</summary>
    public static void Failed(string folder, Exception e)
    {
        // Logging must not throw from inside a failure path, so disk errors here are swallowed.
        try
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(System.IO.Path.Combine(folder, "error.txt"), (e?.ToString() ?? "Unknown error") + Environment.NewLine);
        }
        catch
        {
            // Already on its way down with the original exception, which is the only one worth surfacing.
        }
        // Stderr is written even when the file could not be, so the failure is never lost.
        Console.Error.WriteLine(e);
    }

    /// <summary>Renders a call screen showing <paramref name="state"/> off-screen at a fixed size and saves it as a PNG at <paramref name="path"/>.</summary>
    static async Task Render(string path, CallState state, string? photo)
    {
        // Every action is a no-op; the view is only drawn, never clicked.
        var box = new CallView(new CallActions(() => { }, () => { }, () => { }, () => { }, () => { }, _ => { }));
        // The view is not in a window, so it does not inherit the app font and must be given it
        // directly.
        TextElement.SetFontFamily(box, Ui.Res<System.Windows.Media.FontFamily>("UiFont"));
        box.Show(state, photo, false, null);
        box.Measure(new System.Windows.Size(440, 620));
        box.Arrange(new Rect(0, 0, 440, 620));
        box.UpdateLayout();
        // The off-screen view gets a short wait for images and animations to settle, then a second
        // layout pass before capture.
        await Task.Delay(300);
        box.UpdateLayout();
        // Fixed 440x620 at 96 DPI, so call images are the same size whatever the screen DPI.
        var bitmap = new RenderTargetBitmap(440, 620, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(box);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        await using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }
    }

    /// <summary>
    /// async void: exceptions are caught inside, and the app quits when it is done, whether it
    /// succeeded or failed.
    /// </summary>
    public static async void Run(MainWindow window, string folder)
    {
        async Task Shot(string name)
        {
            // Let pending work run, then give images and animations time to settle.
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            await Task.Delay(1200);
            var content = (FrameworkElement)window.Content;
            var dpi = VisualTreeHelper.GetDpi(window);
            // Pixel size follows the monitor's DPI scale, e.g. 1000 DIPs at 150% gives a
            // 1500-pixel-wide image.
            var bitmap = new RenderTargetBitmap((int)(content.ActualWidth * dpi.DpiScaleX), (int)(content.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            await using var stream = File.Create(Path.Combine(folder, name + ".png"));
            encoder.Save(stream);
        }

        Directory.CreateDirectory(folder);
        try
        {
            await Shot("1-home");

            var shell = window.Shell;
            // With no chats shell the window shows some other screen, such as sign-in; the error
            // names that screen to help explain it.
            if (shell is null)
                throw new InvalidOperationException("No chats screen to show (the window shows " + ((window.Content as FrameworkElement)?.GetType().Name ?? "nothing") + ")");
            var chat = App.Services.Chat;

            // Relies on the seeded names; First throws if the account was not seeded by Seed.
            var arjun = chat.Conversations.First(c => c.Name == "Arjun Mehta");
            shell.Select(new Views.Item.Chat(arjun.PeerId), false);
            await Shot("2-chat");
            var group = chat.Conversations.First(c => c.IsGroup);
            shell.Select(new Views.Item.Chat(group.PeerId), false);
            await Shot("3-group");
            shell.Select(new Views.Item.Requests(), false);
            await Shot("4-requests");
            shell.Select(new Views.Item.Contacts(), false);
            await Shot("5-contacts");
            shell.Select(new Views.Item.Shared(null), false);
            await Shot("6-shared");
            shell.Select(new Views.Item.Shared(chat.SharedFolders.First(f => f.IsFolderShare).G), false);
            await Shot("7-folder");
            shell.Select(new Views.Item.Settings(), false);
            await Shot("8-settings");

            var badge = new PngBitmapEncoder();
            badge.Frames.Add(BitmapFrame.Create((BitmapSource)window.BadgeImage(chat.Badge)));
            await using (var stream = File.Create(Path.Combine(folder, "9-taskbar-badge.png")))
            {
                badge.Save(stream);
            }

            var peer = SoltetorId.Parse(arjun.PeerId).Value;
            // The call id is a fixed 32-character placeholder, so the image stays the same between
            // runs.
            var ringing = new CallState(CallPhase.Incoming, new string('a', 32), peer, "Arjun Mehta", true, false, false, null, false, true, false, null);
            await Render(Path.Combine(folder, "10-call-incoming.png"), ringing, chat.PhotoFile(arjun.PeerId));
            // Connected 65 seconds ago, so the timer shows over a minute.
            var voice = ringing with { Phase = CallPhase.Active, IsVideo = false, ConnectedAt = Rules.NowMs() - 65_000, IsMuted = true };
            await Render(Path.Combine(folder, "11-call-voice.png"), voice, chat.PhotoFile(arjun.PeerId));
        }
        catch (Exception e)
        {
            Log.Error("Screenshots", "Failed", e);
            Failed(folder, e);
        }
        ((App)Application.Current).Quit();
    }

}
