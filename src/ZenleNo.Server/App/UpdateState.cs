/*
 * Update states, from NotSupported and Idle through checking, downloading and applying.
 */
namespace ZenleNo.Server.App;

public enum UpdateState
{
    NotSupported,
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    ReadyToApply,
    Applying,
    Error
}
