/*
 * Request shape of a mix, where every field, including the stem dictionary, is nullable.
 */
using System.Collections.Generic;

namespace ZenleNo.Server.Api;

public sealed record SongMixRequest(
    Dictionary<string, StemMixRequest>? Stems,
    int? LyricsOffsetMs,
    string? TomManual,
    string? GeneroTag,
    double? Bpm);
