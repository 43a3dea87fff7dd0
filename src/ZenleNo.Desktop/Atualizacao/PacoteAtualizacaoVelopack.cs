/*
 * Forwards the IPacoteAtualizacao operations to a Velopack UpdateManager built for the feed URL:
 * the check, the download with progress and cancellation, and the apply with restart.
 */
using Velopack;
using Velopack.Locators;

namespace ZenleNo.Desktop.Atualizacao;

/// <summary>
/// Adaptador fino sobre o UpdateManager do Velopack, trocável por meio de <see cref="IPacoteAtualizacao"/>.
/// </summary>
public sealed class PacoteAtualizacaoVelopack : IPacoteAtualizacao
{
    private readonly UpdateManager _gerenciador;

    public PacoteAtualizacaoVelopack(string urlFeed)
    {
        _gerenciador = new UpdateManager(urlFeed);
    }

    public bool Instalado => _gerenciador.IsInstalled;

    /// <summary>
    /// Falls back to the default version when Velopack reports no current version.
    /// </summary>
    public string VersaoAtual => _gerenciador.CurrentVersion?.ToString() ?? Server.ServerOptions.DefaultVersion;

    /// <summary>
    /// Null when no Velopack locator is set, which Limpar treats as nothing to clean.
    /// </summary>
    public string? DiretorioPacotes => VelopackLocator.IsCurrentSet ? VelopackLocator.Current?.PackagesDir : null;

    public Task<UpdateInfo?> VerificarAsync() => _gerenciador.CheckForUpdatesAsync();

    public Task BaixarAsync(UpdateInfo atualizacao, Action<int> progresso, CancellationToken cancelamento)
        => _gerenciador.DownloadUpdatesAsync(atualizacao, progresso, cancelamento);

    public void AgendarAplicacao(UpdateInfo atualizacao, string[] argumentosReinicio)
    {
        // restart true relaunches the program with argumentosReinicio after the files are
        // replaced.
        _gerenciador.WaitExitThenApplyUpdates(atualizacao.TargetFullRelease, silent: false, restart: true, restartArgs: argumentosReinicio);
    }
}
