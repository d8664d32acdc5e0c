/*
 * Tests the account layer end to end over real temporary data folders. Each test opens an Account,
 * or a whole Side with its chat and nearby services, drives it as the app's pages would, and then
 * checks the state and files that a later launch would find. Launch imitates a restart by applying
 * any staged restore before it opens the account. Relaunched reaches the same folder through a
 * symbolic link, so Settings builds a new instance instead of reusing the one it holds for that
 * path. Every folder and link a test makes is recorded and removed in Dispose.
 */
using System.Text;
using Soltetor.Core.Chat;
using Soltetor.Core.Group;
using Soltetor.Core.Identity;
using Soltetor.Core.Nearby;

namespace Soltetor.Core.Tests;

/// <summary>The account and its identity, linked devices, the profile, deleting everything, the app lock,
/// the settings and backups.</summary>
public class AccountTests : IDisposable
{
    /// <summary>
    /// Folder fills the first list and Relaunched the second, and Dispose removes both from disk.
    /// Links are listed separately because each one sits beside its folder (the folder's path plus
    /// "-again"), so deleting the folder does not remove it.
    /// </summary>
    readonly List<string> _folders = [], _links = [];

    string Folder()
    {
        var dir = Directory.CreateTempSubdirectory("soltetor-account-").FullName;
        _folders.Add(dir);
        return dir;
    }

