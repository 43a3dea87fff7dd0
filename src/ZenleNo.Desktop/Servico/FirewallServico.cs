using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZenleNo.Desktop.Servico;

/// <summary>
/// Cuida do Firewall do Windows no único ponto em que o Decompose precisa dele: deixar o celular
/// alcançar a porta de entrada, em **rede privada**. Porta aberta na rede pública é convite de ataque;
/// o escopo privado é a parte que importa e que o usuário enxerga na regra.
///
/// Verifica a regra com o `HNetCfg.FwPolicy2` (direto, sem abrir janela) e, se faltar, pede para o
/// `netsh` criar — esse sim elevado pelo UAC.
/// </summary>
public sealed class FirewallServico
{
    private readonly string _diretorioDados;

    private const int ErroCanceladoPeloUsuario = 1223;
    private const int DirecaoEntrada = 1;
    private const int AcaoPermitir = 1;
    private const int ProtocoloTcp = 6;
    private const int ProtocoloQualquer = 256;
    private const int PerfilParticular = 2;

    public FirewallServico(string diretorioDados) => _diretorioDados = diretorioDados;

    /// <summary>
    /// Nome da regra criada no Firewall do Windows.
    /// </summary>
    public const string NomeRegra = "VALVAFEN Decompose (celular na rede local)";

    /// <summary>Arquivinho com a lembrança de que o usuário recusou, para não deixar maçante.</summary>
    private string Caminho => Path.Combine(_diretorioDados, "Firewall.json");

    /// <summary>
    /// O usuário recusou a liberação numa sessão anterior — não se importuna com a mesma pergunta todo
    /// dia. Se a regra for criada, a lembrança é apagada.
    /// </summary>
    public bool Recusado => EstadoJson.Ler<FirewallEstado>(Caminho).Recusado;

    /// <summary>
    /// Há uma regra de entrada, TCP <paramref name="porta"/>, habilitada, permitindo, cobrindo o perfil
    /// de rede *particular* (o escopo da decisão) — e o programa é o deste executável.
    ///
    /// Conferir o programa importa na distribuição portátil: o usuário pode ter mais de um Decompose (o
    /// instalador e uma cópia na área de trabalho). Com a regra presa ao executável, uma cópia portátil
    /// que nunca recebeu a liberação não deve achar que a tinha, deixando o Android sem acesso.
    /// Uma regra aberta para qualquer programa (ApplicationName vazio) continua valendo.
    /// </summary>
    public static bool AcessoLiberado(int porta)
    {
        try
        {
            // When ProcessPath is null the empty string matches no named program, so only rules
            // with an empty ApplicationName can pass.
            var programa = Environment.ProcessPath ?? "";
            // Every condition must hold on the same rule: for example, one rule covering TCP 47800
            // only on the public profile plus another covering the private profile for a different
            // executable gives false.
            foreach (var r in LerRegras())
                if (r is { Entrada: true, Habilitada: true, Permite: true, Tcp: true }
                    && ((r.Perfis & PerfilParticular) != 0)
                    && (string.IsNullOrEmpty(r.Programa)
                        || string.Equals(r.Programa, programa, StringComparison.OrdinalIgnoreCase))
                    && PortaCoberta(r.PortasLocais, porta, programaEspecifico: !string.IsNullOrEmpty(r.Programa)))
                    return true;
            return false;
        }
        catch (Exception ex)
        {
            LogArquivo.Registrar(ex, "Firewall");
            // Any COM or read error counts as no access, so the caller may offer the release
            // again.
            return false; // Sem certeza, prefere oferecer a liberação de novo.
        }
    }

    /// <summary>Grava a recusa, para a pergunta não se repetir na próxima inicialização.</summary>
    public void MarcarRecusado()
    {
        EstadoJson.Gravar(Caminho, new FirewallEstado { Recusado = true, Quando = DateTime.Now });
        LogArquivo.Registrar("Liberação do firewall recusada; não será pedida automaticamente de novo.", "Firewall");
    }

