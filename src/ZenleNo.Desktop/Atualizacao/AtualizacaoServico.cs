/*
 * Keeps the installed program current through Velopack, driven by a periodic timer and by user
 * requests. Each request goes through VerificarAsync, which allows one check at a time, queries
 * the feed under a time limit and downloads under its own deadline. The downloaded release is kept
 * in _baixada and handed to TentarAplicar, which waits while Ocupado reports work. Aplicar then
 * records the attempt, schedules the external apply and shuts the process down. _status, _baixada,
 * _aplicando and _adiamento are shared under _trava, and Iniciar confirms the previous attempt
 * before starting the timer.
 */
using ZenleNo.Desktop.Servico;
using ZenleNo.Server;
using ZenleNo.Server.App;
using ZenleNo.Server.Recursos;
using Velopack;
using Velopack.Exceptions;
using Timer = System.Threading.Timer;

namespace ZenleNo.Desktop.Atualizacao;

/// <summary>
/// Atualização automática do programa, via Velopack. O estado é exposto ao painel por
/// <see cref="IUpdateStatusProvider"/>.
/// </summary>
public sealed class AtualizacaoServico : IUpdateStatusProvider, IDisposable
{
    /// <summary>
    /// Source tag for every log entry written here; LimpezaAtualizacaoServico reuses it so cleanup
    /// entries are grouped with the update log.
    /// </summary>
    internal const string Origem = "AutoAtualizacao";

    /// <summary>Argumento que o processo reiniciado recebe depois de uma atualização.</summary>
    public const string ArgumentoReinicio = "--reinicio-atualizacao";

    /// <summary>Prazo máximo da consulta ao feed: sem ele, uma rede presa manteria a verificação parada.</summary>
    internal static TimeSpan PrazoVerificacao = TimeSpan.FromSeconds(30);

    /// <summary>Prazo do download inteiro.</summary>
    internal static TimeSpan PrazoDownload = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Period of the automatic check; the first automatic check runs 5 seconds after Iniciar.
    /// </summary>
    internal static TimeSpan Intervalo = TimeSpan.FromHours(6);

    /// <summary>
    /// Both the first delay and the repeat period of the deferral timer, so a busy panel is polled
    /// every 30 seconds until it is idle.
    /// </summary>
    internal static TimeSpan IntervaloAdiamento = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Lazy creates the package only on first use; if the factory throws, Lazy caches the
    /// exception, so SeguroInstalado keeps returning false afterwards.
    /// </summary>
    private readonly Lazy<IPacoteAtualizacao> _pacote;
    private readonly AtualizacaoTentativaServico _tentativas;
    /// <summary>
    /// Count 1 used as a non-blocking gate: a check that cannot take it returns at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _emAndamento = new(1, 1);
    /// <summary>
    /// Guards _status, _baixada, _aplicando and _adiamento together, so the checks on them and the
    /// changes to them do not interleave.
    /// </summary>
    private readonly object _trava = new();

    private UpdateStatus _status;
    /// <summary>
    /// Set only after a complete download and never cleared, so later checks skip the feed and go
    /// straight to applying.
    /// </summary>
    private UpdateInfo? _baixada;
    private Timer? _periodico;
    private Timer? _adiamento;
    /// <summary>
    /// True from the moment an apply is committed; it is reset only when scheduling fails, and it
    /// blocks new checks and a second apply.
    /// </summary>
    private bool _aplicando;

    /// <summary>
    /// A atualização só reinicia o processo quando o painel está ocioso. Reiniciar no meio de um processamento
    /// perderia o trabalho.
    /// </summary>
    public Func<bool> Ocupado { get; set; } = () => false;

    /// <summary>
    /// fabricaPacote lets a different IPacoteAtualizacao be supplied; status starts Idle with the
    /// default version until Iniciar reads the real one.
    /// </summary>
    public AtualizacaoServico(string urlFeed, string diretorioDados, Func<string, IPacoteAtualizacao>? fabricaPacote = null)
    {
        UrlFeed = urlFeed;
        _pacote = new Lazy<IPacoteAtualizacao>(() => (fabricaPacote ?? (feed => new PacoteAtualizacaoVelopack(feed)))(urlFeed));
        _tentativas = new AtualizacaoTentativaServico(diretorioDados);
        _status = new UpdateStatus(UpdateState.Idle, ServerOptions.DefaultVersion);
    }

