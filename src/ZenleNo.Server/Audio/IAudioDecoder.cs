/*
 * Contract to decode an input file into a WAV at a given output path.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZenleNo.Server.Audio;

public interface IAudioDecoder
{
    Task DecodeToWavAsync(string inputPath, string outputWavPath, CancellationToken cancellationToken);
}
