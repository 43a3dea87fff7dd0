/*
 * Runs a tray-only form that shows a notification icon with a context menu, opens the local web
 * front end in the browser, and reports runtime and update events as balloon tips. The constructor
 * builds the menu and icon, subscribes to runtime and update events, forces a window handle and
 * queues AoIniciar to run once the message loop starts. Callbacks from other threads go through
 * NaUi, which moves them to the UI thread and drops them once the form is disposed or exiting.
 * Sair sets the exit flag and ends the UI thread.
 */
using ZenleNo.Desktop.Atualizacao;
using ZenleNo.Desktop.Runtime;
using ZenleNo.Desktop.Servico;
using ZenleNo.Server.App;
using ZenleNo.Server.Recursos;

namespace ZenleNo.Desktop.Apresentacao;

public sealed class BandejaForm : Form
{
    const string Titulo = "VALVAFEN Decompose";
    readonly ContextoApp _contexto;
    readonly NotifyIcon _icone;
    readonly ToolStripMenuItem _itemFirewall;
    readonly ToolStripMenuItem _itemInicioWindows;
    /// <summary>
    /// Set only by Sair; after that NaUi discards every queued action and further Sair calls return
    /// at once.
    /// </summary>
    bool _saindo;
    /// <summary>
    /// Keeps the download balloon to a single showing per process, even when the runtime reports
    /// Downloading many times.
    /// </summary>
    bool _avisouDownload;

