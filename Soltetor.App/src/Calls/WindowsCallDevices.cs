using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using Soltetor.Core.Calls;

namespace Soltetor.App.Calls;

/// <summary>
/// A call's devices on Windows: the microphone and speaker through NAudio at 48 kHz mono, the
/// camera through <see cref="MediaCaptureCamera"/>, and VP8 through libvpx.
/// </summary>
public sealed class WindowsCallDevices : ICallDevices
{
    /// <summary>Raised with each camera a call opens, before it starts.</summary>
    public static event Action<MediaCaptureCamera>? CameraOpened;

    public static MediaCaptureCamera? CurrentCamera { get; private set; }

    public static Audio? CurrentAudio { get; private set; }

    /// <summary>The chosen playback device; -1 is the one Windows uses by default.</summary>
    public static int Speaker { get; set; } = -1;

    /// <summary>Windows' default first, then every playback device by its number.</summary>
    public static IEnumerable<(int device, string name)> Speakers()
    {
        yield return (-1, "Default speaker");
        for (int i = 0; i < WaveInterop.waveOutGetNumDevs(); i++)
        {
            if (WaveInterop.waveOutGetDevCaps(i, out var caps, Marshal.SizeOf<WaveOutCapabilities>()) == NAudio.MmResult.NoError)
                yield return (i, caps.ProductName);
        }
    }

    public ICallAudio OpenAudio() => CurrentAudio = new Audio();

    public ICallCamera OpenCamera()
    {
        var camera = new MediaCaptureCamera();
        CurrentCamera = camera;
        CameraOpened?.Invoke(camera);
        return camera;
    }

    public IVideoEncoder OpenVideoCodec() => Vpx.Load()
        ? new VpxVideoEncoder()
        : throw new InvalidOperationException("libvpx isn't loaded");

    /// <summary>
    /// The microphone, cut into 20 ms frames, and the speaker, fed from a short buffer that drops
    /// what it can't hold rather than fall behind.
    /// </summary>
    public sealed class Audio : ICallAudio
    {
        const int Rate = 48_000, Frame = Rate / 50;
        static readonly WaveFormat Format = new(Rate, 16, 1);
        readonly WaveInEvent _mic = new() { WaveFormat = Format, BufferMilliseconds = 20 };
        readonly BufferedWaveProvider _heard = new(Format)
            { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromMilliseconds(500) };
        readonly short[] _frame = new short[Frame];
        int _filled;
        WaveOutEvent? _speaker;
        bool _started, _disposed;

        public event Action<short[]>? Captured;

        public Audio() => _mic.DataAvailable += (_, e) =>
        {
            for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
            {
                _frame[_filled++] = BitConverter.ToInt16(e.Buffer, i);
                if (_filled < Frame) continue;
                _filled = 0;
                Captured?.Invoke((short[])_frame.Clone());
            }
        };

        public void Start()
        {
            if (_started || _disposed) return;
            _started = true;
            OpenSpeaker(Speaker);
            _mic.StartRecording();
        }

        /// <summary>Moves playback to another device, now.</summary>
        public void OpenSpeaker(int device)
        {
            lock (_heard)
            {
                if (_disposed) return;
                _speaker?.Dispose();
                _speaker = new WaveOutEvent { DeviceNumber = device, DesiredLatency = 100 };
                _speaker.Init(_heard);
                _speaker.Play();
            }
        }

        public void Play(short[] pcm)
        {
            var bytes = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            _heard.AddSamples(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            lock (_heard)
            {
                if (_disposed) return;
                _disposed = true;
                _speaker?.Dispose();
            }
            try { if (_started) _mic.StopRecording(); } catch { }
            _mic.Dispose();
            if (CurrentAudio == this) CurrentAudio = null;
        }
    }
}
