/*
 * String tags marking whether a job came from the app or the front.
 */
namespace ZenleNo.Server.Data;

public static class JobOrigin
{
    public const string App = "app";
    public const string Front = "front";
}
