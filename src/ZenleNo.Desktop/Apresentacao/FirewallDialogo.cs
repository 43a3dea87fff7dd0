/*
 * Shows the firewall permission prompt as a native task dialog and maps a firewall outcome to
 * balloon text and an icon. Perguntar returns true only when the allow button closes the dialog,
 * and Resultado turns a ResultadoFirewall into the message shown by the tray.
 */
using ZenleNo.Desktop.Servico;
using ZenleNo.Server.Recursos;

namespace ZenleNo.Desktop.Apresentacao;

/// <summary>Aviso do firewall. Não cabe no backend: ele não referencia WinForms.</summary>
static class FirewallDialogo
{
    public static bool Perguntar(bool primeiraVez)
    {
        var pagina = new TaskDialogPage
        {
            Caption = "VALVAFEN Decompose",
            Heading = Textos.Get("Firewall_Titulo"),
            Text = Textos.Get("Firewall_Texto"),
            Icon = TaskDialogIcon.ShieldBlueBar,
            AllowCancel = true,
        };
        // The buttons are kept in an array so the returned button can be compared by reference
        // with botoes[0]; "not now" or cancel yields false.
        var botoes = new TaskDialogButton[]
        {
            new(Textos.Get("Firewall_Permitir"), enabled: true, allowCloseDialog: true) { ShowShieldIcon = true },
            new(Textos.Get("Firewall_AgoraNao"), enabled: true, allowCloseDialog: true),
        };

        foreach (var botao in botoes)
        {
            pagina.Buttons.Add(botao);
        }

        // The footnote appears only on the first prompt; the tray menu passes false.
        if (primeiraVez)
        {
            pagina.Footnote = new TaskDialogFootnote(Textos.Get("Firewall_Rodape"));
        }

        // TaskDialog nativo (Common Controls v6), não MessageBox.
        return TaskDialog.ShowDialog(pagina, TaskDialogStartupLocation.CenterScreen) == botoes[0];
    }

    /// <summary>
    /// Any value other than Liberado or Recusado, such as Falhou, gives error text that includes
    /// the log directory.
    /// </summary>
    public static (string Texto, ToolTipIcon Icone) Resultado(ResultadoFirewall resultado) => resultado switch
    {
        ResultadoFirewall.Liberado => (Textos.Get("Firewall_Liberado"), ToolTipIcon.Info),
        ResultadoFirewall.Recusado => (Textos.Get("Firewall_Recusado"), ToolTipIcon.Info),
        _ => (Textos.Format("Firewall_Falha", LogArquivo.Diretorio), ToolTipIcon.Error),
    };
}
