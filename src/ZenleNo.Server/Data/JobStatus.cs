/*
 * Lowercase job status strings; pending, done and failed match the CifraJobStatus values exactly.
 */
namespace ZenleNo.Server.Data;

public static class JobStatus
{
    public const string Pending = "pending";
    public const string Processing = "processing";
    public const string Analyzing = "analyzing";
    public const string Done = "done";
    public const string Failed = "failed";
}
