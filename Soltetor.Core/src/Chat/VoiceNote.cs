namespace Soltetor.Core.Chat;

/// <summary>
/// Voice metadata carried with a file manifest: the duration in milliseconds and the wave bars.
/// </summary>
public sealed record VoiceNote(long Duration, byte[] Wave)
{
    /// <summary>
    /// One day, in milliseconds.
    /// </summary>
    public const long MaxDuration = 86_400_000;

    /// <summary>
    /// Upper bound on wave bars, checked by IsValidWave and used as the default bucket count in
    /// VoiceNotes.Bars.
    /// </summary>
    public const int MaxBars = 64;

    public static bool IsValidDuration(long? ms) => ms is >= 1 and <= MaxDuration;

    public static bool IsValidWave(byte[]? wave) => wave is not null and { Length: >= 1 and <= MaxBars };

    /// <summary>
    /// Returns null unless both the duration and the wave pass validation, so a half-valid voice
    /// note is dropped whole.
    /// </summary>
    public static VoiceNote? Of(long? duration, byte[]? wave)
        => IsValidDuration(duration) && IsValidWave(wave) ? new(duration!.Value, wave!) : null;

    /// <summary>
    /// Compares the wave by content rather than by array reference, which the record's generated
    /// equality would do.
    /// </summary>
    public bool Equals(VoiceNote? other)
        => other is not null && this.Duration == other.Duration && this.Wave.AsSpan().SequenceEqual(other.Wave);

    /// <summary>
    /// Hashes the wave length only; equal waves have equal lengths, so this stays consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(this.Duration, this.Wave.Length);
}

/// <summary>
/// The audio-neutral layer of a voice note: sample levels to wave bars, and a duration to
/// its displayed clock.
/// </summary>
public static class VoiceNotes
{
    /// <summary>The voice note's MIME type.</summary>
    public const string Mime = "audio/mp4";

    /// <summary>
    /// The shortest voice note, in milliseconds.
    /// </summary>
    public const long MinDuration = 1_000;

    /// <summary>
    /// Level sampling rate; at 20 per second a 10-second note yields 200 levels, which Bars folds
    /// into 64.
    /// </summary>
    public const int SamplesPerSecond = 20;

    public static string FileName(DateTime? local = null)
        => "voice-" + (local ?? DateTime.Now).ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".m4a";

    /// <summary>dBFS to a wave-bar level: −50 dB is the floor, 0 dB the ceiling.</summary>
    public static byte Level(double dBFS)
        => double.IsFinite(dBFS) ? (byte)((Math.Clamp(dBFS, -50.0, 0.0) + 50.0) / 50.0 * 255.0) : (byte)0;

    /// <summary>The RMS level of PCM samples in dBFS. An empty or silent buffer is negative infinity.</summary>
    public static double DbFs(ReadOnlySpan<short> samples)
    {
        // Empty input would divide by zero below, so it maps to silence.
        if (samples.Length == 0) return double.NegativeInfinity;
        double sum = 0;
        foreach (var s in samples) sum += (double)s * s;
        // Normalises by 32768, so full-scale samples give an RMS near 1, which is 0 dBFS.
        var rms = Math.Sqrt(sum / samples.Length) / 32_768.0;
        return rms > 0 ? 20.0 * Math.Log10(rms) : double.NegativeInfinity;
    }

    /// <summary>Bucket raw per-frame levels down to a wave of at most <paramref name="max"/> bars; short input passes through.</summary>
    public static byte[] Bars(IReadOnlyList<byte> samples, int max = VoiceNote.MaxBars)
    {
        // Short input is copied as-is, so a wave can have fewer than max bars.
        if (samples.Count <= max) return samples.ToArray();
        var bars = new byte[max];
        for (var b = 0; b < max; b++)
        {
            // Integer bucket edges spread the remainder; 100 levels into 64 bars gives buckets of
            // one or two levels.
            int start = b * samples.Count / max, end = (b + 1) * samples.Count / max;
            int sum = 0;
            for (var i = start; i < end; i++) sum += samples[i];
            // When there are more samples than bars, every bucket holds at least one sample, so
            // end - start is never zero here.
            bars[b] = (byte)(sum / (end - start));
        }
        return bars;
    }

    /// <summary>The displayed time: milliseconds rounded to whole seconds, half up, never below zero.</summary>
    public static string Clock(long ms)
    {
        // Adding half a second before dividing rounds half up; 1500 ms shows 0:02, 1499 ms shows
        // 0:01.
        var s = Math.Max(0L, (ms + MinDuration / 2) / MinDuration);
        return $"{s / 60}:{s % 60:00}";
    }
}
