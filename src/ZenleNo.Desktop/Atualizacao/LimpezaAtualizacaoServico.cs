using System.Diagnostics;
using ZenleNo.Desktop.Servico;

namespace ZenleNo.Desktop.Atualizacao;

public static class LimpezaAtualizacaoServico
{
    private const string PastaTemporarios = "VelopackTemp";

    /// <summary>Conservador de propósito: só apaga extrações com pelo menos essa idade.</summary>
    internal static TimeSpan IdadeMinima = TimeSpan.FromHours(1);

    /// <summary>
    /// Remove as extrações antigas que o atualizador deixou na pasta de temporários dos pacotes.
    /// </summary>
    public static void Limpar(string? diretorioPacotes)
    {
        try
        {
            // Null or blank means no package folder is known, so nothing is removed.
            if (string.IsNullOrWhiteSpace(diretorioPacotes))
            {
                return;
            }

            var temporarios = Path.Combine(diretorioPacotes, PastaTemporarios);
            if (!Directory.Exists(temporarios))
            {
                return;
            }

            // Com um Update.exe rodando, as extrações podem estar em uso.
            if (Process.GetProcessesByName("Update").Length > 0)
            {
                return;
            }

            // With the default one hour, a folder last written at 09:30 is kept until 10:30.
            var limite = DateTime.Now - IdadeMinima;
            int removidas = 0;
            foreach (var diretorio in new DirectoryInfo(temporarios).GetDirectories())
            {
                // A folder is judged by its own last write time, which writes deeper inside it may
                // not update.
                if (diretorio.LastWriteTime > limite)
                {
                    continue;
                }

                try
                {
                    diretorio.Delete(true);
                    removidas++;
                }
                catch (Exception excecao)
                {
                    // Pasta em uso: não derruba o início do programa.
                    LogArquivo.Registrar(excecao, AtualizacaoServico.Origem);
                }
            }

            if (removidas > 0)
            {
                LogArquivo.Registrar($"Limpeza das sobras do atualizador: {removidas} extração(ões) órfã(s) removida(s).", AtualizacaoServico.Origem);
            }
        }
        catch (Exception excecao)
        {
            // Cleanup runs at startup, so any failure is logged and never stops Iniciar.
            LogArquivo.Registrar(excecao, AtualizacaoServico.Origem);
        }
    }
}
