using System.Diagnostics;
using ZenleNo.Desktop.Servico;

namespace ZenleNo.Desktop.Atualizacao;

internal static class EncerramentoServico
{
    /// <summary>
    /// O atualizador só substitui os arquivos depois que este processo sair. Se o encerramento travar, o
    /// watchdog mata o processo depois de <see cref="Prazo"/>.
    /// </summary>
    internal static void EncerrarComWatchdog(Action? encerrar, string origem)
    {
        // Armed before the shutdown request, so even a shutdown that never returns is ended after
        // Prazo.
        AgendarWatchdog(Prazo, () =>
        {
            LogArquivo.Registrar($"O processo não encerrou em {Prazo.TotalSeconds:0}s após o pedido de encerramento. Encerrando à força.", origem);
            MatarProcesso();
        });

        (encerrar ?? SairDoProcesso)();
    }

    /// <summary>
    /// Agenda em uma <c>Thread</c> própria, e não em timer nem em <c>Task.Delay</c>, que podem estar presos
    /// durante o encerramento.
    /// </summary>
    private static void AgendarWatchdogPadrao(TimeSpan prazo, Action acao)
    {
        // A background thread does not keep the process alive if the normal shutdown finishes
        // first.
        new Thread(() =>
        {
            Thread.Sleep(prazo);
            acao();
        })
        { IsBackground = true, Name = "WatchdogEncerramento" }.Start();
    }

    /// <summary>
    /// The next three fields are mutable so the time limit and the process actions can be replaced.
    /// </summary>
    internal static TimeSpan Prazo = TimeSpan.FromSeconds(10);

    internal static Action<TimeSpan, Action> AgendarWatchdog = AgendarWatchdogPadrao;

    internal static Action MatarProcesso = () => Process.GetCurrentProcess().Kill();

    internal static Action SairDoProcesso = () => Environment.Exit(0);
}
