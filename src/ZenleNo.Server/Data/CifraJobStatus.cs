/*
 * Lowercase status strings for cifra jobs: pending, aligning, done and failed.
 */
namespace ZenleNo.Server.Data;

public static class CifraJobStatus
{
    public const string Pending = "pending";
    public const string Aligning = "aligning";
    public const string Done = "done";
    public const string Failed = "failed";
}
