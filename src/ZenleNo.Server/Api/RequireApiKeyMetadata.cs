/*
 * Marker looked up by type in ApiKeyMiddleware, so one shared instance suffices.
 */
namespace ZenleNo.Server.Api;

public sealed class RequireApiKeyMetadata
{
    public static readonly RequireApiKeyMetadata Instance = new();
}
