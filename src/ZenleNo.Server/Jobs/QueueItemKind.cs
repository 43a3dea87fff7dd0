namespace ZenleNo.Server.Jobs;

/// <summary>
/// Type of work held in the job queue.
/// </summary>
public enum QueueItemKind
{
    Separate,
    Align
}