    public string UrlFeed { get; }

    /// <summary>
    /// Desligamento gracioso do processo depois de agendar a atualização. Sem ele, o processo sai direto.
    /// </summary>
    public Action? Encerrar { get; set; }

    /// <summary>Mensagens para o usuário sobre o andamento das verificações.</summary>
    public event Action<string>? Notificacao;

    /// <summary>Só há o que fazer quando o programa roda de uma instalação Velopack (o caminho produtivo).</summary>
    public bool Habilitado => SeguroInstalado();

    public UpdateStatus GetStatus()
    {
        lock (_trava) return _status;
    }

    public void Iniciar()
    {
        // Reading Habilitado creates the package through the Lazy.
        if (!Habilitado)
        {
            Definir(new UpdateStatus(UpdateState.NotSupported, ServerOptions.DefaultVersion, Message: Textos.Get("Atualizacao_SoInstalada")));
            LogArquivo.Registrar("Fora de uma instalação Velopack: atualização automática desligada.", Origem);
            return;
        }

        var pacote = _pacote.Value;
        Definir(new UpdateStatus(UpdateState.Idle, pacote.VersaoAtual));

        // Confirma se a versão que estava indo ao ar funcionou.
        _tentativas.ConfirmarAplicacao(pacote.VersaoAtual);

        // Runs before any check is scheduled, so old extractions are removed while no download of
        // ours is in progress.
        LimpezaAtualizacaoServico.Limpar(pacote.DiretorioPacotes);

        // The returned task is discarded; exceptions are still handled inside VerificarAsync.
        _periodico = new Timer(_ => _ = VerificarAsync(forcar: false, usuario: false), null, TimeSpan.FromSeconds(5), Intervalo);
    }

    /// <summary>
    /// forcar true lets a manual check download a version that is suspended after repeated failed
    /// attempts.
    /// </summary>
    public void CheckNow() => _ = VerificarAsync(forcar: true, usuario: true);

    public void ApplyNow()
    {
        bool jaBaixada;
        lock (_trava)
        {
            jaBaixada = _baixada is not null;
        }

        // With a release already downloaded, the feed is skipped and only the apply is retried.
        if (jaBaixada)
        {
            TentarAplicar(usuario: true);
            return;
        }

        CheckNow();
    }

    /// <summary>
    /// Uma verificação por vez: o timer periódico e os pedidos do usuário não se acumulam.
    /// </summary>
    public async Task VerificarAsync(bool forcar, bool usuario)
    {
        if (!Habilitado)
        {
            if (usuario)
            {
                Notificar(Textos.Get("Atualizacao_SoInstaladaAviso"));
            }

            return;
        }

        // WaitAsync(0) returns false immediately when another check holds the gate.
        if (!await _emAndamento.WaitAsync(0).ConfigureAwait(false))
        {
            if (usuario)
            {
                Notificar(Textos.Get("Atualizacao_JaVerificando"));
            }

            return;
        }

        try
        {
            await ExecutarAsync(forcar, usuario).ConfigureAwait(false);
        }
        catch (AcquireLockFailedException)
        {
            // Outra instância já está atualizando a instalação: não é erro, tenta de novo adiante.
            LogArquivo.Registrar("Verificação ignorada: outro processo está atualizando a instalação.", Origem);
            // Back to Idle, keeping the versions already in the status, so the next periodic tick
            // tries again.
            Definir(GetStatus() with { State = UpdateState.Idle, Message = null, Percent = null });
            if (usuario)
            {
                Notificar(Textos.Get("Atualizacao_OutraEmAndamento"));
            }
        }
        catch (Exception excecao)
        {
            LogArquivo.Registrar(excecao, Origem);
            Definir(GetStatus() with { State = UpdateState.Error, Percent = null, Message = Textos.Format("Atualizacao_FalhaAtualizar", excecao.Message) });
            if (usuario)
            {
                Notificar(Textos.Format("Atualizacao_FalhaAtualizar", excecao.Message));
            }
        }
        finally
        {
            // Released on every path, including the timeout returns inside ExecutarAsync.
            _emAndamento.Release();
        }
    }

