/*
 * Resolved song mix: per-stem settings by name, lyrics offset, tags, optional BPM.
 */
using System.Collections.Generic;

namespace ZenleNo.Server.Api;

public sealed record SongMix(
    IReadOnlyDictionary<string, StemMix> Stems,
    int LyricsOffsetMs,
    string TomManual,
    string GeneroTag,
    double? Bpm);
