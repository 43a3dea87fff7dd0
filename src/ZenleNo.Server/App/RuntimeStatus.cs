namespace ZenleNo.Server.App;

/// <summary>The readiness surface the application talks about: ready, downloading, or unavailable.</summary>
public sealed record RuntimeStatus(
    RuntimeState State,
    int? Percent = null,
    long? BytesDownloaded = null,
    long? TotalBytes = null,
    string? Message = null,
    bool CanDownload = false);
