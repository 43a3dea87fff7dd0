namespace ZenleNo.Server.Api;

/// <summary>Resposta do endpoint de upload.</summary>
public sealed record JobCreatedResponse(
    string JobId,
    string Status,
    string Model,
    DateTime CreatedAt,
    int EstimatedWaitSeconds);
