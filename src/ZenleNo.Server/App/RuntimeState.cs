/*
 * Runtime states: NotInstalled, Downloading, Extracting, Ready, plus Error and RuntimeMissing.
 */
namespace ZenleNo.Server.App;

public enum RuntimeState
{
    NotInstalled,
    Downloading,
    Extracting,
    Ready,
    Error,
    RuntimeMissing
}
