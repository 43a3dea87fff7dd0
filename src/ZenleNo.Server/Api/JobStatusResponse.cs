namespace ZenleNo.Server.Api;

/// <summary>Resposta do endpoint de status.</summary>
public sealed record JobStatusResponse(
    string JobId,
    string Status,
    int Progress,
    string Model,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    IReadOnlyList<string> Stems,
    IReadOnlyList<string> EmptyStems,
    string? Key,
    ErrorDetail? Error,
    string? Titulo,
    string? Artista,
    string? Origem);
