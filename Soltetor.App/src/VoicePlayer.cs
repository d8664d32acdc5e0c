using System.Windows.Media;
using System.Windows.Threading;

namespace Soltetor.App;

/// <summary>
/// One clip at a time: starting a second clip lets go of the first.
/// </summary>
public static class VoicePlayer
{
    private static readonly MediaPlayer Player = new();
    private static readonly DispatcherTimer Ticker = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private static double _speed = 1;

    /// <summary>The clip <see cref="IsPlaying"/> refers to.</summary>
    public static string? Current { get; private set; }

    public static bool IsPlaying { get; private set; }

    /// <summary>
    /// Stays 0 until the duration is known and nonzero, which avoids dividing by zero.
    /// </summary>
    public static double Progress =>
        Player.NaturalDuration.HasTimeSpan && Player.NaturalDuration.TimeSpan.TotalMilliseconds > 0
            ? Math.Clamp(Player.Position.TotalMilliseconds / Player.NaturalDuration.TimeSpan.TotalMilliseconds, 0, 1)
            : 0;

    public static double Speed => _speed;

    /// <summary>Raised when a clip starts, pauses or ends, when the speed changes, and on every progress tick.</summary>
    public static event Action? Changed;

    static VoicePlayer()
    {
        Ticker.Tick += (_, _) => Changed?.Invoke();
        // A finished clip is stopped and cleared, so toggling it again reopens it from the start.
        Player.MediaEnded += (_, _) =>
        {
            Player.Stop();
            IsPlaying = false;
            Current = null;
            Ticker.Stop();
            Changed?.Invoke();
        };
    }

    /// <summary>
    /// The same path pauses or resumes. A different path opens it from the start, dropping the
    /// previous clip.
    /// </summary>
    public static void Toggle(string path)
    {
        if (Current == path)
        {
            if (IsPlaying) { Player.Pause(); IsPlaying = false; Ticker.Stop(); }
            else           { Player.Play();  IsPlaying = true;  Ticker.Start(); }
        }
        else
        {
            Player.Open(new Uri(path));
            // Opening a new clip reapplies the chosen speed so it carries over between clips.
            Player.SpeedRatio = _speed;
            Player.Play();
            Current = path;
            IsPlaying = true;
            Ticker.Start();
        }
        Changed?.Invoke();
    }

    public static void NextSpeed()
    {
        // Cycles 1 → 1.5 → 2 → 1.
        _speed = _speed >= 2 ? 1 : _speed + 0.5;
        Player.SpeedRatio = _speed;
        Changed?.Invoke();
    }

    public static string SpeedLabel => _speed switch { 1 => "1×", 1.5 => "1.5×", _ => "2×" };
}
