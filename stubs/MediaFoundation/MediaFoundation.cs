// Stand-in for Windows Media Foundation (NAudio.Wasapi's MediaFoundationReader and
// MediaFoundationResampler) where the server is not built on Windows: only the members that
// Audio/AudioDecoder.cs uses. Decoding goes through Debian's ffmpeg (to a temporary 16-bit WAV);
// channel and rate conversion go through NAudio.Core. On Windows the real NAudio.Wasapi is used.
using System.Diagnostics;
using NAudio.Wave.SampleProviders;

namespace NAudio.MediaFoundation
{
    // AudioDecoder.cs imports this namespace; the stand-in needs nothing from it.
    internal static class MediaFoundationStandIn;
}

namespace NAudio.Wave
{
    /// <summary>Decodes mp3, m4a or wav in its own rate and channels, through ffmpeg.</summary>
    public sealed class MediaFoundationReader : WaveStream
    {
        private readonly string _temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        private readonly WaveFileReader _wav;

        public MediaFoundationReader(string file)
        {
            var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in new[] { "-nostdin", "-v", "error", "-y", "-i", file, "-vn", "-acodec", "pcm_s16le", "-f", "wav", _temp })
                psi.ArgumentList.Add(a);
            using var ffmpeg = Process.Start(psi)!;
            var erro = ffmpeg.StandardError.ReadToEnd();
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0)
            {
                File.Delete(_temp);
                throw new InvalidDataException($"ffmpeg could not decode '{file}': {erro.Trim()}");
            }
            _wav = new WaveFileReader(_temp);
        }

        public override WaveFormat WaveFormat => _wav.WaveFormat;
        public override long Length => _wav.Length;
        public override long Position { get => _wav.Position; set => _wav.Position = value; }
        public override int Read(byte[] buffer, int offset, int count) => _wav.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _wav.Dispose();
                File.Delete(_temp);
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Converts a provider to the 16-bit PCM format asked for (channels, then rate).</summary>
    public sealed class MediaFoundationResampler : IWaveProvider, IDisposable
    {
        private readonly IWaveProvider _saida;

        public MediaFoundationResampler(IWaveProvider source, WaveFormat outputFormat)
        {
            var amostras = source.ToSampleProvider();
            if (amostras.WaveFormat.Channels == 1 && outputFormat.Channels == 2)
                amostras = new MonoToStereoSampleProvider(amostras);
            else if (amostras.WaveFormat.Channels == 2 && outputFormat.Channels == 1)
                amostras = new StereoToMonoSampleProvider(amostras);
            else if (amostras.WaveFormat.Channels != outputFormat.Channels)
                throw new NotSupportedException($"{amostras.WaveFormat.Channels} to {outputFormat.Channels} channels");
            if (amostras.WaveFormat.SampleRate != outputFormat.SampleRate)
                amostras = new WdlResamplingSampleProvider(amostras, outputFormat.SampleRate);
            _saida = new SampleToWaveProvider16(amostras);
            WaveFormat = _saida.WaveFormat;
        }

        /// <summary>Media Foundation's quality knob (1–60); the WDL resampler has a fixed quality.</summary>
        public int ResamplerQuality { get; set; }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] buffer, int offset, int count) => _saida.Read(buffer, offset, count);

        public void Dispose() { }
    }
}
