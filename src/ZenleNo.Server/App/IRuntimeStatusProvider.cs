/*
 * Contract to read runtime status and to start its download.
 */
namespace ZenleNo.Server.App;

public interface IRuntimeStatusProvider
{
    RuntimeStatus GetStatus();
    void StartDownload();
}
