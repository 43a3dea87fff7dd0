using Microsoft.AspNetCore.Http;
using ZenleNo.Server.Api;
using ZenleNo.Server.Recursos;
using ZenleNo.Server.Security;

namespace ZenleNo.Server.App;

/// <summary>Endpoints com <see cref="LoopbackOnlyMetadata"/> só no navegador deste PC.</summary>
public sealed class LoopbackOnlyMiddleware
{
    private readonly RequestDelegate _next;

    public LoopbackOnlyMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context)
    {
        // Endpoints without LoopbackOnlyMetadata, or requests that matched no endpoint, pass
        // through unchanged.
        if (context.GetEndpoint()?.Metadata.GetMetadata<LoopbackOnlyMetadata>() is null)
        {
            await _next(context);
            return;
        }

        // The remote address must be loopback and the Host header must also be a local name, so a
        // loopback connection that arrives under any other host name is refused.
        var isLoopback = ApiKeyService.IsLoopback(context.Connection.RemoteIpAddress)
            && IsLocalHostName(context.Request.Host.Host);
        // GET and HEAD pass on their own. Other methods must also carry the X-VALVAFEN-Front
        // header, which a plain HTML form or link cannot add.
        var isSafeBrowserPage = HttpMethods.IsGet(context.Request.Method)
            || HttpMethods.IsHead(context.Request.Method)
            || context.Request.Headers.ContainsKey("X-VALVAFEN-Front");

        if (isLoopback && isSafeBrowserPage)
        {
            await _next(context);
            return;
        }

        // Under /app the refusal is a JSON error. The message tells a local caller missing the
        // header apart from a remote caller.
        if (context.Request.Path.StartsWithSegments("/app"))
        {
            await ApiErrorMiddleware.WriteErrorAsync(
                context,
                StatusCodes.Status403Forbidden,
                "FORBIDDEN",
                isLoopback
                    ? "Missing X-VALVAFEN-Front header"
                    : "Only available on this PC");
            return;
        }

        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "text/html; charset=utf-8";
        // Caráter acentuado: declarar UTF-8 e mandar bytes UTF-8, senão o browser (Latin-1 por padrão) quebra.
        await context.Response.WriteAsync(
            "<!doctype html><html lang=\"" + System.Globalization.CultureInfo.CurrentUICulture.Name + "\"><meta charset=\"utf-8\"><title>VALVAFEN Decompose</title>" +
            "<body style=\"font-family:system-ui,sans-serif;padding:2rem\"><h1>VALVAFEN Decompose</h1>" +
            "<p>" + Textos.Get("Acesso_SoNestePc") + "</p></body></html>");
    }

    /// <summary>
    /// Both the bracketed and the bare IPv6 loopback forms are accepted.
    /// </summary>
    private static bool IsLocalHostName(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
        || host is "127.0.0.1" or "[::1]" or "::1";
}
