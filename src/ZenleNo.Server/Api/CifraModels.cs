namespace ZenleNo.Server.Api;

/// <summary>Corpo de <c>POST /api/cifra</c>.</summary>
public sealed record CifraUploadRequest(string Content);

/// <summary>Resposta de <c>POST /api/cifra</c>.</summary>
public sealed record CifraJobCreatedResponse(string CifraJobId, string Status);

/// <summary>Resposta de <c>POST /api/cifra/resync/{id}</c> (201, job clone).</summary>
public sealed record CifraResyncResponse(string JobId, string CifraJobId, string Status);

/// <summary>Resposta de <c>GET /api/cifra/status/{id}</c>.</summary>
public sealed record CifraJobStatusResponse(
    string CifraJobId,
    string Status,
    int Progress,
    string? Lrc,
    IReadOnlyList<ChordEntry>? Chords,
    ErrorDetail? Error);