    public BandejaForm(ContextoApp contexto)
    {
        _contexto = contexto;
        Text = Titulo;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        // Together with no border and no taskbar entry, this keeps the window from ever appearing
        // on screen.
        Opacity = 0;

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem(Textos.Get("Bandeja_Abrir"), null, (_, _) => AbrirFront("/")) { Font = new Font(menu.Font, FontStyle.Bold) });
        menu.Items.Add(new ToolStripMenuItem(Textos.Get("Nav_ConectarCelular"), null, (_, _) => AbrirFront("/parear")));
        menu.Items.Add(new ToolStripSeparator());
        _itemFirewall = new ToolStripMenuItem(Textos.Get("Bandeja_Firewall"), null, (_, _) => PedirFirewall());
        menu.Items.Add(_itemFirewall);
        menu.Items.Add(new ToolStripMenuItem(Textos.Get("Rodape_VerificarAtualizacoes"), null, (_, _) => _contexto.Atualizacao.CheckNow()));
        _itemInicioWindows = new ToolStripMenuItem(Textos.Get("Bandeja_IniciarComWindows"), null, (_, _) => AlternarInicioWindows());
        menu.Items.Add(_itemInicioWindows);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(Textos.Get("Bandeja_Sair"), null, (_, _) => Sair(perguntar: true)));
        // Menu state is read fresh on each opening: the check mark reflects the current startup
        // setting, and the firewall item is hidden once the port is already allowed.
        menu.Opening += (_, _) =>
        {
            _itemInicioWindows.Checked = InicioWindowsServico.Ativo;
            _itemFirewall.Visible = !FirewallServico.AcessoLiberado(_contexto.Porta);
        };

        _icone = new NotifyIcon
        {
            Icon = CarregarIcone(),
            Text = Titulo,
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Only a left click opens the front end; a right click shows the context menu.
        _icone.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                AbrirFront("/");
            }
        };

        _contexto.Runtime.FaseMudou += AoMudarFaseRuntime;
        // The notification may be raised from any thread; Balao marshals it through NaUi.
        _contexto.Atualizacao.Notificacao += mensagem => Balao(mensagem);
        // The update service calls this to close the app and apply an update, so it skips the busy
        // confirmation.
        _contexto.Atualizacao.Encerrar = () => NaUi(() => Sair(perguntar: false));

        // The form is never shown, so its handle must be created here; without it, BeginInvoke
        // would throw and InvokeRequired would report false.
        CreateHandle();
        BeginInvoke(new Action(AoIniciar));
    }

    // O processo roda em segundo plano, sem tela nenhuma: a janela fica invisível para sempre.
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);

    /// <summary>
    /// Steps run in this order: initial balloon, optional browser tab, runtime download if
    /// components are missing, then the update service.
    /// </summary>
    void AoIniciar()
    {
        // For example, a restart to apply an update stays in the tray even when SegundoPlano is
        // false.
        var abrirTela = !_contexto.ReinicioAtualizacao && !_contexto.SegundoPlano;
        if (_contexto.AvisoInicial is { } aviso)
        {
            Balao(aviso.Texto, aviso.Icone);
        }

        if (abrirTela)
        {
            AbrirFront("/");
        }

        // Sem componentes ainda: o download começa já.
        if (!_contexto.Runtime.Instalado)
        {
            _contexto.Runtime.StartDownload();
        }

        _contexto.Atualizacao.Iniciar();
    }

    /// <summary>
    /// caminho is appended to the base URL, so "/parear" opens the pairing page.
    /// </summary>
    void AbrirFront(string caminho) => NavegadorServico.Abrir(_contexto.UrlLocal + caminho);

    /// <summary>
    /// The confirmation is modal on the UI thread; the firewall request runs on the thread pool so
    /// the tray stays responsive, and Balao brings the result back.
    /// </summary>
    void PedirFirewall()
    {
        if (!FirewallDialogo.Perguntar(primeiraVez: false))
        {
            return;
        }

        _ = Task.Run(() =>
        {
            var (texto, icone) = FirewallDialogo.Resultado(_contexto.Firewall.SolicitarLiberacao());
            Balao(texto, icone);
        });
    }

    /// <summary>
    /// The new value is the opposite of the state read at click time; on failure the error is
    /// logged, and the check mark is refreshed on the next menu opening.
    /// </summary>
    void AlternarInicioWindows()
    {
        try
        {
            InicioWindowsServico.Definir(!InicioWindowsServico.Ativo);
        }
        catch (Exception erro)
        {
            LogArquivo.Registrar(erro, "InicioWindows");
            Balao(Textos.Get("Bandeja_FalhaInicioWindows"), ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Can be raised from any thread, so all work, including the tooltip update, runs through NaUi.
    /// </summary>
    void AoMudarFaseRuntime(RuntimeStatus status) => NaUi(() =>
    {
        switch (status.State)
        {
            // Uma única vez quando o download começa.
            case RuntimeState.Downloading when !_avisouDownload:
                _avisouDownload = true;
                Balao(Textos.Get("Bandeja_BaixandoComponentes"), ToolTipIcon.Info);
                break;
            case RuntimeState.Ready:
                Balao(Textos.Get("Bandeja_TudoPronto"), ToolTipIcon.Info);
                break;
            case RuntimeState.Error:
                Balao(status.Message ?? Textos.Get("Bandeja_FalhaComponentes"), ToolTipIcon.Error);
                break;
        }

        // The tooltip shows a suffix only during Downloading and Extracting; every other state
        // resets it to the bare title.
        _icone.Text = status.State switch
        {
            RuntimeState.Downloading => Titulo + " — " + Textos.Get("Bandeja_IconeBaixando"),
            RuntimeState.Extracting => Titulo + " — " + Textos.Get("Bandeja_IconeInstalando"),
            _ => Titulo,
        };
    });

    /// <summary>
    /// Timeout is 5 seconds, which is 5000 ms after conversion.
    /// </summary>
    void Balao(string mensagem, ToolTipIcon icone = ToolTipIcon.Info) =>
        NaUi(() => _icone.ShowBalloonTip((int)TimeSpan.FromSeconds(5).TotalMilliseconds, Titulo, mensagem, icone));

    /// <summary>
    /// If the form is disposed or exiting, the action is dropped; otherwise it is queued without
    /// waiting when called off the UI thread, or run directly when already on it.
    /// </summary>
    void NaUi(Action acao)
    {
        if (IsDisposed || _saindo)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(acao);
        }
        else
        {
            acao();
        }
    }

    void Sair(bool perguntar)
    {
        if (_saindo)
        {
            return;
        }

        // The prompt appears only when asked for and work is in progress; No is the default
        // button, and any answer but Yes cancels the exit.
        if (perguntar && _contexto.Ocupado() &&
            MessageBox.Show(Textos.Get("Bandeja_SairProcessando"), Titulo,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        // The flag is set before the icon is hidden, so pending balloons are discarded.
        _saindo = true;
        LogArquivo.Registrar(perguntar ? "Saindo a pedido do usuário." : "Saindo para aplicar a atualização.", "Bandeja");
        _icone.Visible = false;
        Application.ExitThread();
    }

    /// <summary>
    /// Loads the embedded icon at small-icon size, or the system application icon when the resource
    /// is missing.
    /// </summary>
    static Icon CarregarIcone()
    {
        using var stream = typeof(BandejaForm).Assembly.GetManifestResourceStream("ZenleNo.Desktop.zenleno.ico");
        return stream is null ? SystemIcons.Application : new Icon(stream, SystemInformation.SmallIconSize);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches from the runtime event and removes the icon from the tray before disposing
            // it.
            _contexto.Runtime.FaseMudou -= AoMudarFaseRuntime;
            _icone.Visible = false;
            _icone.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// Init-only bundle of services and start-up settings that the tray form reads; Porta is used for
/// the firewall check and UrlLocal as the browser base URL.
/// </summary>
public sealed class ContextoApp
{
    public required RuntimeManager Runtime { get; init; }
    public required AtualizacaoServico Atualizacao { get; init; }
    public required FirewallServico Firewall { get; init; }
    public required int Porta { get; init; }
    public required string UrlLocal { get; init; }

    /// <summary>Aviso exibido em balão logo ao iniciar.</summary>
    public (string Texto, ToolTipIcon Icone)? AvisoInicial { get; init; }

    /// <summary>Iniciado para aplicar uma atualização: não levanta a tela na hora.</summary>
    public bool ReinicioAtualizacao { get; init; }

    /// <summary>Iniciado em segundo plano: fica só na bandeja.</summary>
    public bool SegundoPlano { get; init; }

    /// <summary>Há processamento em andamento?</summary>
    public required Func<bool> Ocupado { get; init; }
}