    /// <summary>
    /// Pede a criação da regra — eleva pelo UAC. O resultado distingue o que o chamador deve
    /// dizer: um "Falhou" cai num aviso útil; um "Recusado" é só a lembrança do usuário.
    /// </summary>
    public ResultadoFirewall SolicitarLiberacao()
    {
        // `program=` é a forma mais apertada: só este executável precisa passar.
        var argumentos = $"advfirewall firewall add rule name=\"{NomeRegra}\" dir=in action=allow protocol=TCP " +
                         $"localport={PortaLocalServico.FaixaFirewall} profile=private program=\"{Environment.ProcessPath}\"";
        try
        {
            var info = new ProcessStartInfo("netsh", argumentos)
            {
                UseShellExecute = true,
                Verb = "runas", // eleva (UAC)
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var proc = Process.Start(info);
            // The wait is capped at one minute; if netsh is still running, the check below can run
            // before the rule exists and report Falhou.
            proc?.WaitForExit(TimeSpan.FromMinutes(1));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErroCanceladoPeloUsuario)
        {
            MarcarRecusado();
            return ResultadoFirewall.Recusado;
        }
        catch (Exception ex)
        {
            LogArquivo.Registrar(ex, "Firewall");
            return ResultadoFirewall.Falhou;
        }

        // The check uses the fixed port PortaLocalServico.PortaPadrao while the rule is created for
        // PortaLocalServico.FaixaFirewall; a change to either side must keep that port inside the
        // range, or every successful elevation comes back as Falhou.
        if (!AcessoLiberado(PortaLocalServico.PortaPadrao))
        {
            LogArquivo.Registrar("netsh elevado terminou, mas nenhuma regra cobre a porta.", "Firewall");
            return ResultadoFirewall.Falhou;
        }

        // Criada — deixa a recusa saneada, não vale rastro.
        EstadoJson.Gravar(Caminho, new FirewallEstado());
        LogArquivo.Registrar(
            $"Regra '{NomeRegra}' criada (TCP {PortaLocalServico.FaixaFirewall}, perfil particular, {Environment.ProcessPath}).", "Firewall");
        return ResultadoFirewall.Liberado;
    }

    /// <summary>
    /// Remove as regras presas a este executável na desinstalação. Se nenhuma regra é deste
    /// executável, não faz nada.
    /// </summary>
    public static void RemoverNaDesinstalacao()
    {
        try
        {
            var programa = Environment.ProcessPath;
            // The netsh prompt is shown only when some rule is tied to exactly this path, so an
            // uninstall without a rule does not trigger UAC.
            if (string.IsNullOrEmpty(programa) || !LerRegras().Any(r => string.Equals(r.Programa, programa, StringComparison.OrdinalIgnoreCase)))
                return;
            var info = new ProcessStartInfo("netsh",
                "advfirewall firewall delete rule name=all program=\"" + programa + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // Nothing waits for netsh or checks its result; the handle is released right away and
            // removal finishes in the background.
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex)
        {
            LogArquivo.Registrar(ex, "Firewall");
        }
    }

    /// <summary>
    /// Confere se a lista de portas (o formato que o próprio Firewall grava: "80,443,1024-2048" ou "*")
    /// cobre <paramref name="porta"/>. Separada para o problema ter teste onde ele é pura
    /// lógica: ler a regra real não pode participar do teste.
    ///
    /// "Qualquer" (`*`) só vale quando a regra é presa a um programa específico.
    /// </summary>
    internal static bool PortaCoberta(string portasLocais, int porta, bool programaEspecifico)
    {
        if (string.IsNullOrWhiteSpace(portasLocais)) return false;
        // A "*" rule is accepted only when tied to a program; a "*" rule open to every program
        // returns false here, so it never counts as proof for this executable.
        if (portasLocais.Trim() == "*") return programaEspecifico; // Uma regra aberta para qualquer programa não prova que é nossa.

        foreach (var bloco in portasLocais.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var faixa = bloco.Split('-', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // NumberStyles.None rejects signs and spaces inside a block, so a malformed block such
            // as "+80" is skipped, not matched.
            if (faixa.Length == 1 && int.TryParse(faixa[0], NumberStyles.None, CultureInfo.InvariantCulture, out var unica)
                && unica == porta) return true;
            // A reversed range such as "2048-1024" matches no port, and a block with more than one
            // dash is skipped.
            if (faixa.Length == 2
                && int.TryParse(faixa[0], NumberStyles.None, CultureInfo.InvariantCulture, out var inicio)
                && int.TryParse(faixa[1], NumberStyles.None, CultureInfo.InvariantCulture, out var fim)
                && porta >= inicio && porta <= fim) return true;
        }
        return false;
    }

    /// <summary>
    /// Fonte das regras do Firewall; um campo para poder ser substituída nos testes.
    /// </summary>
    internal static Func<IEnumerable<Regra>> LerRegras = LerRegrasDoWindows;

    /// <summary>Lê as regras do `HNetCfg.FwPolicy2` por late-binding (dynamic).</summary>
    private static IEnumerable<Regra> LerRegrasDoWindows()
    {
        var tipo = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: false);
        if (tipo is null) yield break;
        var fw = Activator.CreateInstance(tipo);
        if (fw is null) yield break;

        // The enumeration is lazy: the COM object is created only when a caller iterates, so any
        // COM failure surfaces inside the caller's try block, not at this call.
        foreach (dynamic fr in ((dynamic)fw).Rules)
        {
            int protocolo = fr.Protocol;
            yield return new Regra(
                Entrada: fr.Direction == DirecaoEntrada,
                Habilitada: fr.Enabled,
                Permite: fr.Action == AcaoPermitir,
                Tcp: protocolo == ProtocoloTcp || protocolo == ProtocoloQualquer,
                Perfis: fr.Profiles,
                Programa: fr.ApplicationName as string,
                PortasLocais: fr.LocalPorts as string);
        }
    }

    /// <summary>Uma regra do Firewall, no recorte que a decisão "o acesso está liberado" precisa.</summary>
    public sealed record Regra(
        bool Entrada,
        bool Habilitada,
        bool Permite,
        bool Tcp,
        int Perfis,
        string? Programa,
        string PortasLocais);

    public sealed class FirewallEstado
    {
        public bool Recusado { get; set; }
        public DateTime? Quando { get; set; }
    }
}
