/*
 * Carries an HTTP status and a machine-readable code, which ApiErrorMiddleware writes into the
 * error envelope.
 */
namespace ZenleNo.Server.Api;

public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }

    public string Code { get; }
}
