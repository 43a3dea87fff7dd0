/*
 * Fixed string error codes for API responses, grouped by concern: authorization, job lookup,
 * upload checks, cifra handling, processing failures, and general request errors.
 */
namespace ZenleNo.Server.Api;

public static class ErrorCodes
{
    public const string Unauthorized = "UNAUTHORIZED";

    public const string JobNotFound = "JOB_NOT_FOUND";
    public const string JobNotReady = "JOB_NOT_READY";

    public const string InvalidFileFormat = "INVALID_FILE_FORMAT";
    public const string FileTooLarge = "FILE_TOO_LARGE";

    /// <summary>
    /// These are compile-time constants, so other assemblies copy the literal values in; changing a
    /// string means rebuilding those callers.
    /// </summary>
    public const string InvalidCifra = "INVALID_CIFRA";

    public const string CifraJobNotFound = "CIFRA_JOB_NOT_FOUND";

    public const string SeparationFailed = "SEPARATION_FAILED";
    public const string AlignmentFailed = "ALIGNMENT_FAILED";
    public const string Timeout = "TIMEOUT";
    public const string RuntimeNotReady = "RUNTIME_NOT_READY";

    public const string BadRequest = "BAD_REQUEST";
    public const string InvalidState = "INVALID_STATE";
    public const string NotFound = "NOT_FOUND";
    public const string MethodNotAllowed = "METHOD_NOT_ALLOWED";
    public const string InternalError = "INTERNAL_ERROR";
}
