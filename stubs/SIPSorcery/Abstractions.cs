// Stand-in for SIPSorceryMedia.Abstractions (the SIPSorcery media types), written from Soltetor's
// callers alone: the audio and video formats, a decoded video sample, the video codec interface and
// the one pixel conversion the callers ask for (BGRA to I420).
namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum { PCMU, PCMA, G722, OPUS, Unknown }

public enum VideoCodecsEnum { VP8 }

public enum VideoPixelFormatsEnum { Bgr, Bgra, I420 }

/// <summary>An audio format as offered in SDP: RTP payload type, name and clock rates.</summary>
public readonly struct AudioFormat
{
    public AudioCodecsEnum Codec { get; }
    public int FormatID { get; }
    public string FormatName { get; }
    /// <summary>The rate of the samples the codec takes and gives.</summary>
    public int ClockRate { get; }
    /// <summary>The rate the RTP timestamp counts at (for G.722 it is 8000 while the audio is 16000).</summary>
    public int RtpClockRate { get; }

    internal AudioFormat(AudioCodecsEnum codec, int id, int clockRate, int rtpClockRate)
    {
        Codec = codec;
        FormatID = id;
        FormatName = codec.ToString();
        ClockRate = clockRate;
        RtpClockRate = rtpClockRate;
    }

    internal AudioFormat WithId(int id) => new(Codec, id, ClockRate, RtpClockRate);
}

public readonly struct VideoFormat
{
    public VideoCodecsEnum Codec { get; }
    public string FormatName => Codec.ToString();
    internal int FormatID { get; }

    public VideoFormat(VideoCodecsEnum codec, int formatId)
    {
        Codec = codec;
        FormatID = formatId;
    }
}

/// <summary>A decoded picture: packed pixels, <see cref="Width"/> by <see cref="Height"/>.</summary>
public sealed class VideoSample
{
    public uint Width { get; init; }
    public uint Height { get; init; }
    public byte[] Sample { get; init; } = [];
}

public interface IVideoEncoder : IDisposable
{
    byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec);
    IEnumerable<VideoSample>? DecodeVideo(byte[] encodedSample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec);
    void ForceKeyFrame();
}

public static class PixelConverter
{
    /// <summary>
    /// Packed BGRA rows (<paramref name="stride"/> bytes apart) to planar I420: full-size luma, then
    /// the U and V planes at half size each way, each chroma value the mean of a 2x2 block (BT.601,
    /// studio range).
    /// </summary>
    public static byte[] ToI420(int width, int height, int stride, byte[] sample, VideoPixelFormatsEnum pixelFormat)
    {
        if (pixelFormat != VideoPixelFormatsEnum.Bgra)
            throw new NotSupportedException($"No conversion from {pixelFormat} to I420");
        int cw = (width + 1) / 2, ch = (height + 1) / 2;
        var i420 = new byte[width * height + 2 * cw * ch];
        int uBase = width * height, vBase = uBase + cw * ch;
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int p = y * stride + x * 4;
            int b = sample[p], g = sample[p + 1], r = sample[p + 2];
            i420[y * width + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
        }
        for (int cy = 0; cy < ch; cy++)
        for (int cx = 0; cx < cw; cx++)
        {
            int r = 0, g = 0, b = 0, n = 0;
            for (int dy = 0; dy < 2 && cy * 2 + dy < height; dy++)
            for (int dx = 0; dx < 2 && cx * 2 + dx < width; dx++)
            {
                int p = (cy * 2 + dy) * stride + (cx * 2 + dx) * 4;
                b += sample[p]; g += sample[p + 1]; r += sample[p + 2]; n++;
            }
            r /= n; g /= n; b /= n;
            i420[uBase + cy * cw + cx] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
            i420[vBase + cy * cw + cx] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
        }
        return i420;
    }
}
