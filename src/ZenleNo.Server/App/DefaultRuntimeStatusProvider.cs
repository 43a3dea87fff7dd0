using ZenleNo.Server.Python;
using ZenleNo.Server.Recursos;

namespace ZenleNo.Server.App;

/// <summary>
/// The built-in status provider: reports whether the Python runtime is available.
/// </summary>
public sealed class DefaultRuntimeStatusProvider : IRuntimeStatusProvider
{
    private readonly IPythonRunner _runner;

    public DefaultRuntimeStatusProvider(IPythonRunner runner) => _runner = runner;

    /// <summary>
    /// Availability is re-read from the runner on every call, so status follows the runtime without
    /// caching.
    /// </summary>
    public RuntimeStatus GetStatus() => _runner.IsRuntimeAvailable
        ? new RuntimeStatus(RuntimeState.Ready)
        : new RuntimeStatus(RuntimeState.RuntimeMissing, Message: Textos.Get("Runtime_PythonNaoEncontrado"));

    /// <summary>
    /// No download mechanism exists here, so this does nothing and CanDownload stays false.
    /// </summary>
    public void StartDownload() { }
}

/// <summary>
/// The built-in updater: updates are not supported.
/// </summary>
public sealed class DefaultUpdateStatusProvider : IUpdateStatusProvider
{
    private readonly ServerOptions _options;

    public DefaultUpdateStatusProvider(ServerOptions options) => _options = options;

    /// <summary>
    /// Reports the configured version with NotSupported; CheckNow and ApplyNow do nothing.
    /// </summary>
    public UpdateStatus GetStatus() => new(UpdateState.NotSupported, _options.Version);

    public void CheckNow() { }

    public void ApplyNow() { }
}
