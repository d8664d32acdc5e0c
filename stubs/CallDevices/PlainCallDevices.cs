// Stand-in for a computer's microphone, speaker and camera (the app's WindowsCallDevices serves
// Windows): the microphone gives a tone, the camera gives generated frames, and the speaker keeps
// what it is given. The video codec is the SIPSorcery stand-in's pass-through encoder.
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using Soltetor.Core.Calls;

namespace Soltetor.Stubs.CallDevices;

public sealed class PlainCallDevices : ICallDevices
{
    /// <summary>The audio most recently opened, so a run can read what its speaker played.</summary>
    public ToneAudio? Audio { get; private set; }

    public ICallAudio OpenAudio() => Audio = new ToneAudio();

    public ICallCamera OpenCamera() => new PatternCamera();

    public IVideoEncoder OpenVideoCodec() => new VpxVideoEncoder();
}

/// <summary>A 440 Hz tone in 20 ms frames at 48 kHz mono; what is played is kept.</summary>
public sealed class ToneAudio : ICallAudio
{
    const int Rate = 48_000, Frame = Rate / 50;
    readonly List<short> _played = new();
    Timer? _timer;
    long _sample;

    public event Action<short[]>? Captured;

    public void Start() => _timer ??= new Timer(_ => Tick(), null, 0, 20);

    void Tick()
    {
        var pcm = new short[Frame];
        for (int i = 0; i < Frame; i++, _sample++)
            pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * _sample / Rate));
        Captured?.Invoke(pcm);
    }

    public void Play(short[] pcm) { lock (_played) _played.AddRange(pcm); }

    /// <summary>Every sample played so far.</summary>
    public short[] Played { get { lock (_played) return _played.ToArray(); } }

    public void Dispose() { _timer?.Dispose(); _timer = null; }
}

/// <summary>Moving bars, 320x240 BGRA, at 15 frames a second.</summary>
public sealed class PatternCamera : ICallCamera
{
    const int Width = 320, Height = 240;
    Timer? _timer;
    int _frame;

    public event Action<byte[], int, int, int>? Captured;

    public void Start() => _timer ??= new Timer(_ => Tick(), null, 0, 66);

    void Tick()
    {
        var pixels = new byte[Width * Height * 4];
        int shift = _frame++ * 4;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                int at = (y * Width + x) * 4;
                byte v = (byte)((x + shift) / 40 % 2 == 0 ? 220 : 40);
                pixels[at] = v; pixels[at + 1] = (byte)y; pixels[at + 2] = (byte)(255 - v); pixels[at + 3] = 255;
            }
        Captured?.Invoke(pixels, Width, Height, Width * 4);
    }

    public void Stop() { _timer?.Dispose(); _timer = null; }

    public void Dispose() => Stop();
}
