/*
 * Wraps the rest of the pipeline and turns exceptions, plus bare 404 and 405 responses, into one
 * JSON error envelope. Each known exception type maps to a status and code, while anything
 * unexpected is logged and hidden behind a generic 500. WriteErrorAsync is public so
 * ApiKeyMiddleware can emit the same envelope.
 */
using System.Text.Json;

namespace ZenleNo.Server.Api;

public sealed class ApiErrorMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ApiErrorMiddleware> _logger;

    public ApiErrorMiddleware(RequestDelegate next, ILogger<ApiErrorMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (ApiException ex)
        {
            await WriteErrorAsync(context, ex.StatusCode, ex.Code, ex.Message);
        }
        catch (BadHttpRequestException ex)
        {
            // Raised while reading/binding the request; render the error envelope here.
            var code = ex.StatusCode == StatusCodes.Status413PayloadTooLarge ? "FILE_TOO_LARGE" : "BAD_REQUEST";
            // Keeps the framework's status, so a 413 gives FILE_TOO_LARGE and any other status
            // gives BAD_REQUEST.
            await WriteErrorAsync(context, ex.StatusCode, code, ex.Message);
        }
        // Malformed multipart bodies are reported as 400 as well.
        catch (InvalidDataException ex)
        {
            await WriteErrorAsync(context, StatusCodes.Status400BadRequest, "BAD_REQUEST", ex.Message);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // Client aborted — nothing to write a response to.
        }
        catch (Exception ex)
        {
            // An OperationCanceledException not tied to RequestAborted also lands here and becomes
            // a 500.
            _logger.LogError(ex, "Unhandled error on {Method} {Path}", context.Request.Method, context.Request.Path);
            await WriteErrorAsync(context, StatusCodes.Status500InternalServerError, "INTERNAL_ERROR", "Internal server error");
        }

        // Bare 404/405 responses get the error envelope too.
        if (!context.Response.HasStarted && context.Response.ContentType is null
            && context.Response.StatusCode is StatusCodes.Status404NotFound or StatusCodes.Status405MethodNotAllowed)
        {
            // Runs after the try, so it only applies when nothing wrote a body; an error written
            // above sets ContentType and is skipped.
            var methodNotAllowed = context.Response.StatusCode == StatusCodes.Status405MethodNotAllowed;
            await WriteErrorAsync(
                context,
                context.Response.StatusCode,
                methodNotAllowed ? "METHOD_NOT_ALLOWED" : "NOT_FOUND",
                methodNotAllowed ? "Method not allowed" : "Not found");
        }
    }

    public static async Task WriteErrorAsync(HttpContext context, int statusCode, string code, string message)
    {
        // Once headers are sent the status cannot change and Response.Clear would throw, so the
        // error is dropped.
        if (context.Response.HasStarted)
        {
            return;
        }

        context.Response.Clear();
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json; charset=utf-8";
        // With snake_case options a 404 serialises as {"error":{"code":"NOT_FOUND","message":"Not
        // found"}}.
        await JsonSerializer.SerializeAsync(
            context.Response.Body,
            new ErrorEnvelope(new ErrorDetail(code, message)),
            ApiJson.Options,
            context.RequestAborted);
    }
}
