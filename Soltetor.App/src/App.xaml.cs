using Soltetor.Core;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using System.Windows;
using Soltetor.App.Views;

namespace Soltetor.App;

/// <summary>
/// The long-lived shell process. It owns the window, the tray icon and the
/// toasts — the things that have to be alive for messages to keep arriving
/// while the window is closed.
/// </summary>
public partial class App : System.Windows.Application
{
    System.Threading.Mutex? _single;
    System.Threading.EventWaitHandle? _show;
    Tray? _tray;

    /// <summary>
    /// Toast actions that arrived before Soltetor was ready to act on them.
    /// Handled when the chat comes up, within a minute, instead of being lost.
    /// </summary>
    static readonly List<(Toasts.Activation Activation, DateTime Until)> Deferred = [];
    static System.Windows.Threading.DispatcherTimer? _deferTimer;

    public static string DataDir { get; private set; } = "";
    public static AppServices? Services { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The proof takes its own data directory and runs without the server:
        // it must not touch the daily-driver state and must not find (and be
        // confused by) a running build.
        var shots = Screenshots.Folder(e.Args);
        if (shots != null)
        {
            DataDir = Path.Combine(Path.GetTempPath(), "soltetor-screenshots-" + Environment.ProcessId);
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("SOLTETOR_SERVER", "off");
            Screenshots.Seed(DataDir);
        }
        else DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soltetor");
        Directory.CreateDirectory(DataDir);
        // The mutex and the event are named from the data directory, so a copy with its own
        // directory, like the screenshot proof, never finds this one and runs on its own.
        _single = new System.Threading.Mutex(true, SingleInstance.MutexName(DataDir), out var first);
        _show = new System.Threading.EventWaitHandle(false,
            System.Threading.EventResetMode.AutoReset, SingleInstance.ShowEventName(DataDir));
        // A contact card arrives as an argument (soltetor:// links).
        var invite = shots == null ? ContactCard.Find(string.Join(" ", e.Args)) : null;

        // A second copy only hands over: the invite goes into the file, the event wakes the first
        // copy, and this process ends before logging or building any window.
        if (!first)
        {
            // The running instance may be busy and not reading its event
            // *right now*; leaving the invite in the file for it to find on
            // arrival is what makes the link work.
            if (invite != null)
                try { File.WriteAllText(InviteFile, invite.Uri); }
                catch (Exception ex) { Log.Error("App", "Couldn't pass the invite on", ex); }
            // The event is auto-reset, so each Set wakes the waiting thread once; several launches
            // close together may fold into a single reveal, which still picks up the file's last
            // invite.
            _show.Set();
            Shutdown();
            return;
        }

        Log.Start(Path.Combine(DataDir, "soltetor.log"));
        Log.Info("App", $"Soltetor {typeof(App).Assembly.GetName().Version} starting on {Environment.OSVersion}");
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("App", "Unhandled", args.Exception);
            if (shots != null) Screenshots.Failed(shots, args.Exception);
            // Marking it handled keeps the dispatcher running after a fault in one handler; the
            // AppDomain handler below can only log, since the process is going down anyway.
            args.Handled = true; // one screen failing shouldn't kill the process
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Error("App", "Unhandled", args.ExceptionObject as Exception);
            if (shots != null) Screenshots.Failed(shots, args.ExceptionObject as Exception);
        };

        base.OnStartup(e);

        // Only the real app registers the scheme, so the screenshot proof
        // never points soltetor:// links at its throwaway folder.
        if (shots == null) RegisterProtocol();

        // The window hides to the tray; the tray holds the process open.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        Services = new AppServices(DataDir);
        Theme.Start(Settings.Open(DataDir));
        var window = new MainWindow();
        MainWindow = window;
        _tray = new Tray(window, Quit);
        // Toast activations may come in on another thread, so they are marshalled onto the
        // dispatcher before they touch the window.
        Toasts.Start(activation => Dispatcher.BeginInvoke(() => HandleToast(window, activation)));
        window.Show();
        if (invite != null) window.OpenInvite(invite);
        if (shots != null) Screenshots.Run(window, shots);

