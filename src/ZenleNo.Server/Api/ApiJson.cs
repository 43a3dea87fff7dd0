/*
 * Holds the single serializer configuration used for both request binding and responses: Web
 * defaults, which match properties case-insensitively, with snake_case names, so
 * EstimatedWaitSeconds is written as estimated_wait_seconds.
 */
using System.Text.Json;

namespace ZenleNo.Server.Api;

public static class ApiJson
{
    public static JsonSerializerOptions Configure(JsonSerializerOptions options)
    {
        // Property names and dictionary keys are both written in snake_case.
        options.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
        options.DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower;
        return options;
    }

    public static readonly JsonSerializerOptions Options =
        Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web));
}
