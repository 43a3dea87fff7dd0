namespace ZenleNo.Server.App;

/// <summary>Readiness of the Python runtime (or its wheel dependencies).</summary>
public enum RuntimeState
{
    /// <summary>
    /// Ready means the runtime was found; only RuntimeMissing is produced by the default provider.
    /// </summary>
    Ready,
    DependenciesMissing,
    RuntimeMissing,
    Downloading,
}

/// <summary>The readiness surface the application talks about: ready, downloading, or unavailable.</summary>
public sealed record RuntimeStatus(
    RuntimeState State,
    int? Percent = null,
    long? BytesDownloaded = null,
    long? TotalBytes = null,
    string? Message = null,
    bool CanDownload = false);
