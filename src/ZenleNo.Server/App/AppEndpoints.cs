/*
 * Registers the local control routes under /app: runtime install status and download, self-update
 * status, check and apply, a jobs listing and API key regeneration. MapValvafenApp puts them all
 * in one group tagged with LoopbackOnlyMetadata, so every route inherits that marker. The update
 * routes merge the update provider's status with the job queue's busy flag into an UpdateView.
 * Applying an update is refused while the queue is busy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenleNo.Server.Api;
using ZenleNo.Server.Jobs;
using ZenleNo.Server.Security;

namespace ZenleNo.Server.App;

/// <summary>Marks a route group as reachable only from the local machine.</summary>
public sealed class LoopbackOnlyMetadata
{
    /// <summary>
    /// The marker carries no data, so this one shared instance serves as the metadata for any
    /// group.
    /// </summary>
    public static readonly LoopbackOnlyMetadata Instance = new();
}

/// <summary>
/// The `/app/*` surface: runtime install, updates, pairing and a jobs listing.
/// </summary>
public static class AppEndpoints
{
    public const string ForbiddenCode = "FORBIDDEN";
    /// <summary>
    /// Returned with HTTP 409 by /update/apply when the job queue reports busy.
    /// </summary>
    public const string BusyCode = "UPDATE_BLOCKED_BUSY";

    /// <summary>Header set by the local front end.</summary>
    public const string FrontHeader = "X-VALVAFEN-Front";

    /// <summary>Serializer options for this route group.</summary>
    public static readonly JsonSerializerOptions Json = CreateJson();

    private static JsonSerializerOptions CreateJson()
    {
        var options = ApiJson.Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // Enums are written as lower snake_case strings; for example, a member named UpToDate is
        // serialized as "up_to_date".
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower));
        return options;
    }

    public static IEndpointRouteBuilder MapValvafenApp(this IEndpointRouteBuilder routes)
    {
        // WithMetadata on the group applies the marker to every endpoint mapped below it.
        var app = routes.MapGroup("/app").WithMetadata(LoopbackOnlyMetadata.Instance);

        app.MapGet("/runtime", (IRuntimeStatusProvider runtime) => Results.Json(runtime.GetStatus(), Json));
        app.MapPost("/runtime/download", (IRuntimeStatusProvider runtime) =>
        {
            runtime.StartDownload();
            // The 202 body is the status read right after StartDownload returned.
            return Results.Json(runtime.GetStatus(), Json, statusCode: StatusCodes.Status202Accepted);
        });

        app.MapGet("/update", (IUpdateStatusProvider updates, JobQueue queue) =>
            Results.Json(UpdateView.From(updates.GetStatus(), queue.IsBusy), Json));
        app.MapPost("/update/check", (IUpdateStatusProvider updates, JobQueue queue) =>
        {
            updates.CheckNow();
            return Results.Json(UpdateView.From(updates.GetStatus(), queue.IsBusy), Json,
                statusCode: StatusCodes.Status202Accepted);
        });
        app.MapPost("/update/apply", (IUpdateStatusProvider updates, JobQueue queue) =>
        {
            // The busy check runs before ApplyNow, so a refused request never starts an update.
            if (queue.IsBusy)
            {
                throw new ApiException(StatusCodes.Status409Conflict, BusyCode, "Jobs are running; apply the update later");
            }
            updates.ApplyNow();
            return Results.Json(UpdateView.From(updates.GetStatus(), queue.IsBusy), Json,
                statusCode: StatusCodes.Status202Accepted);
        });

        // This route serializes with ApiJson.Options instead of Json, so the enum converter added
        // in CreateJson is not part of its options.
        app.MapGet("/jobs", async (JobService jobs, CancellationToken ct) =>
            Results.Json(await jobs.ListJobsAsync(ct), ApiJson.Options));

        // Regenerate's result is returned once, in the apiKey field of the response body.
        app.MapPost("/pairing/regenerate", (ApiKeyService keys) =>
            Results.Json(new { apiKey = keys.Regenerate() }, Json));

        return routes;
    }
}

/// <summary>
/// Self-update status as returned by the /app/update routes.
/// </summary>
public sealed record UpdateView(
    UpdateState State,
    string CurrentVersion,
    string? AvailableVersion,
    int? Percent,
    string? Message,
    bool Busy)
{
    /// <summary>
    /// Copies the status fields as they are and adds the caller's busy flag, which is usually the
    /// JobQueue.IsBusy value.
    /// </summary>
    public static UpdateView From(UpdateStatus s, bool busy) =>
        new(s.State, s.CurrentVersion, s.AvailableVersion, s.Percent, s.Message, busy);
}
