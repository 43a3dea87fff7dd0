/*
 * Response records; ApiJson writes their properties in snake_case, such as timestamp_ms.
 */
namespace ZenleNo.Server.Api;

public sealed record ErrorDetail(string Code, string Message);

public sealed record ErrorEnvelope(ErrorDetail Error);

public sealed record ChordEntry(int TimestampMs, string Symbol);
