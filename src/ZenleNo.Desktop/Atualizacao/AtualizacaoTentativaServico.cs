using ZenleNo.Desktop.Servico;

namespace ZenleNo.Desktop.Atualizacao;

public sealed class AtualizacaoTentativaServico
{
    /// <summary>
    /// A version reaching this count without being confirmed is suspended from automatic updates.
    /// </summary>
    public const int LimiteTentativas = 3;

    private readonly string _diretorioDados;

    public AtualizacaoTentativaServico(string diretorioDados)
    {
        _diretorioDados = diretorioDados;
    }

    /// <summary>
    /// A single record holds only the latest version tried; trying another version restarts the
    /// count at 1.
    /// </summary>
    private string Caminho => Path.Combine(_diretorioDados, "AtualizacaoTentativa.json");

    /// <summary>
    /// A versão já foi tentada <see cref="LimiteTentativas"/> vezes sem se confirmar: deixa de ser baixada e
    /// aplicada automaticamente.
    /// </summary>
    public bool Suspenso(string versao)
    {
        var estado = Obter();
        // A missing or empty record has a null version and so never matches.
        return estado.Versao == versao && estado.Tentativas >= LimiteTentativas;
    }

    public int TentativasDe(string versao)
    {
        var estado = Obter();
        return estado.Versao == versao ? estado.Tentativas : 0;
    }

    /// <summary>Registrada antes de reiniciar para aplicar a versão.</summary>
    public void RegistrarTentativa(string versao, string versaoOrigem)
    {
        var estado = Obter();
        EstadoJson.Gravar(Caminho, new AtualizacaoTentativaEstado
        {
            Versao = versao,
            VersaoOrigem = versaoOrigem,
            Tentativas = estado.Versao == versao ? estado.Tentativas + 1 : 1,
            UltimaTentativa = DateTime.Now,
        });
    }

    /// <summary>
    /// Rodada no início: se a versão em execução é a tentada, e não a de origem, a atualização pegou e o
    /// estado zera.
    /// </summary>
    public void ConfirmarAplicacao(string versaoEmExecucao)
    {
        var estado = Obter();
        // The running version differs from the one tried, so the attempt is neither confirmed nor
        // cleared here.
        if (estado.Versao is null || estado.Versao != versaoEmExecucao)
        {
            return;
        }

        // Mesma versão da origem: ainda é a anterior no ar. Nada foi confirmado; segue a contagem.
        if (estado.VersaoOrigem is not null && estado.VersaoOrigem == versaoEmExecucao)
        {
            // When the tried version equals the source version, running it proves nothing, so the
            // count stays.
            return;
        }

        // An empty record clears the version and sets the count back to zero.
        EstadoJson.Gravar(Caminho, new AtualizacaoTentativaEstado());
    }

    private AtualizacaoTentativaEstado Obter() => EstadoJson.Ler<AtualizacaoTentativaEstado>(Caminho);

    public sealed class AtualizacaoTentativaEstado
    {
        public string? Versao { get; set; }

        public string? VersaoOrigem { get; set; }

        public int Tentativas { get; set; }

        public DateTime? UltimaTentativa { get; set; }
    }
}
