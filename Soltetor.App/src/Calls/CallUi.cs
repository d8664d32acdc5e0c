using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Soltetor.Core.Calls;
using Soltetor.Core.Chat;
using Soltetor.Core.Identity;
using SIPSorceryMedia.Abstractions;

namespace Soltetor.App.Calls;

/// <summary>
/// The app half of the call service: owns the ringtone and the call window, and
/// wires the engine to the RTP video and the capture device (all UI work on the
/// UI thread). A <see cref="CallEngine"/> is attached; an app without a SIP
/// account has none, and every entry point is then quietly unavailable.
/// </summary>
public static class CallUi
{
    private static CallEngine? _engine;
    private static CallWindow? _window;
    private static SoundPlayer? _ringtone;
    private static Dispatcher _dispatcher = null!;

    public static bool Available => _engine != null;

    public static void Attach(CallEngine engine, SipCallConnectionFactory factory)
    {
        _engine = engine;
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Engine events can arrive off the UI thread, so Update is always marshalled onto the
        // dispatcher captured here; Attach must therefore run on the UI thread.
        engine.Changed += () => _dispatcher.BeginInvoke(Update);

        // Frames go to whichever window is open at the moment; with no window they are dropped
        // rather than queued.
        factory.Created += connection => connection.RemoteVideo += frame => _window?.View.RemoteFrame(frame);

        WindowsCallDevices.CameraOpened += camera =>
        {
            camera.Captured += (bgra, w, h, stride) => _window?.View.LocalFrame(bgra, w, h);
            camera.ProblemChanged += () => _dispatcher.BeginInvoke(Update);
        };
    }

    /// <summary>Start an outgoing call; an open call window is raised instead.</summary>
    public static void Start(ChatTarget target, bool video)
    {
        // A target with no peer id cannot be called and is ignored without notice.
        if (_engine is not { } engine || target.PeerId is not { } peer)
            return;
        if (engine.State.IsInCall)
        {
            _window?.Activate();
            return;
        }
        engine.Start(peer, video);
    }

    /// <summary>A call toast button was pressed; false when the call is gone.</summary>
    public static bool FromToast(string callId, bool accept)
    {
        // A toast from an earlier call must not act on the current one.
        if (_engine is not { } engine || !engine.IsCurrentCall(callId))
            return false;
        if (accept) engine.Accept();
        else engine.Decline();
        return true;
    }

    /// <summary>Follow the call: ring, open the window, or close it.</summary>
    private static void Update()
    {
        if (_engine is not { } engine)
            return;
        var state = engine.State;
        if (state.Phase == CallPhase.Incoming) StartRinging();
        else StopRinging();

        if (state.Phase == CallPhase.Idle)
        {
            _window?.CloseQuietly();
            _window = null;
            return;
        }

        if (_window == null)
        {
            _window = new CallWindow(Actions(engine), () =>
            {
                // The window closing while the call is up is hanging up.
                if (engine.State.Phase == CallPhase.Incoming) engine.Decline();
                else engine.HangUp();
                // Cleared here too, so the Idle update that follows the hang-up finds no window
                // and does not close it twice.
                _window = null;
            });
            _window.FitTo(state.IsVideo);
            _window.Show();
        }
        else if (state.Phase is CallPhase.Active or CallPhase.Ended)
        {
            // Switching video on or off resizes the window.
            _window.FitTo(state.IsVideo);
        }

        var services = App.Services;
        var photo = state.Peer is { } peer ? services.Chat?.PhotoFile(peer.Raw) : null;
        // The camera problem is shown only for a video call that is connected or has ended, not
        // while ringing or dialing.
        var deviceProblem = state is { IsVideo: true, Phase: CallPhase.Active or CallPhase.Ended }
            ? WindowsCallDevices.CurrentCamera?.Problem
            : null;
        _window.View.Show(state, photo, services.Lock.IsLocked, deviceProblem);
        _window.Ring(state.Phase == CallPhase.Incoming);
    }

    private static CallActions Actions(CallEngine engine) => new(
        engine.Accept, engine.Decline, engine.HangUp, engine.ToggleMute, engine.ToggleCamera, ChooseSpeaker);

    /// <summary>Pick the playback device, for the current call and later ones.</summary>
    private static void ChooseSpeaker(UIElement under)
    {
        var menu = new ContextMenu { PlacementTarget = under, Placement = PlacementMode.Top };
        foreach (var (device, name) in WindowsCallDevices.Speakers())
        {
            var item = new MenuItem
            {
                Header = name,
                IsCheckable = true,
                IsChecked = device == WindowsCallDevices.Speaker
            };
            item.Click += (_, _) =>
            {
                // The choice is stored first, so a failure to move the current audio still applies
                // to later calls.
                WindowsCallDevices.Speaker = device;
                // Move now, not merely next time.
                try { WindowsCallDevices.CurrentAudio?.OpenSpeaker(device); }
                catch (Exception ex) { Log.Error("Calls", "Speaker change", ex); }
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private static void StartRinging()
    {
        // Update runs on every engine change while the call is incoming, so a second call must not
        // restart the loop.
        if (_ringtone != null)
            return;
        // The first of a few stock sounds under Windows\Media that exists.
        var media = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");
        var file = new[] { "Ring01.wav", "Windows Ringin.wav", "Alarm01.wav" }
            .Select(f => Path.Combine(media, f))
            .FirstOrDefault(File.Exists);
        // With no stock file the asterisk plays once and nothing loops; _ringtone stays null, so
        // every later incoming Update plays it again.
        if (file == null)
        {
            SystemSounds.Asterisk.Play();
            return;
        }
        try
        {
            _ringtone = new SoundPlayer(file);
            _ringtone.PlayLooping();
        }
        catch (Exception ex)
        {
            // A failed load leaves _ringtone set, so ringing is not retried for this call and
            // StopRinging still disposes it.
            Log.Error("Calls", "Ringtone", ex);
        }
    }

    private static void StopRinging()
    {
        if (_ringtone == null)
            return;
        // Stop failures are ignored so the player is always disposed and cleared, letting the next
        // incoming call ring afresh.
        try { _ringtone.Stop(); } catch { }
        _ringtone.Dispose();
        _ringtone = null;
    }
}
