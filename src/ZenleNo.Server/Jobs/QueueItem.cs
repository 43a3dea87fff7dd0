namespace ZenleNo.Server.Jobs;

/// <summary>
/// One unit of background work the dispatcher can run.
/// </summary>
public sealed record QueueItem(QueueItemKind Kind, string JobId, string? CifraJobId = null);
