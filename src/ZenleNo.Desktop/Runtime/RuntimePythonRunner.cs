/*
 * Gives callers one IPythonRunner whose PythonRunner is replaced once the runtime finishes
 * installing. The constructor builds a runner from the current options and subscribes to
 * RuntimePronto. Recarregar stores the installed folder in the shared options and swaps in a fresh
 * runner. Every call goes to whatever runner _atual holds at that moment.
 */
using ZenleNo.Server;
using ZenleNo.Server.Python;
using Microsoft.Extensions.Logging;

namespace ZenleNo.Desktop.Runtime
{
    /// <summary>
    /// PythonRunner que começa sem runtime (IsRuntimeAvailable=false) e passa a apontar para o
    /// diretório instalado assim que o RuntimeManager terminar o download.
    /// </summary>
    public sealed class RuntimePythonRunner : IPythonRunner, IDisposable
    {
        private readonly ServerOptions _options;
        private readonly ILogger<PythonRunner> _logger;
        private readonly RuntimeManager _runtime;
        /// <summary>
        /// Volatile because the swap happens on the download thread while callers read it from
        /// elsewhere; calls already started keep the old runner.
        /// </summary>
        private volatile PythonRunner _atual;

        public RuntimePythonRunner(ServerOptions options, ILogger<PythonRunner> logger, RuntimeManager runtime)
        {
            _options = options;
            _logger = logger;
            _runtime = runtime;
            _atual = new PythonRunner(options, logger);
            _runtime.RuntimePronto += Recarregar;
        }

        public bool IsRuntimeAvailable => _atual.IsRuntimeAvailable;

        public Task<SeparationResult> SeparateAsync(string inputWav, string stemsDir,
            Func<int, Task>? onProgress, CancellationToken cancellationToken) =>
            _atual.SeparateAsync(inputWav, stemsDir, onProgress, cancellationToken);

        public Task<AlignmentResult> AlignAsync(string vocalsWav, string cifraPath,
            Func<int, Task>? onProgress, CancellationToken cancellationToken) =>
            _atual.AlignAsync(vocalsWav, cifraPath, onProgress, cancellationToken);

        public Task<int> ValidateCifraAsync(string cifraPath, CancellationToken cancellationToken) =>
            _atual.ValidateCifraAsync(cifraPath, cancellationToken);

        private void Recarregar(string diretorio)
        {
            // Changes the ServerOptions instance shared with the caller, not a copy.
            _options.RuntimePath = diretorio;
            _atual = new PythonRunner(_options, _logger);
            _logger.LogInformation("Runtime Python recarregado: {Python} (disponível: {Disponivel})",
                _atual.PythonExecutable, _atual.IsRuntimeAvailable);
        }

        /// <summary>
        /// Only unsubscribes; the runners themselves are not disposed.
        /// </summary>
        public void Dispose() => _runtime.RuntimePronto -= Recarregar;
    }
}
