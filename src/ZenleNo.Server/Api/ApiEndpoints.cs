/*
 * Maps the server's HTTP routes onto JobService: an unauthenticated health probe, then a route
 * group in which every endpoint carries RequireApiKeyMetadata so ApiKeyMiddleware checks it.
 * Handlers bind the request, pass the work to JobService, and wrap its result in JSON with the
 * shared ApiJson.Options, answering 202 when a job is created. Bad input is reported by throwing
 * ApiException, which ApiErrorMiddleware turns into the error envelope, so no handler writes error
 * responses itself. Multipart uploads go through ReadFormAsync before any field is read.
 */
using ZenleNo.Server.Jobs;
using Microsoft.AspNetCore.Http;

namespace ZenleNo.Server.Api;

public static class ApiEndpoints
{
    public static IEndpointRouteBuilder MapValvafenApi(this IEndpointRouteBuilder routes)
    {
        // Liveness probe, outside the API-key group.
        routes.MapGet("/healthz", (ServerOptions options) =>
            Results.Json(
                new HealthResponse("ok", "zenleno", options.Version, options.MachineName),
                ApiJson.Options));

        // The empty prefix leaves paths unchanged; the group exists to attach the API-key marker
        // to each endpoint mapped on it, which is why /healthz is mapped on routes instead.
        var api = routes.MapGroup("")
            .WithMetadata(RequireApiKeyMetadata.Instance);

        api.MapPost("/separate", async (HttpRequest request, JobService jobs, CancellationToken ct) =>
        {
            var form = await ReadFormAsync(request, ct);
            // The upload must use the field name "file"; any other name leaves GetFile null and
            // the request fails with 400 INVALID_FILE_FORMAT.
            var file = form.Files.GetFile("file") ?? throw new ApiException(
                StatusCodes.Status400BadRequest, "INVALID_FILE_FORMAT", "Missing 'file' upload");

            // The stream is disposed when the handler returns, so JobService has to finish reading
            // it before CreateSeparationJobAsync completes.
            await using var stream = file.OpenReadStream();
            // Any origem value other than exactly "front", including a missing field, is recorded
            // as "app".
            var job = await jobs.CreateSeparationJobAsync(
                stream,
                file.FileName,
                file.ContentType,
                form["titulo"],
                form["artista"],
                form["origem"] == "front" ? "front" : "app",
                ct);

            // EstimatedWaitSeconds is a static value on JobService, so every job reports the same
            // estimate.
            return Results.Json(
                new JobCreatedResponse(job.Id, job.Status, job.Model, job.CreatedAt,
                    EstimatedWaitSeconds: JobService.EstimatedWaitSeconds),
                ApiJson.Options,
                statusCode: StatusCodes.Status202Accepted);
        });

        api.MapGet("/separate/{jobId}", async (string jobId, JobService jobs, CancellationToken ct) =>
            Results.Json(await jobs.GetJobStatusAsync(jobId, ct), ApiJson.Options));

        // Cifra resync: upload a vocals take and get a backing job plus a cifra job.
        api.MapPost("/separate/resync-for-cifra", async (HttpRequest request, JobService jobs, CancellationToken ct) =>
        {
            var form = await ReadFormAsync(request, ct);
            var file = form.Files.GetFile("vocals") ?? throw new ApiException(
                StatusCodes.Status400BadRequest, "INVALID_FILE_FORMAT", "Missing 'vocals' upload");

            await using var stream = file.OpenReadStream();
            // One vocals upload yields two jobs; the response returns both ids but only the cifra
            // job's status.
            var (backing, cifra) = await jobs.CreateResyncJobAsync(stream, form["content"], ct);
            return Results.Json(
                new CifraResyncResponse(backing.Id, cifra.Id, cifra.Status),
                ApiJson.Options,
                statusCode: StatusCodes.Status202Accepted);
        });

        // Submit a standalone cifra job for a job's reference vocal.
        api.MapPost("/separate/{jobId}/cifra", async (string jobId, HttpRequest request, JobService jobs, CancellationToken ct) =>
        {
            CifraUploadRequest? body;
            try
            {
                // ReadFromJsonAsync throws InvalidOperationException when the content type is not
                // JSON and JsonException on malformed JSON; both become 400 INVALID_CIFRA. A
                // literal null body gives null here.
                body = await request.ReadFromJsonAsync<CifraUploadRequest>(ApiJson.Options, ct);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
            {
                throw new ApiException(StatusCodes.Status400BadRequest, "INVALID_CIFRA",
                    "Body must be JSON: {\"content\": \"<cifra text>\"}");
            }

            // A null body is passed on as null content, leaving JobService to decide how to treat
            // it.
            var job = await jobs.CreateCifraJobAsync(jobId, body?.Content, ct);
            return Results.Json(
                new CifraJobCreatedResponse(job.Id, job.Status),
                ApiJson.Options,
                statusCode: StatusCodes.Status202Accepted);
        });

        api.MapGet("/separate/{jobId}/cifra/{cifraJobId}",
            async (string jobId, string cifraJobId, JobService jobs, CancellationToken ct) =>
                Results.Json(await jobs.GetCifraJobStatusAsync(jobId, cifraJobId, ct), ApiJson.Options));

        api.MapGet("/separate/{jobId}/stems/{name}", async (string jobId, string name, JobService jobs, CancellationToken ct) =>
        {
            var (path, downloadName) = await jobs.GetStemFileAsync(jobId, name, ct);
            // Every stem is served as WAV named downloadName.wav; range processing lets clients
            // request byte ranges and get 206 partial responses.
            return Results.File(path, "audio/wav", $"{downloadName}.wav", enableRangeProcessing: true);
        });

        // Saved song state of a job.
        api.MapGet("/separate/{jobId}/state",
            async (string jobId, JobService jobs, CancellationToken ct) =>
                Results.Json(await jobs.GetSongStateAsync(jobId, ct), ApiJson.Options));

        api.MapPut("/separate/{jobId}/state", async (string jobId, HttpRequest request, JobService jobs, CancellationToken ct) =>
        {
            SongStateRequest? body;
            try
            {
                // Same binding rules as the cifra route, but reported as INVALID_STATE; a literal
                // null body reaches SaveSongStateAsync as null.
                body = await request.ReadFromJsonAsync<SongStateRequest>(ApiJson.Options, ct);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
            {
                throw new ApiException(StatusCodes.Status400BadRequest, "INVALID_STATE",
                    "Body must be JSON: {\"titulo\", \"artista\", \"mix\": {\"stems\", "
                    + "\"lyrics_offset_ms\", \"tom_manual\", \"genero_tag\", \"bpm\"}}");
            }

            return Results.Json(await jobs.SaveSongStateAsync(jobId, body, ct), ApiJson.Options);
        });

        api.MapGet("/catalog", async (JobService jobs, CancellationToken ct) =>
            Results.Json(await jobs.GetCatalogAsync(ct), ApiJson.Options));

        api.MapGet("/catalog/{jobId}",
            async (string jobId, JobService jobs, CancellationToken ct) =>
                Results.Json(await jobs.GetCatalogDetailAsync(jobId, ct), ApiJson.Options));

        // Remove a cataloged song.
        api.MapDelete("/jobs/{jobId}", async (string jobId, JobService jobs, CancellationToken ct) =>
        {
            await jobs.DeleteJobAsync(jobId, ct);
            return Results.NoContent();
        });

        return routes;
    }

    /// <summary>
    /// Checking the content type first matters: HttpRequest.ReadFormAsync throws
    /// InvalidOperationException on a non-form body, which ApiErrorMiddleware would report as a 500
    /// instead of this 400.
    /// </summary>
    private static async Task<IFormCollection> ReadFormAsync(HttpRequest request, CancellationToken ct)
    {
        if (!request.HasFormContentType)
        {
            throw new ApiException(StatusCodes.Status400BadRequest, "INVALID_FILE_FORMAT",
                "Expected a multipart/form-data upload");
        }

        return await request.ReadFormAsync(ct);
    }
}
