// Stand-in for SIPSorceryMedia.Encoders.VpxVideoEncoder (SIPSorcery's libvpx VP8 codec), written from
// Soltetor's callers alone. No served package has VP8, so this is a plain stand-in: it does NOT
// compress. An "encoded" frame is the I420 picture passed through unchanged behind a 4-byte header
// (width and height, 16-bit big-endian each); decoding reads it back and converts it to the packed
// pixel format asked for. Every frame stands alone, so every frame is a key frame. It loads no
// native library ("vpxmd"), so the app's DllImport resolver for this assembly is never consulted.
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders;

public sealed class VpxVideoEncoder : IVideoEncoder
{
    public byte[] EncodeVideo(int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
    {
        if (pixelFormat != VideoPixelFormatsEnum.I420 || codec != VideoCodecsEnum.VP8)
            throw new NotSupportedException($"Only I420 to VP8 is encoded, not {pixelFormat} to {codec}");
        int size = width * height + 2 * ((width + 1) / 2) * ((height + 1) / 2);
        if (width <= 0 || height <= 0 || width > ushort.MaxValue || height > ushort.MaxValue || sample.Length < size)
            throw new ArgumentException($"Not a {width}x{height} I420 picture");
        var frame = new byte[4 + size];
        frame[0] = (byte)(width >> 8); frame[1] = (byte)width;
        frame[2] = (byte)(height >> 8); frame[3] = (byte)height;
        Buffer.BlockCopy(sample, 0, frame, 4, size);
        return frame;
    }

    /// <summary>One BGR sample for a whole frame; nothing for a frame that is cut short.</summary>
    public IEnumerable<VideoSample>? DecodeVideo(byte[] encodedSample, VideoPixelFormatsEnum pixelFormat, VideoCodecsEnum codec)
    {
        if (pixelFormat != VideoPixelFormatsEnum.Bgr || codec != VideoCodecsEnum.VP8)
            throw new NotSupportedException($"Only VP8 to Bgr is decoded, not {codec} to {pixelFormat}");
        if (encodedSample.Length < 4) return [];
        int width = encodedSample[0] << 8 | encodedSample[1], height = encodedSample[2] << 8 | encodedSample[3];
        int cw = (width + 1) / 2, ch = (height + 1) / 2;
        if (width == 0 || height == 0 || encodedSample.Length < 4 + width * height + 2 * cw * ch) return [];
        int uBase = 4 + width * height, vBase = uBase + cw * ch;
        var bgr = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int c = encodedSample[4 + y * width + x] - 16;
            int d = encodedSample[uBase + y / 2 * cw + x / 2] - 128;
            int e = encodedSample[vBase + y / 2 * cw + x / 2] - 128;
            int p = (y * width + x) * 3;
            bgr[p] = Clamp((298 * c + 516 * d + 128) >> 8);
            bgr[p + 1] = Clamp((298 * c - 100 * d - 208 * e + 128) >> 8);
            bgr[p + 2] = Clamp((298 * c + 409 * e + 128) >> 8);
        }
        return [new VideoSample { Width = (uint)width, Height = (uint)height, Sample = bgr }];
    }

    /// <summary>Nothing to do: every frame is already a key frame.</summary>
    public void ForceKeyFrame() { }

    public void Dispose() { }

    static byte Clamp(int v) => (byte)Math.Clamp(v, 0, 255);
}
