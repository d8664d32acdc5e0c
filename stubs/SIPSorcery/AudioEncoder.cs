// Stand-in for SIPSorcery.Media's AudioEncoder and PcmResampler, written from Soltetor's callers
// alone. G.711 (PCMU, PCMA) is written here; Opus goes through the served Concentus package.
// G.722 is not done: no served package has it, so it is left out of SupportedFormats (the smallest
// honest thing). The callers offer only what SupportedFormats lists, so G.722 is never offered or
// negotiated, and a call falls to Opus or G.711. Encoding or decoding it throws.
using Concentus;
using Concentus.Enums;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public sealed class AudioEncoder : IDisposable
{
    const int OpusRate = 48000;
    /// <summary>The longest Opus packet is 120 ms.</summary>
    const int OpusMaxSamples = OpusRate * 120 / 1000;

    IOpusEncoder? _opusEncoder;
    IOpusDecoder? _opusDecoder;

    /// <summary>The formats this encoder can take: the payload types are the usual static ones, and 111 for Opus.</summary>
    public List<AudioFormat> SupportedFormats { get; }

    /// <param name="includeLinear">Linear PCM formats; this stand-in has none, so it changes nothing.</param>
    /// <param name="includeOpus">Whether Opus is among <see cref="SupportedFormats"/>.</param>
    public AudioEncoder(bool includeLinear, bool includeOpus)
    {
        SupportedFormats =
        [
            new(AudioCodecsEnum.PCMU, 0, 8000, 8000),
            new(AudioCodecsEnum.PCMA, 8, 8000, 8000),
        ];
        if (includeOpus) SupportedFormats.Add(new(AudioCodecsEnum.OPUS, 111, OpusRate, OpusRate));
    }

    /// <summary>Mono samples at the format's ClockRate to one RTP payload.</summary>
    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        switch (format.Codec)
        {
            case AudioCodecsEnum.PCMU: return Array.ConvertAll(pcm, MuLaw);
            case AudioCodecsEnum.PCMA: return Array.ConvertAll(pcm, ALaw);
            case AudioCodecsEnum.OPUS:
                _opusEncoder ??= OpusCodecFactory.CreateEncoder(OpusRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                var packet = new byte[4000];
                int n = _opusEncoder.Encode(pcm, pcm.Length, packet, packet.Length);
                return packet[..n];
            default: throw new NotSupportedException($"No {format.FormatName} encoder");
        }
    }

    /// <summary>One RTP payload to mono samples at the format's ClockRate.</summary>
    public short[] DecodeAudio(byte[] encoded, AudioFormat format)
    {
        switch (format.Codec)
        {
            case AudioCodecsEnum.PCMU: return Array.ConvertAll(encoded, FromMuLaw);
            case AudioCodecsEnum.PCMA: return Array.ConvertAll(encoded, FromALaw);
            case AudioCodecsEnum.OPUS:
                _opusDecoder ??= OpusCodecFactory.CreateDecoder(OpusRate, 1);
                var pcm = new short[OpusMaxSamples];
                int n = _opusDecoder.Decode(encoded, pcm, OpusMaxSamples, false);
                return pcm[..n];
            default: throw new NotSupportedException($"No {format.FormatName} decoder");
        }
    }

    public void Dispose()
    {
        (_opusEncoder as IDisposable)?.Dispose();
        (_opusDecoder as IDisposable)?.Dispose();
        _opusEncoder = null;
        _opusDecoder = null;
    }

    // ---- G.711

    static byte MuLaw(short sample)
    {
        const int Bias = 0x84, Clip = 32635;
        int s = sample, sign = (s >> 8) & 0x80;
        if (sign != 0) s = -s;
        if (s > Clip) s = Clip;
        s += Bias;
        int exponent = 7;
        for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
        int mantissa = (s >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | exponent << 4 | mantissa);
    }

    static short FromMuLaw(byte coded)
    {
        int u = ~coded & 0xFF;
        int s = (((u & 0x0F) << 3) + 0x84) << ((u >> 4) & 7);
        return (short)((u & 0x80) != 0 ? 0x84 - s : s - 0x84);
    }

    static byte ALaw(short sample)
    {
        int s = sample >> 3, mask = 0xD5;
        if (s < 0) { mask = 0x55; s = -s - 1; }
        int segment = 0;
        while (segment < 8 && s >= 0x20 << segment) segment++;
        if (segment >= 8) return (byte)(0x7F ^ mask);
        int coded = segment << 4 | (segment < 2 ? s >> 1 : s >> segment) & 0x0F;
        return (byte)(coded ^ mask);
    }

    static short FromALaw(byte coded)
    {
        int a = coded ^ 0x55;
        int t = (a & 0x0F) << 4, segment = (a & 0x70) >> 4;
        t = segment switch { 0 => t + 8, 1 => t + 0x108, _ => (t + 0x108) << (segment - 1) };
        return (short)((a & 0x80) != 0 ? t : -t);
    }
}

public static class PcmResampler
{
    /// <summary>
    /// Mono 16-bit samples from one rate to another. Going down, each output sample is the mean of
    /// the input samples it covers (a box filter against aliasing); going up, it is interpolated
    /// linearly between its two neighbours.
    /// </summary>
    public static short[] Resample(short[] pcm, int inRate, int outRate)
    {
        if (inRate == outRate || pcm.Length == 0) return pcm;
        var output = new short[(int)((long)pcm.Length * outRate / inRate)];
        double step = (double)inRate / outRate;
        for (int i = 0; i < output.Length; i++)
        {
            double at = i * step;
            int first = (int)at;
            if (step > 1)
            {
                // The box is centred on the output sample's instant, so the signal is not delayed.
                first = Math.Max(0, (int)Math.Ceiling(at - step / 2));
                int last = Math.Min(pcm.Length, (int)Math.Ceiling(at + step / 2));
                long sum = 0;
                for (int j = first; j < last; j++) sum += pcm[j];
                output[i] = (short)(sum / Math.Max(1, last - first));
            }
            else
            {
                int next = Math.Min(first + 1, pcm.Length - 1);
                output[i] = (short)Math.Round(pcm[first] + (pcm[next] - pcm[first]) * (at - first));
            }
        }
        return output;
    }
}
