using Velopack;

namespace ZenleNo.Desktop.Atualizacao;

/// <summary>
/// Recorte de <see cref="UpdateManager"/> usado por <see cref="AtualizacaoServico"/>, para o
/// serviço poder ser testado sem o Velopack.
/// </summary>
public interface IPacoteAtualizacao
{
    bool Instalado { get; }

    string VersaoAtual { get; }

    string DiretorioPacotes { get; }

    Task<UpdateInfo?> VerificarAsync();

    /// <summary>
    /// progresso receives integer progress values; cancelamento stops the download.
    /// </summary>
    Task BaixarAsync(UpdateInfo atualizacao, Action<int> progresso, CancellationToken cancelamento);

    /// <summary>
    /// argumentosReinicio are passed to the process that is restarted after the update is applied.
    /// </summary>
    void AgendarAplicacao(UpdateInfo atualizacao, string[] argumentosReinicio);
}