    public void Dispose()
    {
        // Links are removed first. A folder that can't be deleted is left in place without failing
        // the test.
        foreach (var link in _links) File.Delete(link);
        foreach (var dir in _folders) try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>The account as AppServices makes it off Windows, over a data folder.</summary>
    static Account Open(string dir) => new(dir, "pc", new FileKeyProtector(Path.Combine(dir, "files", "identity.bin.key")));

    /// <summary>
    /// Fails the test unless the account is Ready, so callers can read Identity and Profile without
    /// a cast.
    /// </summary>
    static Account.State.Ready Ready(Account account) => Assert.IsType<Account.State.Ready>(account.Current);

    /// <summary>
    /// The next launch over a data folder that already has an account (Side always makes a new folder):
    /// AppServices applies a staged restore and opens the account, then Start configures the chat.
    /// </summary>
    static (Account, ChatService, EventLoop) Launch(string dir)
    {
        // This has to run before Open, because a restore staged by RestoreBackup only takes effect
        // here. The restore test relies on it: the backed-up profile name appears only after the
        // second Launch.
        BackupManager.ApplyPendingRestore(dir);
        var account = Open(dir);
        var ready = Ready(account);
        var loop = new EventLoop("test-chat");
        var chat = new ChatService(dir, account.Device, loop);
        chat.Configure(ready.Identity, ready.Profile.DisplayName, ready.Profile.Info);
        loop.Invoke(() => { }).Wait();  // Configure runs on the loop
        return (account, chat, loop);
    }

    /// <summary>The same folder under another path: Settings keeps one instance a path, so this reads
    /// the files afresh, as the next launch does.</summary>
    string Relaunched(string dir)
    {
        var link = dir + "-again";
        Directory.CreateSymbolicLink(link, dir);
        _links.Add(link);
        return link;
    }

    [Fact]
    public void CreatingAnAccountSealsTheIdentityAndSavesTheProfile()
    {
        var dir = Folder();
        var account = Open(dir);
        // Counts Changed events: refused names must raise none, and a good name exactly one.
        var changes = 0;
        account.Changed += () => changes++;

        // Names that Profile.ValidatedName refuses (onboarding keeps Continue off for them) change nothing.
        account.Create("   ");
        // A name of seventeen 'é' characters is refused even though it is not blank. Both refusals
        // leave the state at NeedsOnboarding.
        account.Create(new string('é', 17));
        Assert.IsType<Account.State.NeedsOnboarding>(account.Current);
        Assert.Equal(0, changes);

        // The spaces around the name are trimmed, so the stored DisplayName is "Alice".
        account.Create("  Alice ");
        var made = Ready(account);
        Assert.Equal((1, "Alice"), (changes, made.Profile.DisplayName));
        var stored = File.ReadAllBytes(Path.Combine(dir, "files", "identity.bin"));
        // The sealed identity file starts with the ASCII tag KAE1, and the raw seed bytes must
        // appear nowhere in it.
        Assert.Equal("KAE1", Encoding.ASCII.GetString(stored, 0, 4));
        Assert.True(stored.AsSpan().IndexOf(made.Identity.Seed) < 0);
        // The profile is also written on its own under files, where ProfileStore reads it back.
        Assert.Equal("Alice", new ProfileStore(Path.Combine(dir, "files")).Load()?.DisplayName);
    }

    [Fact]
    public void TheRecoveryPhraseBringsBackTheSameIdAndAMistypedOneIsRefused()
    {
        var first = Open(Folder());
        first.Create("Alice");
        var words = RecoveryPhrase.Bundled.Words(Ready(first).Identity.Seed);

        // Typed into Dialogs.RestorePhrase in any case and spacing, then Continue on a new PC.
        var seed = RecoveryPhrase.Bundled.Seed(" " + string.Join("  \n", words).ToUpperInvariant() + "\t");
        var restored = Open(Folder());
        restored.Create("Alice", seed);
        // The same seed gives the same Id in a fresh folder.
        Assert.Equal(Ready(first).Identity.Id, Ready(restored).Identity.Id);

        var list = RecoveryPhrase.ParseWordList(RecoveryPhrase.BundledWordListBytes()).ToList();
        // Rebuilds the phrase with the word at position at replaced.
        string With(int at, string word) => string.Join(" ", words.Select((w, i) => i == at ? word : w));
        // A word that is not in the bundled list is refused.
        Assert.Null(RecoveryPhrase.Bundled.Seed(With(5, "soltetor")));
        // The last word's lowest bit belongs to the checksum: the seed stays and the sum breaks.
        Assert.Null(RecoveryPhrase.Bundled.Seed(With(23, list[list.IndexOf(words[23]) ^ 1])));
        // The phrase has 24 words, so one with the last word dropped is refused.
        Assert.Null(RecoveryPhrase.Bundled.Seed(string.Join(" ", words.Take(23))));
    }

    [Fact]
    public async Task AnInvitePastedDuringOnboardingIsOpenedByTheNewAccount()
    {
        using var bob = new Side("bob", null);
        var link = new ContactCard(bob.Id, bob.Identity.PublicKey, "bob", bob.Identity.AgreementPublicKey).InviteLink;

        // OnPasteInvite finds the link in the clipboard's text; Continue makes the account and the
        // shell opens the invite (ShellView.OpenInvite).
        var card = ContactCard.Find("Add me on Soltetor: " + link + ".");
        Assert.NotNull(card);
        using var alice = new Side("alice", null);
        // Target resolves the card's Uri without a directory. Bob is named, but CanChat stays
        // false until a request is accepted.
        var target = await alice.Chat.Target(card.Uri);

        // The request page, with no directory to ask.
        Assert.Equal((bob.Id, "bob", false), (target.PeerId, target.Name, alice.Chat.CanChat(bob.Id)));
        Assert.Equal(bob.Identity.AgreementPublicKey, card.AgreementKey);
    }

    [NearbyFact]
    public async Task ALinkedDeviceGetsTheSameIdAndEachListsTheOther()
    {
        using var alice = new Side("alice", null);
        var fresh = Open(Folder());
        // The new device's onboarding (Dialogs.LinkOffer).
        using var offer = new DeviceLink.Offer(fresh.Device, new MdnsLink());
        // Granted fires on the new device when a grant arrives, and LinkGranted turns the grant's
        // seed, name and granting device into a Ready account.
        offer.Granted += grant => fresh.LinkGranted(grant.Seed, grant.DisplayName, grant.From);
        offer.Start();

        // The granting side (Dialogs.LinkDevice): an invite link is not a device link, and a link with
        // the wrong secret is not taken.
        Assert.Null(DeviceLink.Request.Parse(alice.Chat.MyCard()!.AsCard.Uri));
        var request = DeviceLink.Request.Parse(offer.Request.Uri)!;
        // Finds the offering device over mDNS from the parsed request, waiting up to 20 seconds.
        var at = await DeviceLink.FindAsync(new MdnsLink(), request, TimeSpan.FromSeconds(20));
        var me = Ready(alice.Account);
        // This is the same request with a fresh random 16-byte secret. Granting it must throw and
        // leave the new device at onboarding.
        var forged = request with { Secret = Enc.B64Url(Crypto.RandomBytes(16)) };
        await Assert.ThrowsAnyAsync<Exception>(() => DeviceLink.GrantDetailedAsync(forged, at, me.Identity,
            me.Profile.DisplayName, alice.Account.Device, CancellationToken.None));
        Assert.IsType<Account.State.NeedsOnboarding>(fresh.Current);

        var linked = await DeviceLink.GrantDetailedAsync(request, at, me.Identity, me.Profile.DisplayName,
            alice.Account.Device, CancellationToken.None);
        // The granting side records the device that the grant reports; the LinkedDevices check
        // below reads this.
        alice.Account.OwnDeviceSeen(linked.Device);

        // Polls until the offer's Granted handler has made the fresh account Ready.
        await alice.Until(() => fresh.Current is Account.State.Ready);
        Assert.Equal((alice.Id, "alice"), (Ready(fresh).Identity.Id, Ready(fresh).Profile.DisplayName));
        Assert.Equal(new[] { fresh.Device }, alice.Account.LinkedDevices);
        Assert.Equal(new[] { alice.Account.Device }, fresh.LinkedDevices);
    }

    [NearbyFact]
    public async Task AnEditedProfileReachesAContactOverTheSession()
    {
        using var alice = new Side("alice", null, nearby: true);
        using var bob = new Side("bob", null, nearby: true);
        // MainWindow.Show on Account.Changed: AppServices.Start folds the new profile in.
        alice.Account.Changed += () =>
        {
            var ready = Ready(alice.Account);
            alice.Chat.Configure(ready.Identity, ready.Profile.DisplayName, ready.Profile.Info);
            alice.Nearby.Configure(ready.Identity, ready.Profile);
        };
        // Waits until nearby discovery sees bob. His advert carries the id, name and key that the
        // chat request needs.
        await alice.Until(() => alice.Nearby.Peers.Any(p => p.Id == bob.Id), 30);
        var advert = alice.Nearby.Peers.First(p => p.Id == bob.Id);
        alice.Chat.SendChatRequest(ChatTarget.Person(advert.Id, advert.DisplayName, advert.PublicKey));
        await bob.Until(() => bob.Chat.Requests.Any(r => r.PeerId == alice.Id.Raw));
        bob.Chat.AcceptRequest(alice.Id);
        // Alice waits for both the permission to chat and a live connection before the profile is
        // edited.
        await alice.Until(() => alice.Chat.CanChat(bob.Id) && alice.Chat.ConnectedPeers.Contains(bob.Id));

        // Dialogs.EditProfile keeps the old name for an invalid one; Update itself refuses it too.
        alice.Account.Update(new Profile(""));
        Assert.Equal("alice", Ready(alice.Account).Profile.DisplayName);
        // Company and Designation travel with the name, and bob's side shows them through
        // ContactInfo.
        alice.Account.Update(new Profile("Alice Ray", Company: "Harbourlight", Designation: "Lead"));

        await bob.Until(() => bob.Chat.Conversations.Any(c => c.PeerId == alice.Id.Raw && c.Name == "Alice Ray")
            && bob.Chat.ContactInfo(alice.Id)?.Company == "Harbourlight");
        Assert.Equal("Lead", bob.Chat.ContactInfo(alice.Id)!.Designation);
        // Opening the folder again shows that the edit was saved as well as sent.
        Assert.Equal("Alice Ray", Ready(Open(alice.DataDir)).Profile.DisplayName);
    }

    [Fact]
    public void DeletingEverythingLeavesOnlyTheLogAndGoesBackToOnboarding()
    {
        using var alice = new Side("alice", null);
        // Stands in for the running app's log, the one file that must survive.
        File.WriteAllText(Path.Combine(alice.DataDir, "soltetor.log"), "the running app's log");
        var changed = false;
        alice.Account.Changed += () => changed = true;

        // SettingsPage: the services stop first, so that the database's files can go.
        alice.Nearby.Dispose();
        alice.Chat.Dispose();
        // Clears the whole data folder except the log and raises Changed.
        alice.Account.DeleteEverything(alice.DataDir);

        Assert.Equal(new[] { "soltetor.log" }, Directory.EnumerateFileSystemEntries(alice.DataDir).Select(Path.GetFileName));
        Assert.True(changed);
        Assert.IsType<Account.State.NeedsOnboarding>(alice.Account.Current);
        // A fresh Account over the same folder finds nothing to open either.
        Assert.IsType<Account.State.NeedsOnboarding>(Open(alice.DataDir).Current);
    }

    [Fact]
    public void TheLockLocksOnceItsDelayHasPassedAndHidesWhoAndWhat()
    {
        // In these cases the second argument is the moment the app was left and the third is now.
        // A false first argument never locks, even with Immediately. With no leave time, the lock
        // takes effect at once. Under a one-minute delay, 59 seconds does not lock but a full
        // minute does. A now that is earlier than the leave time locks.
        var left = DateTimeOffset.UnixEpoch.AddDays(1);
        Assert.False(LockRule.ShouldLock(false, null, left, LockRule.Delay.Immediately));
        Assert.True(LockRule.ShouldLock(true, null, left, LockRule.Delay.FifteenMinutes));
        Assert.False(LockRule.ShouldLock(true, left, left.AddSeconds(59), LockRule.Delay.OneMinute));
        Assert.True(LockRule.ShouldLock(true, left, left.AddMinutes(1), LockRule.Delay.OneMinute));
        Assert.True(LockRule.ShouldLock(true, left, left.AddSeconds(-1), LockRule.Delay.FifteenMinutes));

        var message = new Alert("bob", "the code is 1234", "bob-id");
        // Hiding swaps the title and text for fixed placeholders, keeps the third field and turns
        // replies off.
        Assert.Equal(new Alert(LockRule.HiddenTitle, LockRule.HiddenMessage, "bob-id", CanReply: false), LockRule.Hide(message));
        // A buzz keeps "Buzz" as its title. A call shows only whether it is ringing: "Missed call"
        // when it is not and "Incoming call" when it is, with no reply either way.
        var buzz = LockRule.Hide(message with { IsBuzz = true, CanReply = false });
        Assert.Equal(("Buzz", LockRule.HiddenMessage), (buzz.Title, buzz.Text));
        var missed = message with { Call = new CallAlert("call", "bob-id", CallNotice.Kind.Voice, false, 0) };
        Assert.Equal(("Missed call", false), (LockRule.Hide(missed).Text, LockRule.Hide(missed).CanReply));
        Assert.Equal("Incoming call", LockRule.Hide(missed with { Call = missed.Call with { Ringing = true } }).Text);
    }

    [Fact]
    public async Task EverySettingThePageOffersIsReadBackAfterARestart()
    {
        using var alice = new Side("alice", null);
        var prefs = Settings.Open(alice.DataDir);
        // What SettingsPage's controls write: AppLock.SetOnAsync and SetDelay, the hide-content switch,
        // Theme.SetMode, the folder photos choice, visibility, link previews and the backup's choices.
        prefs.Set(LockRule.OnKey, true);
        prefs.Set(LockRule.DelayKey, LockRule.Delay.FifteenMinutes);
        prefs.Set(Settings.HideContentKey, true);
        prefs.Set("appearance", "Dark");
        prefs.Set(FolderPreview.AutoDownloadKey, FolderPreview.Stored(FolderPreview.AutoDownloadSetting.Off));
        alice.Nearby.ChangeVisibility(false);
        alice.Chat.UseLinkPreviews(false);
        alice.Chat.Backup.ChooseFile("/backups/Soltetor backup.soltetor");
        alice.Chat.Backup.UseFiles(false);
        // The link-preview change is applied asynchronously, so the test waits for it before
        // reading the files back.
        await alice.Until(() => !alice.Chat.LinkPreviewsEnabled);

        // Read back as the code that uses each one reads it (AppLock's constructor, ShellView.ShowAlert,
        // Theme.Start, FolderPage, NearbyService, ChatService).
        var again = Relaunched(alice.DataDir);
        var read = Settings.Open(again);
        // These reads use literal keys, so changing LockRule.OnKey, DelayKey or AutoDownloadKey to
        // other strings would lose stored settings and fail here.
        Assert.True(read.Get<bool>("appLock"));
        Assert.Equal(LockRule.Delay.FifteenMinutes, read.Get<LockRule.Delay>("appLockDelay"));
        Assert.True(Settings.HideNotificationContent(again));
        Assert.Equal("Dark", read.Get("appearance", "System"));
        Assert.Equal(FolderPreview.AutoDownloadSetting.Off, FolderPreview.SettingOf(read.Get<string>("folders.autoDownloadPhotos")));
        // New services over the relaunched path read visibility, link previews and the backup
        // choices from what was stored.
        using var nearby = new NearbyService(again, alice.Account.Device.Id);
        Assert.False(nearby.IsVisible);
        using var loop = new EventLoop("again");
        using var chat = new ChatService(again, alice.Account.Device, loop);
        Assert.False(chat.LinkPreviewsEnabled);
        Assert.Equal(("/backups/Soltetor backup.soltetor", false), (chat.Backup.FilePath, chat.Backup.IncludeFiles));
    }

    [Fact]
    public void AnUnreadableSettingsFileIsSetAsideAndTheDefaultsUsed()
    {
        var dir = Folder();
        var file = Path.Combine(dir, "settings.json");
        // JSON that is cut off and can't be parsed.
        File.WriteAllText(file, "{\"appLock\": tru");

        var settings = Settings.Open(dir);
        // The unreadable file gives the defaults, so the lock reads as off.
        Assert.False(settings.Get<bool>(LockRule.OnKey));
        settings.Set("appearance", "Light");

        // The broken text is kept unchanged under a .corrupt suffix, beside the settings.json that
        // replaces it.
        Assert.Equal("{\"appLock\": tru", File.ReadAllText(file + ".corrupt"));
        // The value set after recovery was written and survives a relaunch.
        Assert.Equal("Light", Settings.Open(Relaunched(dir)).Get<string>("appearance"));
    }

    [Fact]
    public async Task ABackupIsRestoredIntoAFreshFolderAtTheNextStartAndOnlyByItsOwnId()
    {
        using var alice = new Side("alice", null);
        var bob = Identity.Identity.Generate();
        // Bob is never started; the message only has to reach alice's own store.
        var toBob = ChatTarget.Person(bob.Id, "bob", bob.PublicKey);
        alice.Chat.Send("kept in the backup", toBob);
        await alice.Until(() => alice.Chat.Messages(toBob).Any());
        var file = Path.Combine(Folder(), "Soltetor backup.soltetor");
        alice.Chat.Backup.ChooseFile(file);
        // The backup runs in the background, so the test waits for IsWorking to clear and
        // LastBackup to be set.
        alice.Chat.BackUpNow();
        await alice.Until(() => alice.Chat.Backup is { IsWorking: false, LastBackup: not null });
        // The message text must not appear in the file as plain bytes.
        Assert.True(File.ReadAllBytes(file).AsSpan().IndexOf("kept in the backup"u8) < 0);

        // Someone else's Soltetor ID can't open it.
        using var mallory = new Side("mallory", null);
        // Waits until mallory's chat knows its own id before trying the restore.
        await mallory.Until(() => mallory.Chat.MyId != null);
        mallory.Chat.RestoreBackup(file);
        await mallory.Until(() => !mallory.Chat.Backup.IsWorking);
        Assert.Equal("This backup belongs to a different Soltetor ID, or it's damaged.", mallory.Chat.Backup.Problem);
        Assert.False(mallory.Chat.Backup.RestorePending);

        // A new PC: the ID comes back from its phrase, then Settings › Backup › Restore…
        var dir = Folder();
        // The ID comes back from alice's seed under another name, and the backed-up profile
        // replaces that name after the restore.
        Open(dir).Create("Alice on the new PC", alice.Identity.Seed);
        var (_, chat, loop) = Launch(dir);
        chat.RestoreBackup(file);
        // A restore is only staged here: RestorePending is set, and both services are shut down
        // before the next Launch.
        await alice.Until(() => chat.Backup is { IsWorking: false, RestorePending: true });
        chat.Dispose();
        loop.Dispose();

        // The second Launch applies the staged restore, so the name and the message come from the
        // backup and the staging folder is gone.
        var (account, restored, loop2) = Launch(dir);
        using var _ = loop2;
        using var __ = restored;
        Assert.Equal("alice", Ready(account).Profile.DisplayName);
        // Messages is read on loop2's thread through Invoke.
        Assert.Equal("kept in the backup", (await loop2.Invoke(() => restored.Messages(toBob))).Single().Text);
        Assert.False(Directory.Exists(BackupManager.RestoreFolder(dir)));
    }

    [Fact]
    public async Task TheDailyBackupIsMadeAtStartOnlyOnceADayHasPassed()
    {
        using var alice = new Side("alice", null);
        var backup = alice.Chat.Backup;
        var prefs = Settings.Open(alice.DataDir);
        // Nothing is due while no backup file has been chosen.
        Assert.False(backup.IsDue());
        var file = Path.Combine(Folder(), "Soltetor backup.soltetor");
        backup.ChooseFile(file);
        // backup.last holds Unix milliseconds, and 23 hours ago is not yet a day.
        prefs.Set("backup.last", DateTimeOffset.UtcNow.AddHours(-23).ToUnixTimeMilliseconds());
        Assert.False(backup.IsDue());

        // 25 hours ago is past a day, so Start makes the backup by itself.
        prefs.Set("backup.last", DateTimeOffset.UtcNow.AddHours(-25).ToUnixTimeMilliseconds());
        alice.Chat.Start();
        await alice.Until(() => File.Exists(file) && !backup.IsWorking);
        // LastBackup was set by this run, within the last minute.
        Assert.True(backup.LastBackup > DateTimeOffset.UtcNow.AddMinutes(-1));
    }
}
