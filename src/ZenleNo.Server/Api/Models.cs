namespace ZenleNo.Server.Api;

/// <summary>Resposta de GET /healthz.</summary>
public sealed record HealthResponse(
    string Status,
    string Server,
    string Version,
    string Name);

/// <summary>Uma música do catálogo.</summary>
public sealed record CatalogEntry(
    string JobId,
    string Titulo,
    string Artista,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string? Key,
    bool HasLyrics,
    IReadOnlyList<string> Stems,
    IReadOnlyList<string> EmptyStems,
    string? Origem,
    DateTime StateUpdatedAt);

/// <summary>Detalhe de uma música — faixas + letra + acordes + mix.</summary>
public sealed record CatalogDetail(
    string JobId,
    string Titulo,
    string Artista,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string? Key,
    bool HasLyrics,
    IReadOnlyList<string> Stems,
    IReadOnlyList<string> EmptyStems,
    string? Origem,
    string? Lrc,
    IReadOnlyList<ChordEntry> Chords,
    DateTime StateUpdatedAt,
    SongMix Mix);

/// <summary>Estado do mixer de um stem (volume + mute).</summary>
public sealed record StemMix(double Volume, bool Muted);
