using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Soltetor.Core.Chat;
using NAudio.Wave;

namespace Soltetor.App;

/// <summary>
/// Records from the microphone into a WAV file, reporting a level meter as it goes. The
/// recording is converted to AAC/m4a when it stops, since that's the voice-note format.
/// </summary>
public sealed class VoiceRecorder : IDisposable
{
    const int SampleRate = 16_000;

    /// <summary>
    /// 16 kHz 16-bit mono in 50 ms buffers gives 800 samples (1600 bytes) per callback, about 20
    /// level readings a second.
    /// </summary>
    readonly WaveInEvent _input = new()
        { WaveFormat = new WaveFormat(SampleRate, 16, 1), BufferMilliseconds = 50 };
    readonly string _wav = Path.Combine(Path.GetTempPath(), $"soltetor-voice-{Guid.NewGuid():N}.wav");
    WaveFileWriter? _writer;
    long _samples;
    readonly List<byte> _levels = new();
    /// <summary>
    /// The dispatcher is captured when the recorder is constructed, so construct it on the UI
    /// thread.
    /// </summary>
    readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    TaskCompletionSource? _stopped;

    /// <summary>0–255 audio level, sampled from the live stream ~20 times a second.</summary>
    public event Action<byte>? Level;

    /// <summary>How long the recording has run.</summary>
    public TimeSpan Elapsed => TimeSpan.FromSeconds(Interlocked.Read(ref _samples) / (double)SampleRate);

    public void Start()
    {
        _writer = new WaveFileWriter(_wav, _input.WaveFormat);
        _input.DataAvailable += (_, e) =>
        {
            _writer?.Write(e.Buffer, 0, e.BytesRecorded);
            // Two bytes make one 16-bit sample.
            short[] samples = new short[e.BytesRecorded / 2];
            Buffer.BlockCopy(e.Buffer, 0, samples, 0, samples.Length * 2);
            Interlocked.Add(ref _samples, samples.Length);
            byte level = VoiceNotes.Level(VoiceNotes.DbFs(samples));
            // The lock is needed because StopAsync reads the levels from another thread.
            lock (_levels) _levels.Add(level);
            // DataAvailable fires on the capture thread; subscribers draw on the UI thread.
            _dispatcher.BeginInvoke(new Action(() => Level?.Invoke(level)));
        };
        _input.RecordingStopped += (_, _) =>
        {
            // Disposing the writer finishes the WAV file before it is converted.
            _writer?.Dispose();
            _writer = null;
            _stopped?.TrySetResult();
        };
        _input.StartRecording();
    }

    /// <summary>
    /// Stops and finishes the capture. Returns null when nothing was meaningfully
    /// captured — under a second, or no bars — or the conversion failed.
    /// </summary>
    public async Task<(string Path, long DurationMs, byte[] Amplitudes)?> StopAsync()
    {
        // The source must exist before StopRecording so the stopped handler can complete it. Async
        // continuations keep the rest of StopAsync off the capture thread.
        _stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _input.StopRecording();
        // WaitAsync throws TimeoutException if the stopped event hasn't fired within 3 seconds.
        await _stopped.Task.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);

        // For example, 24,000 samples gives 24,000 × 1000 / 16,000 = 1500 ms.
        long duration = Interlocked.Read(ref _samples) * 1000 / SampleRate;
        byte[] wave;
        lock (_levels) wave = VoiceNotes.Bars(_levels, 64);
        try
        {
            // Recordings under one second return null, and the wav is deleted in the finally
            // either way.
            if (duration < 1000 || wave.Length == 0) return null;
            string? aac = await VoiceEncoder.ToM4aAsync(_wav).ConfigureAwait(false);
            return aac == null ? null : (aac, duration, wave);
        }
        finally { Delete(_wav); }
    }

    /// <summary>Discards the recording and its temporary wav file.</summary>
    public void Cancel()
    {
        try { _input.StopRecording(); } catch { }
        // The wav is deleted only after a 500 ms delay.
        _ = Task.Delay(500).ContinueWith(_ => Delete(_wav)); // after the capture thread has flushed
    }

    public void Dispose()
    {
        _input.Dispose();
        _writer?.Dispose();
    }

    internal static void Delete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
