/*
 * Contract for running separation, alignment and cifra validation; the first two report integer
 * progress through a callback, and all three accept a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenleNo.Server.Python;

public interface IPythonRunner
{
    bool IsRuntimeAvailable { get; }

    Task<SeparationResult> SeparateAsync(
        string inputWav,
        string stemsDir,
        Func<int, Task> onProgress,
        CancellationToken cancellationToken);

    Task<AlignmentResult> AlignAsync(
        string vocalsWav,
        string cifraPath,
        Func<int, Task> onProgress,
        CancellationToken cancellationToken);

    Task<int> ValidateCifraAsync(string cifraPath, CancellationToken cancellationToken);
}