        // This thread blocks on the event for the life of the process; as a background thread it
        // never holds up shutdown.
        new System.Threading.Thread(() =>
        {
            while (_show.WaitOne())
                Dispatcher.BeginInvoke(() =>
                {
                    window.Reveal();
                    if (TakePassedInvite() is { } passed) window.OpenInvite(passed);
                });
        }) { IsBackground = true }.Start();
    }

    /// <summary>Where a later instance leaves an invite for this one to open.</summary>
    static string InviteFile => Path.Combine(DataDir, "open-invite.txt");

    static ContactCard? TakePassedInvite()
    {
        try
        {
            // Read then delete: an invite is opened once, and a failure at any step loses it
            // rather than opening it again later.
            if (!File.Exists(InviteFile)) return null;
            var uri = File.ReadAllText(InviteFile);
            File.Delete(InviteFile);
            return ContactCard.Find(uri);
        }
        catch (Exception e) { Log.Error("App", "Couldn't read the passed invite", e); return null; }
    }

    static void RegisterProtocol()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return;
        try
        {
            // The quoted "%1" passes the whole link as one argument even when it contains spaces.
            var command = "\"" + exe + "\" \"%1\"";
            using (var existing = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Classes\soltetor\shell\open\command"))
            {
                // An existing registration is kept while its first quoted path still names a file,
                // so launching a different build never takes over links from a working install.
                if (existing?.GetValue("") is string current &&
                    current.Split('"', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() is { } target &&
                    File.Exists(target.Trim())) return; // already pointing at an existing program
            }
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\soltetor");
            key.SetValue("", "URL:Soltetor");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
            using (var shellKey = key.CreateSubKey(@"shell\open\command")) shellKey.SetValue("", command);
            Log.Info("App", "Registered soltetor:// links");
        }
        catch (Exception e) { Log.Error("App", "Couldn't register soltetor:// links", e); }
    }

    /// <summary>Quits for real — the tray's Exit.</summary>
    public void Quit()
    {
        Log.Info("App", "Quitting");
        _tray?.Dispose();
        Services?.Dispose();
        Shutdown();
    }

    /// <summary>
    /// Interrupts without stealing the screen: a Windows toast when one can be
    /// shown, the tray balloon otherwise. <paramref name="onClick"/> only fits
    /// the balloon.
    /// </summary>
    public static void Notify(string title, string text, Action? onClick = null)
    {
        var app = (App)Current;
        // A toast can't run a click callback, so any onClick forces the tray balloon; the balloon
        // is also the fallback when Show returns false.
        if (onClick == null && Toasts.Show(title, text)) return;
        app._tray?.Notify(title, text, onClick);
    }

    /// <summary>
    /// A message's notification: a toast when one can be shown, otherwise the
    /// tray balloon, which opens the conversation it came from.
    /// </summary>
    public static void Notify(Alert shown, Alert alert, bool hidden, bool locked)
    {
        var app = (App)Current;
        if (Toasts.Show(shown, alert, hidden, locked)) return;
        app._tray?.Notify(shown.Title, shown.Text, () =>
            (app.MainWindow as MainWindow)?.Shell?.OpenTarget(alert.Conversation, alert.Folder));
    }

    /// <summary>
    /// A notification action. An Open brings the window up; a Reply sends the
    /// words where the conversation is. With the lock on, the conversation is
    /// opened behind the lock screen instead.
    /// </summary>
    static void HandleToast(MainWindow window, Toasts.Activation activation)
    {
        // Every action but Open needs the chat to be there to act on; one that
        // arrived before it is remembered and handled when it comes up,
        // instead of dropped.
        var chat = Services?.Chat;
        // Open works without the chat because it only reveals the window; every other action needs
        // the chat and the shell, and is deferred until both exist.
        if (activation is not Toasts.Activation.Open && (chat == null || window.Shell == null))
        {
            Defer(window, activation);
            return;
        }
        switch (activation)
        {
            case Toasts.Activation.Open open:
                window.Reveal();
                window.Shell?.OpenTarget(open.Conversation, open.Folder);
                break;
            case Toasts.Activation.Reply reply:
                // With the lock on, a reply is never sent straight away: the conversation opens
                // with the text prefilled, behind the lock.
                if (chat != null && !Services!.Lock.IsOn &&
                    window.Shell?.TargetOf(reply.Conversation) is { } target)
                {
                    // Straight where it belonged: no surface had to be up
                    // for a notification reply to keep working.
                    chat.Send(reply.Text, target);
                    Toasts.RemoveChat(reply.Conversation);
                }
                else
                {
                    window.Reveal();
                    window.Shell?.OpenTarget(reply.Conversation, null, reply.Text);
                }
                break;
            case Toasts.Activation.MarkRead read:
                // Straight from the shade: no surface had to be up for the one
                // notification to be put away. With the lock on, like a reply,
                // open becomes the way in.
                if (chat != null && !Services!.Lock.IsOn)
                {
                    if (window.Shell != null) window.Shell.MarkRead(read.Conversation);
                    else chat.MarkAllRead(read.Conversation);
                    Toasts.RemoveChat(read.Conversation);
                }
                else
                {
                    window.Reveal();
                    window.Shell?.OpenTarget(read.Conversation, null);
                }
                break;
            case Toasts.Activation.Accept accept:
                // From an incoming call's own notification; when the call
                // window takes the decision, it is not acted on twice.
                if (!Calls.CallUi.FromToast(accept.CallId, accept: true))
                {
                    window.Reveal();
                    window.Shell?.OpenTarget(accept.Peer, null);
                    chat?.AcceptCall(accept.CallId);
                }
                break;
            case Toasts.Activation.Decline decline:
                if (!Calls.CallUi.FromToast(decline.CallId, accept: false))
                    chat?.DeclineCall(decline.CallId);
                // The call's toast is removed whether the call window or the chat handled the
                // decline.
                Toasts.Remove(decline.CallId, "call");
                break;
        }
    }

    static void Defer(MainWindow window, Toasts.Activation activation)
    {
        // Each action gets its own deadline one minute out; a single timer serves the whole queue.
        Deferred.Add((activation, DateTime.UtcNow.AddMinutes(1)));
        Log.Info("App", $"toast action {activation.GetType().Name} waits for the chat to be ready");
        if (_deferTimer != null) return;
        _deferTimer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(500) };
        _deferTimer.Tick += (_, _) =>
        {
            var ready = Services?.Chat != null && window.Shell != null;
            // The queue is copied and cleared before handling, because HandleToast may call Defer
            // again and append to Deferred during the loop.
            var batch = Deferred.ToList();
            Deferred.Clear();
            // Once ready, every queued action is handled even if its deadline has passed;
            // deadlines only matter while the chat is still missing. With a 500 ms tick an action
            // waits at most about 120 ticks.
            foreach (var (activation, until) in batch)
                if (ready) HandleToast(window, activation);
                else if (DateTime.UtcNow < until) Deferred.Add((activation, until));
                else Log.Error("App", $"toast action {activation.GetType().Name} dropped: Soltetor wasn't ready within a minute");
            // The timer is dropped when nothing is left, so the next Defer starts a fresh one.
            if (Deferred.Count == 0) { _deferTimer?.Stop(); _deferTimer = null; }
        };
        _deferTimer.Start();
    }

    /// <summary>The unread badge on the tray glyph.</summary>
    public static void SetTrayCount(int count)
    { ((App)Current)._tray?.SetCount(count); }
}