    private async Task ExecutarAsync(bool forcar, bool usuario)
    {
        bool jaBaixada;
        lock (_trava)
        {
            // An apply is already under way; checking or downloading now would be pointless.
            if (_aplicando)
            {
                return;
            }

            jaBaixada = _baixada is not null;
        }

        if (jaBaixada)
        {
            TentarAplicar(usuario);
            return;
        }

        var pacote = _pacote.Value;

        LogArquivo.Registrar($"Verificando atualizações em {UrlFeed} (versão atual {pacote.VersaoAtual}).", Origem);
        Definir(new UpdateStatus(UpdateState.Checking, pacote.VersaoAtual, Message: Textos.Get("Atualizacao_Verificando")));

        var consulta = pacote.VerificarAsync();
        // The feed query takes no token, so on timeout it keeps running unobserved, while the gate
        // is released for the next check.
        if (await Task.WhenAny(consulta, Task.Delay(PrazoVerificacao)).ConfigureAwait(false) != consulta)
        {
            LogArquivo.Registrar($"A consulta ao feed não respondeu em {PrazoVerificacao.TotalSeconds:0}s.", Origem);
            Definir(new UpdateStatus(UpdateState.Error, pacote.VersaoAtual, Message: Textos.Get("Atualizacao_SemResposta")));
            if (usuario)
            {
                Notificar(Textos.Get("Atualizacao_SemResposta"));
            }

            return;
        }

        // Already completed here; awaiting it only unwraps the result or rethrows its exception.
        var atualizacao = await consulta.ConfigureAwait(false);

        if (atualizacao is null)
        {
            LogArquivo.Registrar("Nenhuma atualização disponível.", Origem);
            Definir(new UpdateStatus(UpdateState.UpToDate, pacote.VersaoAtual, Message: Textos.Get("Atualizacao_JaRecente")));
            if (usuario)
            {
                Notificar(Textos.Get("Atualizacao_JaAtualizado"));
            }

            return;
        }

        var versao = atualizacao.TargetFullRelease.Version.ToString();

        // Example: a version recorded with 3 attempts makes Suspenso true, so automatic checks
        // stop with Error status until a forced check.
        if (!forcar && _tentativas.Suspenso(versao))
        {
            var motivo = Textos.Format("Atualizacao_Suspensa", versao, _tentativas.TentativasDe(versao));
            LogArquivo.Registrar(motivo, Origem);
            Definir(new UpdateStatus(UpdateState.Error, pacote.VersaoAtual, versao, Message: motivo));
            return;
        }

        LogArquivo.Registrar($"Nova versão encontrada: {versao}. Baixando.", Origem);
        Definir(new UpdateStatus(UpdateState.Downloading, pacote.VersaoAtual, versao, 0, Textos.Format("Atualizacao_BaixandoVersao", versao)));
        if (usuario)
        {
            Notificar(Textos.Format("Atualizacao_BaixandoVersao", versao));
        }

        // The deadline cancels the token on its own; using disposes the source on every exit.
        using var prazo = new CancellationTokenSource(PrazoDownload);
        try
        {
            // Each progress report p replaces the whole status with the percent and a matching
            // message.
            await pacote.BaixarAsync(atualizacao, p =>
                Definir(new UpdateStatus(UpdateState.Downloading, pacote.VersaoAtual, versao, p, Textos.Format("Atualizacao_BaixandoVersaoPct", versao, p))),
                prazo.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (prazo.IsCancellationRequested)
        {
            // Cancelado pelo prazo do download.
            LogArquivo.Registrar($"O download da versão {versao} não terminou em {PrazoDownload.TotalMinutes:0} min. Cancelado.", Origem);
            // Only the deadline lands here; any other cancellation or failure goes to the catch in
            // VerificarAsync.
            Definir(new UpdateStatus(UpdateState.Error, pacote.VersaoAtual, versao, Message: Textos.Get("Atualizacao_DemorouDemais")));
            return;
        }

        LogArquivo.Registrar($"Download da versão {versao} concluído.", Origem);

        lock (_trava)
        {
            // Stored under the lock because ApplyNow and TentarAplicar read it from other threads.
            _baixada = atualizacao;
        }

        // Percent is set to 100 explicitly, because the last progress report may have been lower.
        Definir(new UpdateStatus(UpdateState.ReadyToApply, pacote.VersaoAtual, versao, 100, Textos.Format("Atualizacao_Pronta", versao)));
        TentarAplicar(usuario);
    }

    /// <summary>
    /// Aplica a atualização baixada quando não há trabalho em andamento. Enquanto houver, tenta de novo a cada
    /// <see cref="IntervaloAdiamento"/>.
    /// </summary>
    internal void TentarAplicar(bool usuario)
    {
        UpdateInfo atualizacao;
        lock (_trava)
        {
            // Makes extra calls harmless: the deferral timer or a new check does nothing once an
            // apply has started.
            if (_baixada is null || _aplicando)
            {
                return;
            }

            atualizacao = _baixada;

            // Ocupado is called while holding the lock, so it must not call back into this
            // service.
            if (Ocupado())
            {
                var versao = atualizacao.TargetFullRelease.Version.ToString();
                // Updated in place under the lock already held, keeping the current version and
                // marking the release as waiting.
                _status = _status with { State = UpdateState.ReadyToApply, AvailableVersion = versao, Message = Textos.Format("Atualizacao_Adiada", versao) };

                // Only the first deferral creates the timer, logs and notifies; later ticks while
                // still busy just return.
                if (_adiamento is null)
                {
                    LogArquivo.Registrar($"Aplicação da versão {versao} adiada: há música em processamento.", Origem);
                    _adiamento = new Timer(_ => TentarAplicar(usuario: false), null, IntervaloAdiamento, IntervaloAdiamento);
                    if (usuario)
                    {
                        Notificar(Textos.Format("Atualizacao_Adiada", versao));
                    }
                }

                return;
            }

            // Marking the apply and dropping the timer in the same lock means a timer tick that is
            // already running sees _aplicando and returns.
            _aplicando = true;
            _adiamento?.Dispose();
            _adiamento = null;
        }

        // Called outside the lock, because it can end by shutting the process down.
        Aplicar(atualizacao);
    }

    private void Aplicar(UpdateInfo atualizacao)
    {
        var pacote = _pacote.Value;
        var versao = atualizacao.TargetFullRelease.Version.ToString();

        try
        {
            LogArquivo.Registrar($"Aplicando a versão {versao} e reiniciando.", Origem);
            Definir(new UpdateStatus(UpdateState.Applying, pacote.VersaoAtual, versao, Message: Textos.Get("Atualizacao_Instalando")));

            // Recorded before scheduling, so a version that never starts still counts;
            // ConfirmarAplicacao on the next start clears it if the new version is running.
            _tentativas.RegistrarTentativa(versao, pacote.VersaoAtual);

            // Isto SOMENTE agenda: o Update.exe espera o processo atual sair para copiar os arquivos.
            pacote.AgendarAplicacao(atualizacao, new[] { ArgumentoReinicio });
        }
        catch (Exception excecao)
        {
            LogArquivo.Registrar(excecao, Origem);
            lock (_trava)
            {
                // Reset so the kept _baixada can be tried again by the next check.
                _aplicando = false;
            }

            Definir(new UpdateStatus(UpdateState.Error, pacote.VersaoAtual, versao, Message: Textos.Format("Atualizacao_FalhaInstalar", excecao.Message)));
            return;
        }

        // Reached only after a successful schedule; the process must exit so the updater can
        // replace the files.
        EncerramentoServico.EncerrarComWatchdog(Encerrar, Origem);
    }

    private bool SeguroInstalado()
    {
        try
        {
            // Any failure, from the factory or from Instalado, is treated as not installed rather
            // than thrown to callers.
            return _pacote.Value.Instalado;
        }
        catch (Exception excecao)
        {
            LogArquivo.Registrar(excecao, Origem);
            return false;
        }
    }

    private void Definir(UpdateStatus status)
    {
        lock (_trava)
        {
            _status = status;
        }
    }

    private void Notificar(string mensagem)
    {
        try
        {
            // A failing handler is logged, so it cannot abort a check.
            Notificacao?.Invoke(mensagem);
        }
        catch (Exception excecao)
        {
            LogArquivo.Registrar(excecao, Origem);
        }
    }

    public void Dispose()
    {
        _periodico?.Dispose();
        lock (_trava)
        {
            // Disposed under the lock because TentarAplicar creates and replaces this timer under
            // the same lock.
            _adiamento?.Dispose();
        }
    }
}
