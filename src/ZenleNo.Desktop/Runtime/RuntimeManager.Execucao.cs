using ZenleNo.Desktop.Servico;
using ZenleNo.Server.App;
using ZenleNo.Server.Recursos;

namespace ZenleNo.Desktop.Runtime
{
    public sealed partial class RuntimeManager
    {
        /// <summary>
        /// Laço de tentativas do download: espera <see cref="Esperas"/> entre elas (a última se
        /// repete), para no erro permanente ou na <see cref="LimiteFalhasIntegridade"/>ª falha de
        /// integridade, e termina calado quando o Dispose cancela.
        /// </summary>
        private async Task ExecutarAsync(CancellationToken cancelamento)
        {
            var falhasIntegridade = 0;
            try
            {
                for (var tentativa = 0; ; tentativa++)
                {
                    try
                    {
                        await BaixarEInstalarAsync(cancelamento);
                        return;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !cancelamento.IsCancellationRequested)
                    {
                        LogArquivo.Registrar(ex, Origem);
                        var erro = ex as ErroRuntimeException;
                        if (erro is { Permanente: true }
                            || (erro is { Integridade: true } && ++falhasIntegridade >= LimiteFalhasIntegridade))
                        {
                            // Parado: o botão do front (CanDownload) pede de novo.
                            Definir(new RuntimeStatus(RuntimeState.Error, Message: Resumo(ex), CanDownload: true), true);
                            return;
                        }
                        var espera = Esperas[Math.Min(tentativa, Esperas.Length - 1)];
                        Definir(new RuntimeStatus(RuntimeState.Error,
                            Message: Textos.Format("Runtime_NovaTentativa", Resumo(ex), Descrever(espera)), CanDownload: true), true);
                        await EsperarAsync(espera, cancelamento);
                    }
                }
            }
            catch (OperationCanceledException) when (cancelamento.IsCancellationRequested)
            {
                // Dispose: o programa está saindo.
            }
        }
    }
}