/// <summary>
/// Writes the log. Lines are flushed as they come so a crash report already
/// has them.
/// </summary>
public static class Log
{
    static StreamWriter? _writer;
    static readonly object Gate = new();

    public static void Start(string path)
    {
        try
        {
            // append:false starts a new log on every launch; AutoFlush puts each line on disk at
            // once.
            _writer = new StreamWriter(path, append: false) { AutoFlush = true };
        }
        catch (Exception)
        {
            // Logging is best-effort: a locked log file must not stop the app.
        }
        // The core's log lines are routed here even when the file couldn't be opened; Write then
        // simply discards them.
        CoreLog.Sink = (level, tag, message) => Write(level, tag, message);
    }

    public static void Info(string tag, string message) => Write("I", tag, message);

    public static void Error(string tag, string message, Exception? e = null) =>
        Write("E", tag, message + (e == null ? "" : ": " + e));

    static void Write(string level, string tag, string message)
    {
        // Writes come from several threads, like the show-event thread and the core, so they are
        // serialised on one lock.
        lock (Gate)
        {
            _writer?.WriteLine($"{DateTime.Now:HH:mm:ss} {level}/{tag}: {message}");
        }
    }
}

/// <summary>
/// Keep-private: the window shows nothing until Windows Hello has seen the
/// person at it.
///
/// It asks on turning the lock on, and on return to a window that was left
/// once the configured delay says it should lock.
/// </summary>
public sealed class AppLock
{
    readonly Settings _settings;
    DateTimeOffset? _leftAt;

