/*
 * Result records for separation (stem lists and a key) and alignment (LRC text with chord
 * entries), plus an exception carrying an error code.
 */
using ZenleNo.Server.Api;

namespace ZenleNo.Server.Python;

public sealed record SeparationResult(IReadOnlyList<string> Stems, string Key, IReadOnlyList<string> EmptyStems);
public sealed record AlignmentResult(string Lrc, IReadOnlyList<ChordEntry> Chords);

public sealed class PythonWorkerException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
