/*
 * Song state for one job: identifiers, key, stem and EmptyStems lists, resolved mix, Saved flag,
 * timestamp.
 */
using System;
using System.Collections.Generic;

namespace ZenleNo.Server.Api;

public sealed record SongStateResponse(
    string JobId,
    string Titulo,
    string Artista,
    string Key,
    IReadOnlyList<string> Stems,
    IReadOnlyList<string> EmptyStems,
    SongMix Mix,
    bool Saved,
    DateTime StateUpdatedAt);
