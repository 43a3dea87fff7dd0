namespace ZenleNo.Server.Api;

/// <summary>Corpo de <c>POST /separate/{jobId}/cifra</c>.</summary>
public sealed record CifraUploadRequest(string Content);

/// <summary>Resposta de <c>POST /separate/{jobId}/cifra</c>.</summary>
public sealed record CifraJobCreatedResponse(string CifraJobId, string Status);

/// <summary>Resposta de <c>POST /separate/resync-for-cifra</c> (202, job clone).</summary>
public sealed record CifraResyncResponse(string JobId, string CifraJobId, string Status);

/// <summary>Resposta de <c>GET /separate/{jobId}/cifra/{cifraJobId}</c>.</summary>
public sealed record CifraJobStatusResponse(
    string CifraJobId,
    string Status,
    int Progress,
    string? Lrc,
    IReadOnlyList<ChordEntry>? Chords,
    ErrorDetail? Error);
