/*
 * Starts the desktop app. Configuration, logging and culture are set up first, then Velopack hooks
 * run, whose uninstall callback removes the firewall and Windows-startup entries, and global
 * exception handlers are installed. A single-instance lock decides whether this process continues
 * or just points the browser at the running one. The surviving process may ask about firewall
 * access, then builds the runtime and update services and starts the web server on the first
 * usable candidate port with those services injected. The tray form then runs until exit, and the
 * server is stopped afterwards; the exit code is 1 only when the server fails to start.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Velopack;
using ZenleNo.Desktop.Apresentacao;
using ZenleNo.Desktop.Atualizacao;
using ZenleNo.Desktop.Runtime;
using ZenleNo.Desktop.Servico;
using ZenleNo.Server;
using ZenleNo.Server.App;
using ZenleNo.Server.Python;
using ZenleNo.Server.Recursos;

namespace ZenleNo.Desktop;

internal static class Program
{
    private const string Titulo = "VALVAFEN Decompose";

    [STAThread]
    private static int Main(string[] args)
    {
        // Configuration is loaded before anything else because its data directory decides where
        // the log file goes.
        var configuracao = Configuracao.Carregar();
        LogArquivo.Configurar(configuracao.DiretorioDados);
        var cultura = Idiomas.Aplicar(configuracao.Idioma);
        // Velopack trata instalação, remoção e atualização antes de qualquer outro passo.
        VelopackApp.Build()
            .SetLogger(new VelopackLogServico())
            .OnBeforeUninstallFastCallback(_ =>
            {
                FirewallServico.RemoverNaDesinstalacao();
                InicioWindowsServico.Remover();
            })
            .Run();
        // The directory is created before it becomes the current directory, since assigning a
        // nonexistent path to CurrentDirectory throws.
        Directory.CreateDirectory(configuracao.DiretorioDados);
        // O diretório de trabalho passa a ser o diretório de dados.
        System.Environment.CurrentDirectory = configuracao.DiretorioDados;
        RegistrarTratamentoGlobalDeExcecoes();
        // Both flags may appear anywhere in args and are matched case-insensitively.
        var reinicioAtualizacao = args.Any(a => a.Equals(AtualizacaoServico.ArgumentoReinicio, StringComparison.OrdinalIgnoreCase));
        var segundoPlano = args.Any(a => a.Equals(InicioWindowsServico.ArgumentoSegundoPlano, StringComparison.OrdinalIgnoreCase));

        var portas = new PortaLocalServico(configuracao.DiretorioDados);
        // Instância única antes de subir o servidor web.
        using var instancia = new InstanciaUnicaServico();
        // Every failed acquisition exits with 0. A post-update restart only logs, a background
        // start does nothing, and a normal second launch opens the browser on the stored port.
        if (!instancia.Adquirir(reinicioAtualizacao))
        {
            if (reinicioAtualizacao)
            {
                LogArquivo.Registrar(
                    "Reinício pós-atualização abortado: a instância anterior ainda está ativa.",
                    "InstanciaUnica");
            }
            else if (!segundoPlano)
            {
                // Segundo lançamento: abre o painel da instância já rodando.
                NavegadorServico.Abrir($"http://localhost:{portas.Obter()}");
            }
            return 0;
        }
        LogArquivo.Registrar($"Iniciando {Titulo} {ServerOptions.DefaultVersion} (args: {string.Join(' ', args)}; dados: {configuracao.DiretorioDados}).", "Arranque");
        InicioWindowsServico.Reconciliar();
        ApplicationConfiguration.Initialize();
        var firewall = new FirewallServico(configuracao.DiretorioDados);
        (string Texto, ToolTipIcon Icone)? avisoInicial = null;
        // The firewall prompt appears only on an interactive launch: not on update restarts or
        // background starts, not after a previous refusal, and not when the port is already
        // allowed.
        if (!reinicioAtualizacao && !segundoPlano && firewall is { Recusado: false } && !FirewallServico.AcessoLiberado(portas.Obter()))
        {
            if (FirewallDialogo.Perguntar(primeiraVez: true))
            {
                // The outcome is kept as tooltip text and icon and handed to the tray form as its
                // first notice.
                avisoInicial = FirewallDialogo.Resultado(firewall.SolicitarLiberacao());
            }
            else
            {
                firewall.MarcarRecusado();
            }
        }

        // Both services are disposed at the end of Main, after the finally block has stopped the
        // server that holds them as singletons.
        using var runtime = new RuntimeManager(configuracao.DiretorioDados, configuracao.UrlManifesto, null, RuntimeManager.VersaoExigida);
        using var atualizacao = new AtualizacaoServico(configuracao.UrlFeed, configuracao.DiretorioDados);
        var options = new ServerOptions
        {
            DataDirectory = configuracao.DiretorioDados,
            RuntimePath = runtime.DiretorioVersao,
            PythonPathExtra = Path.Combine(AppContext.BaseDirectory, "python"),
            EnvironmentName = "Production",
            Culture = cultura.Name
        };
        // The delegate runs once per attempted port, because a fresh builder is created for each
        // attempt.
        var app = IniciarServidor(options, portas, builder =>
        {
            // Só o provedor que grava no log do usuário.
            builder.Logging.ClearProviders();
            builder.Logging.AddProvider(new LogArquivoProvider());
            // The same runtime object is registered as itself and as IRuntimeStatusProvider, so
            // both resolve to one instance.
            builder.Services.AddSingleton(runtime);
            builder.Services.AddSingleton<IRuntimeStatusProvider>(runtime);
            builder.Services.AddSingleton<IUpdateStatusProvider>(atualizacao);
            // Replace swaps out the IPythonRunner registration already present in the server
            // builder instead of adding a second one.
            builder.Services.Replace(ServiceDescriptor.Singleton<IPythonRunner, RuntimePythonRunner>());
        });
        // A null result means either no candidate port worked or a non-IO failure occurred.
        if (app is null)
        {
            // Sem mensagem no reinício pós-atualização.
            if (!reinicioAtualizacao)
            {
                MessageBox.Show(Textos.Format("Programa_FalhaAoIniciar",
                        PortaLocalServico.PortaPadrao, PortaLocalServico.PortaMaxima, LogArquivo.Diretorio),
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }

        var fila = app.Services.GetRequiredService<ZenleNo.Server.Jobs.JobQueue>();
        // The busy check reads the job queue each time it is invoked, not once here.
        atualizacao.Ocupado = () => fila.IsBusy;
        try
        {
            // Application.Run blocks until the tray form ends. The finally block stops the server
            // even if an exception escapes the message loop.
            Application.Run(new BandejaForm(new ContextoApp
            {
                Runtime = runtime,
                Atualizacao = atualizacao,
                Firewall = firewall,
                Porta = options.Port,
                UrlLocal = options.LocalUrl,
                AvisoInicial = avisoInicial,
                ReinicioAtualizacao = reinicioAtualizacao,
                SegundoPlano = segundoPlano,
                Ocupado = () => fila.IsBusy
            }));
        }
        finally
        {
            PararServidor(app);
        }
        LogArquivo.Registrar("Encerrado.", "Arranque");
        return 0;
    }

    /// <summary>
    /// Tenta as portas candidatas em ordem e sobe o servidor na primeira livre.
    /// Falha de E/S ao abrir a porta passa para a próxima; qualquer outra falha aborta.
    /// </summary>
    private static WebApplication? IniciarServidor(
        ServerOptions options, PortaLocalServico portas, Action<WebApplicationBuilder> configurar)
    {
        // total measures time across all port probes, and montagem measures build and start for a
        // single attempt.
        var total = Stopwatch.StartNew();
        foreach (var porta in portas.Candidatas())
        {
            if (!PortaLivre(porta))
            {
                LogArquivo.Registrar($"Porta {porta} ocupada; tentando a próxima.", "Arranque");
                continue;
            }
            LogArquivo.Registrar($"Porta {porta} livre (sondagem {total.Elapsed.TotalSeconds:0.0}s).", "Arranque");
            // The port is written to the shared options before the builder is created. Main later
            // reads options.Port and LocalUrl from it.
            options.Port = porta;
            var montagem = Stopwatch.StartNew();
            WebApplication? app = null;
            try
            {
                var builder = ServerHost.CreateBuilder(options);
                configurar(builder);
                app = ServerHost.Build(builder);
                var montado = montagem.Elapsed;
                // An IOException from binding here sends the loop on to the next candidate.
                app.StartAsync().GetAwaiter().GetResult();
                // The port is recorded only after a successful start, so the stored value is one
                // that actually listened.
                portas.RegistrarEfetiva(porta);
                LogArquivo.Registrar(
                    $"Servidor no ar em {options.ListenUrl} (montagem {montado.TotalSeconds:0.0}s, " +
                    $"total {montagem.Elapsed.TotalSeconds:0.0}s; runtime: {options.RuntimePath}).",
                    "Arranque");
                return app;
            }
            catch (IOException exceção)
            {
                LogArquivo.Registrar($"Falha ao abrir a porta {porta}: {exceção.Message}", "Arranque");
                // app is still null if Build failed; Descartar tolerates null.
                Descartar(app);
            }
            catch (Exception exceção)
            {
                LogArquivo.Registrar(exceção, "Arranque");
                Descartar(app);
                // Any non-IO failure stops the search instead of trying further ports.
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Sonda a porta com escuta exclusiva em IPv4 e IPv6.
    /// </summary>
    private static bool PortaLivre(int porta)
    {
        // A port counts as free only if neither family reports it busy. For example, a port free
        // on IPv4 but in use on IPv6 returns false.
        foreach (var endereco in new[] { IPAddress.Any, IPAddress.IPv6Any })
        {
            try
            {
                // Exclusive use makes the bind fail rather than share the port with another
                // socket.
                var ouvinte = new TcpListener(endereco, porta) { ExclusiveAddressUse = true };
                ouvinte.Start();
                ouvinte.Stop();
            }
            catch (SocketException exceção) when (exceção.SocketErrorCode
                is SocketError.AccessDenied or SocketError.AddressAlreadyInUse)
            {
                // Porta ocupada ou reservada.
                return false;
            }
            // Família indisponível na máquina (IPv6 desabilitado): segue o curso.
            catch (SocketException)
            {
            }
        }
        // Reached when no probe hit AccessDenied or AddressAlreadyInUse; other socket errors are
        // ignored.
        return true;
    }

    private static void PararServidor(WebApplication app)
    {
        try
        {
            // Graceful stop is limited to 5 seconds. On timeout or error the failure is logged and
            // disposal still runs.
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            app.StopAsync(limite.Token).GetAwaiter().GetResult();
        }
        catch (Exception exceção)
        {
            LogArquivo.Registrar(exceção, "Encerramento");
        }
        Descartar(app);
    }

    private static void Descartar(WebApplication? app)
    {
        try
        {
            // Disposal is awaited synchronously. Errors are logged, not rethrown, so shutdown and
            // the failed-port loop continue.
            app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch (Exception exceção)
        {
            LogArquivo.Registrar(exceção, "Encerramento");
        }
    }

    private static void RegistrarTratamentoGlobalDeExcecoes()
    {
        // This must run before any form or control is created, which is why it is called before
        // ApplicationConfiguration.Initialize and the tray form.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            LogArquivo.Registrar(e.Exception, "ThreadException");
            MessageBox.Show(e.Exception.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // This handler can only log. A non-Exception object becomes null here.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogArquivo.Registrar(e.ExceptionObject as Exception, "UnhandledException");
        // Exceções de tarefas não observadas vão pro log e não derrubam o processo.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogArquivo.Registrar(e.Exception, "UnobservedTaskException");
            e.SetObserved();
        };
    }
}
