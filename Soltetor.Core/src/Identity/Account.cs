/*
 * Keeps the local account: the constructor loads the sealed identity and the profile from the
 * "files" directory and reports the result as a State of NeedsOnboarding, Ready or Failed. The
 * identity file is the protector's Tag in ASCII followed by the protector's output, and
 * LoadIdentity reads it back by splitting off the first four bytes. Create, OwnDeviceSeen,
 * LinkGranted and DeleteEverything write to disk, then set Current where needed and raise Changed.
 * Update does the same only when it accepts the profile. The constructor and Create turn
 * exceptions into State.Failed rather than letting them escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Soltetor.Core.Identity;

public sealed class Account
{
    private readonly string _filesDir;
    private readonly string _identityFile;
    private readonly IKeyProtector _protector;
    private readonly ProfileStore _profiles;
    private readonly LinkedDevicesStore _linked;

    public DeviceInfo Device { get; }

    public State Current { get; private set; }

    public event Action? Changed;

    public Account(string dataDir, string deviceName, IKeyProtector protector)
    {
        _filesDir = Path.Combine(dataDir, "files");
        Directory.CreateDirectory(_filesDir);
        _identityFile = Path.Combine(_filesDir, "identity.bin");
        _protector = protector;
        _profiles = new ProfileStore(_filesDir);
        _linked = new LinkedDevicesStore(_filesDir);
        Device = DeviceInfo.Current(dataDir, deviceName);

        try
        {
            var id = LoadIdentity();
            var profile = _profiles.Load();
            // A stored identity without a derived agreement key is rebuilt from its seed and
            // written back, so the upgrade is done once and later loads skip it.
            if (id is not null && !id.HasDerivedAgreementKey)
            {
                id = Identity.FromSeed(id.Seed);
                SaveIdentity(id);
            }
            // Ready needs both an identity and a profile; if either is missing, the user goes
            // through onboarding again.
            Current = (id is null || profile is null) ? new State.NeedsOnboarding() : new State.Ready(id, profile);
        }
        catch (Exception e)
        {
            Current = new State.Failed(e.Message);
        }
    }

    public string FilesDir => _filesDir;

    public IReadOnlyList<DeviceInfo> LinkedDevices => _linked.Load();

    // --- lifecycle ---

    private Identity? LoadIdentity()
    {
        if (!File.Exists(_identityFile)) return null;
        var sealed_ = File.ReadAllBytes(_identityFile);
        // A file shorter than four bytes makes GetString throw, and the constructor turns that
        // into State.Failed.
        if (Encoding.ASCII.GetString(sealed_, 0, 4) != _protector.Tag)
            throw new InvalidOperationException(
                "The stored identity was sealed on another computer or account");
        // Everything after the four tag bytes goes to Unprotect; a null from FromSecretBytes is
        // reported as corruption rather than returned.
        return Identity.FromSecretBytes(_protector.Unprotect(sealed_[4..]))
            ?? throw new InvalidOperationException("Stored identity is corrupt");
    }

    private void SaveIdentity(Identity identity)
    {
        var path = _identityFile + ".tmp";  // same directory, so the rename replaces the file in one step
        File.WriteAllBytes(path, Enc.Concat(Encoding.ASCII.GetBytes(_protector.Tag),
            _protector.Protect(identity.SecretBytes())));
        File.Move(path, _identityFile, overwrite: true);
    }

    public void Create(string displayName, byte[]? restoringSeed = null)
    {
        // An invalid name returns without touching state or raising Changed.
        if (Profile.ValidatedName(displayName) is not { } name) return;
        try
        {
            Directory.CreateDirectory(_filesDir);
            // Without a restoring seed, an identity already on disk is reused, so onboarding again
            // after losing the profile keeps the same identity; a seed always replaces it.
            var identity = restoringSeed is null ? LoadIdentity() ?? Identity.Generate() : Identity.FromSeed(restoringSeed);
            SaveIdentity(identity);
            var profile = new Profile(name);
            _profiles.Save(profile);
            Current = new State.Ready(identity, profile);
        }
        catch (Exception e)
        {
            Current = new State.Failed(e.Message);
        }
        Changed?.Invoke();
    }

    public void Update(Profile profile)
    {
        // Ignored unless the account is Ready and the name is valid; in that case Changed is not
        // raised.
        if (Current is not State.Ready ready || Profile.ValidatedName(profile.DisplayName) is null) return;
        _profiles.Save(profile);
        Current = ready with { Profile = profile };
        Changed?.Invoke();
    }

    public void OwnDeviceSeen(DeviceInfo device)
    {
        _linked.Save(device);
        Changed?.Invoke();
    }

    public void LinkGranted(byte[] seed, string displayName, DeviceInfo from)
    {
        // The granting device is stored first, so it stays recorded even if Create then rejects
        // the name.
        _linked.Save(from);
        Create(displayName, seed);
    }

    /// <summary>Remove everything in the data directory except the log file.</summary>
    public void DeleteEverything(string dataDir)
    {
        // Each entry is deleted on its own and failures are swallowed; the state becomes
        // NeedsOnboarding even if some entries remain.
        foreach (var entry in Directory.EnumerateFileSystemEntries(dataDir))
        {
            if (Path.GetFileName(entry) == "soltetor.log") continue;  // the running app holds it open
            try
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
            catch
            {
            }
        }
        Current = new State.NeedsOnboarding();
        Changed?.Invoke();
    }

    public abstract record State
    {
        public sealed record NeedsOnboarding : State;
        public sealed record Ready(Identity Identity, Profile Profile) : State;
        public sealed record Failed(string Message) : State;
    }
}
