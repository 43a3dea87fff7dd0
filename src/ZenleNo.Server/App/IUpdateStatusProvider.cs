/*
 * Contract to read update status, trigger a check, or apply an update.
 */
namespace ZenleNo.Server.App;

public interface IUpdateStatusProvider
{
    UpdateStatus GetStatus();
    void CheckNow();
    void ApplyNow();
}