    public AppLock(string dataDir)
    {
        _settings = Settings.Open(dataDir);
        IsOn = _settings.Get<bool>("appLock");
        Delay = _settings.Get<LockRule.Delay>("appLockDelay");
        // Passing no leave time here decides whether a fresh start comes up locked.
        IsLocked = LockRule.ShouldLock(IsOn, null, DateTimeOffset.Now, Delay);
    }

    public bool IsOn { get; private set; }
    public LockRule.Delay Delay { get; private set; }
    public bool IsLocked { get; private set; }

    public event Action? Changed;

    /// <summary>Whether Windows Hello can vouch for the person at all.</summary>
    public static async Task<bool> CanLockAsync()
    {
        try
        {
            return await Windows.Security.Credentials.UI.UserConsentVerifier
                .CheckAvailabilityAsync()
                == Windows.Security.Credentials.UI.UserConsentVerifierAvailability.Available;
        }
        catch (Exception e)
        {
            Log.Error("Lock", "Windows Hello isn't available", e);
            return false;
        }
    }

    /// <summary>
    /// Turns keep-private on or off. Turning it on first asks whether Windows
    /// Hello can vouch at all, then has the person verify; the setting is not
    /// flipped if either fails.
    /// </summary>
    public async Task<bool> SetOnAsync(bool on, System.Windows.Window owner)
    {
        if (on == IsOn) return true;
        if (on && (!await CanLockAsync() || !await VerifyAsync(owner, "Turn on app lock for Soltetor")))
            return false;
        IsOn = on;
        _settings.Set("appLock", on);
        if (!on) IsLocked = false;
        Changed?.Invoke();
        return true;
    }

    public void SetDelay(LockRule.Delay delay)
    {
        Delay = delay;
        _settings.Set("appLockDelay", delay);
        Changed?.Invoke();
    }

    /// <summary>The window stopped being the place the person was looking.</summary>
    public void Left()
    {
        // A Hello prompt takes focus from the window, so a leave while asking is ignored, as is a
        // second leave; otherwise the first leave time would be overwritten.
        if (_asking || _leftAt != null) return;
        _leftAt = DateTimeOffset.Now;
        if (LockRule.ShouldLock(IsOn, _leftAt, DateTimeOffset.Now, Delay)) SetLocked(true);
    }

    /// <summary>The window is up again: ask.</summary>
    public void Returned(System.Windows.Window owner)
    {
        // The delay counts from the first leave and is checked again on return, because it may
        // have passed while the window was away.
        if (_leftAt is { } since)
        {
            _leftAt = null;
            if (LockRule.ShouldLock(IsOn, since, DateTimeOffset.Now, Delay)) SetLocked(true);
        }
        if (IsLocked) _ = UnlockAsync(owner);
    }

    public async Task UnlockAsync(System.Windows.Window owner)
    {
        if (!IsLocked || _asking) return;
        // When Windows Hello becomes unavailable, the lock opens instead of leaving the window
        // blank with no way in.
        if (!await CanLockAsync()) { SetLocked(false); return; }
        if (await VerifyAsync(owner, "Unlock Soltetor")) SetLocked(false);
    }

    void SetLocked(bool locked)
    {
        // Changed only fires on a real change, so subscribers don't redraw for a repeated call.
        if (IsLocked == locked) return;
        IsLocked = locked;
        Changed?.Invoke();
    }

    bool _asking;

    /// <summary>
    /// The Windows Hello prompt over the Soltetor window — not a detached
    /// system dialog floating away from it.
    /// The plain prompt is the fallback when the window cannot own the dialog.
    /// </summary>
    public async Task<bool> VerifyAsync(System.Windows.Window owner, string message)
    {
        _asking = true;
        try
        {
            // The handle is zero until the window has been shown; the fallback below covers that
            // case and any other interop failure.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
            Windows.Security.Credentials.UI.UserConsentVerificationResult result;
            try
            {
                result = await Windows.Security.Credentials.UI.UserConsentVerifierInterop
                    .RequestVerificationForWindowAsync(hwnd, message);
            }
            catch (Exception e)
            {
                Log.Error("Lock", "Windows Hello over the window didn't work; asking without it", e);
                result = await Windows.Security.Credentials.UI.UserConsentVerifier
                    .RequestVerificationAsync(message);
            }
            return result == Windows.Security.Credentials.UI.UserConsentVerificationResult.Verified;
        }
        catch (Exception e)
        {
            Log.Error("Lock", "Windows Hello failed", e);
            return false;
        }
        finally { _asking = false; }
    }
}
