using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Soltetor.App;

/// <summary>
/// Turns a WAV recording into AAC in an .m4a container, using the encoder built into Windows.
/// </summary>
public static class VoiceEncoder
{
    // Sample rate and bit rate pairs, tried in order until one produces a non-empty file.
    private static readonly (uint Rate, uint BitRate)[] Settings =
    {
        (16000, 32000),
        (24000, 32000),
        (44100, 64000),
        (44100, 96000),
        (48000, 96000),
    };

    /// <summary>
    /// Returns the path of the first setting that yields a non-empty file, or null when every
    /// setting fails. Failures are logged and never rethrown.
    /// </summary>
    public static async Task<string?> ToM4aAsync(string wavPath)
    {
        var wav = await StorageFile.GetFileFromPathAsync(wavPath);

        var dir = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(wavPath)!);

        foreach (var (rate, bits) in Settings)
        {
            // The rate in the name gives each attempt its own file, e.g. "clip-16000.m4a" then
            // "clip-24000.m4a".
            var name = $"{Path.GetFileNameWithoutExtension(wavPath)}-{rate}.m4a";
            StorageFile? m4a = null;
            try
            {
                m4a = await dir.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
                var profile = MediaEncodingProfile.CreateM4a(AudioEncodingQuality.Low);
                // Replaces the profile's audio with mono AAC at the setting's rate and bit rate.
                profile.Audio = AudioEncodingProperties.CreateAac(rate, 1, bits);

                var prepared = await new MediaTranscoder().PrepareFileTranscodeAsync(wav, m4a, profile);
                if (!prepared.CanTranscode)
                    throw new IOException(prepared.FailureReason.ToString());

                await prepared.TranscodeAsync();

                // If the encoder doesn't like this rate it may throw or leave a zero-byte file
                // behind. Either way: delete it and try the next setting.
                if (new FileInfo(m4a.Path).Length > 0)
                    return m4a.Path;
            }
            catch (Exception e)
            {
                Log.Error("Voice", $"AAC at {rate} Hz / {bits} bit/s didn't work", e);
            }

            // Reached only when this setting failed, so the leftover file is removed before the
            // next attempt.
            if (m4a is not null)
                VoiceRecorder.Delete(m4a.Path);
        }
        return null;
    }
}
