/*
 * Per-stem request values, with Volume and Muted each nullable.
 */
namespace ZenleNo.Server.Api;

public sealed record StemMixRequest(double? Volume, bool? Muted);
