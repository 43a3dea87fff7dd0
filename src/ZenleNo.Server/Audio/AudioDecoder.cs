using System.Threading.Channels;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZenleNo.Server.Audio;

/// <summary>
/// Decodes any input Media Foundation understands into WAV, 44100 Hz,
/// 16-bit stereo.
/// </summary>
public sealed class MediaFoundationAudioDecoder : IAudioDecoder
{
    /// <summary>
    /// 44100 Hz, 16-bit, 2 channels: 44100 * 2 * 2 = 176400 bytes per second.
    /// </summary>
    public static readonly WaveFormat TargetFormat = new(44100, 16, 2);

    public Task DecodeToWavAsync(string inputPath, string outputWavPath, CancellationToken cancellationToken)
    {
        // Media Foundation decoding is blocking, so it runs on the thread pool; the token only
        // stops it between buffer reads.
        return Task.Run(() => Decode(inputPath, outputWavPath, cancellationToken), cancellationToken);
    }

    private static void Decode(string inputPath, string outputWavPath, CancellationToken cancellationToken)
    {
        // Decode into a sibling file and move it into place only on success, so a
        // failed or cancelled decode never leaves a truncated output behind.
        var partialPath = outputWavPath + ".partial";
        try
        {
            using (var reader = new MediaFoundationReader(inputPath))
            using (var resampled = new MediaFoundationResampler(reader, TargetFormat) { ResamplerQuality = 60 })
            using (var writer = new WaveFileWriter(partialPath, TargetFormat))
            {
                // One second of output per read, 176400 bytes.
                var buffer = new byte[TargetFormat.AverageBytesPerSecond];
                int read;
                while ((read = resampled.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each read, so cancellation lands within about one second of
                    // audio; the throw skips the move and the partial file is deleted.
                    cancellationToken.ThrowIfCancellationRequested();
                    writer.Write(buffer, 0, read);
                }
            }

            // Overwrites an existing output; runs only once the writer is disposed and the WAV
            // header is finalized.
            File.Move(partialPath, outputWavPath, overwrite: true);
        }
        finally
        {
            // After a successful move the partial path no longer exists, so this deletes only
            // leftovers from failure.
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
    }
}
