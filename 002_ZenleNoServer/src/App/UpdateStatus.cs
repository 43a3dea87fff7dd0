namespace ZenleNo.Server.App;

/// <summary>Lifecycle of the update machinery.</summary>
public enum UpdateState
{
    /// <summary>
    /// NotSupported is the only state the built-in updater reports.
    /// </summary>
    NotSupported,
    Idle,
    Checking,
    Downloading,
    Applying,
    Failed,
}

/// <summary>The update surface the application talks about.</summary>
public sealed record UpdateStatus(
    UpdateState State,
    string CurrentVersion,
    string? AvailableVersion = null,
    int? Percent = null,
    string? Message = null);
