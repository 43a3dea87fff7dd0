namespace ZenleNo.Server.App;

/// <summary>The update surface the application talks about.</summary>
public sealed record UpdateStatus(
    UpdateState State,
    string CurrentVersion,
    string? AvailableVersion = null,
    int? Percent = null,
    string? Message = null);
