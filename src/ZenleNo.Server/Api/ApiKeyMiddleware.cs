/*
 * Enforces the API key only on endpoints marked with RequireApiKeyMetadata. It reads the endpoint
 * that routing selected, so it must run after routing; when there is no endpoint, the request
 * passes unchecked. A failed check ends the request with a 401 envelope without calling the next
 * delegate.
 */
using ZenleNo.Server.Security;

namespace ZenleNo.Server.Api;

public sealed class ApiKeyMiddleware
{
    public const string HeaderName = "X-API-Key";

    private readonly RequestDelegate _next;
    private readonly ApiKeyService _apiKeys;

    public ApiKeyMiddleware(RequestDelegate next, ApiKeyService apiKeys)
    {
        _next = next;
        _apiKeys = apiKeys;
    }

    public Task InvokeAsync(HttpContext context)
    {
        var endpoint = context.GetEndpoint();
        if (endpoint?.Metadata.GetMetadata<RequireApiKeyMetadata>() is null)
        {
            return _next(context);
        }

        // Loopback callers bypass the key; it protects only non-loopback callers.
        var provided = context.Request.Headers[HeaderName].FirstOrDefault();
        // A missing header yields null, which is handed to IsValid as it is.
        if (ApiKeyService.IsLoopback(context.Connection.RemoteIpAddress)
            || _apiKeys.IsValid(provided))
        {
            return _next(context);
        }

        return ApiErrorMiddleware.WriteErrorAsync(
            context,
            StatusCodes.Status401Unauthorized,
            "UNAUTHORIZED",
            "Invalid API key");
    }
}
