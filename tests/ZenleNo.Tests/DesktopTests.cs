/*
 * Tests of the desktop's services that run without Windows. RuntimeManager downloads from an
 * in-memory HttpMessageHandler. AtualizacaoServico works against a fake update package. The port,
 * configuration, single-instance, JSON-state and firewall helpers are called directly. The
 * constructor points the log at a fresh temporary directory and sets the static knobs: short retry
 * waits, a no-op watchdog and process exit, and a short postponement interval. Dispose restores
 * the firewall reader and deletes the directory. These knobs are static, so the tests live in one
 * class, which xUnit runs one test at a time.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;
using ZenleNo.Desktop.Atualizacao;
using ZenleNo.Desktop.Runtime;
using ZenleNo.Desktop.Servico;
using ZenleNo.Server;
using ZenleNo.Server.App;
using ZenleNo.Server.Python;
using ZenleNo.Server.Recursos;

namespace ZenleNo.Tests;

/// <summary>The desktop's services, without Windows: one class, so their static knobs are never shared by two tests at once.</summary>
public class DesktopTests : IDisposable
{
    /// <summary>
    /// The zip URL in the manifest is relative ("pacote/runtime.zip"). Resolved against this
    /// address it gives the absolute URL that the fake server asserts.
    /// </summary>
    private const string Manifesto = "https://componentes.test/runtime.json";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty data directory.
    /// </summary>
    private readonly string _dados = Directory.CreateTempSubdirectory("zenleno-desktop-").FullName;

    public DesktopTests()
    {
        LogArquivo.Configurar(_dados);
        // A single 20 ms wait, which the retry loop reuses for every retry, keeps the retry tests
        // fast. One test replaces it with a ten-minute wait.
        RuntimeManager.Esperas = [TimeSpan.FromMilliseconds(20)];
        // The watchdog and process exit become no-ops so that shutdown paths can't end the test
        // host.
        EncerramentoServico.AgendarWatchdog = (_, _) => { };
        EncerramentoServico.SairDoProcesso = () => { };
        AtualizacaoServico.IntervaloAdiamento = TimeSpan.FromMilliseconds(50);
    }

    public void Dispose()
    {
        // The firewall test swaps in its own rule reader. Resetting it to an empty list keeps that
        // reader from leaking into later tests.
        FirewallServico.LerRegras = () => [];
        Directory.Delete(_dados, recursive: true);
    }

    // ---------- Runtime ----------

    private static byte[] Zip()
    {
        // The runtime package is kept small: a python.exe entry and a valvafen_worker package with
        // __init__.py, which the install test looks for after extraction.
        using var memoria = new MemoryStream();
        // The inner using disposes the archive before ToArray. Disposing writes the zip's central
        // directory, and without it the bytes would not form a readable zip.
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create))
        {
            using (var python = new StreamWriter(zip.CreateEntry("python.exe").Open())) python.Write("#!/bin/sh\n");
            zip.CreateEntry("valvafen_worker/");
            using var worker = new StreamWriter(zip.CreateEntry("valvafen_worker/__init__.py").Open());
            worker.Write("# worker\n");
        }
        return memoria.ToArray();
    }

    /// <summary>Serves the manifest and the zip; <see cref="Falhas"/> answers the next calls with a network error.</summary>
    private sealed class Servidor(byte[] zip, string? versao = "1.0.0", string? sha = null) : HttpMessageHandler
    {
        /// <summary>
        /// Falhas is the number of upcoming requests that fail with a network error. Every request
        /// decrements it and fails while the result is ≥ 0. Falhas = 2 gives 1 (fail), then 0
        /// (fail), then -1 (pass). The default 0 lets the first request through.
        /// </summary>
        public int Falhas;
        public int Downloads;
        /// <summary>
        /// The Range header of each zip request is recorded (null when none was sent), so the
        /// resume test can see where the download restarted.
        /// </summary>
        public readonly List<RangeHeaderValue?> Ranges = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken cancelamento)
        {
            if (Interlocked.Decrement(ref Falhas) >= 0) throw new HttpRequestException("sem rede");
            if (pedido.RequestUri!.AbsolutePath.EndsWith(".json"))
            {
                // The manifest carries the version, the relative zip URL, the size and the
                // SHA-256. The hash is the zip's own hex digest unless a test gives another value.
                var json = $"{{\"version\":\"{versao}\",\"url\":\"pacote/runtime.zip\",\"sha256\":\"{sha ?? Convert.ToHexString(SHA256.HashData(zip))}\",\"size\":{zip.Length}}}";
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
            }
            Assert.Equal("https://componentes.test/pacote/runtime.zip", pedido.RequestUri.ToString());
            Downloads++;
            Ranges.Add(pedido.Headers.Range);
            // The server honours the start of the Range: with 100 bytes already on disk it answers
            // 206 with zip[100..], and with no Range it answers 200 with the whole zip.
            var inicio = (int)(pedido.Headers.Range?.Ranges.First().From ?? 0);
            return Task.FromResult(new HttpResponseMessage(inicio > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(zip[inicio..]),
            });
        }
    }

    /// <summary>
    /// The download starts, and the test waits up to 30 s for the retry loop to end. If it takes
    /// longer, WaitAsync throws TimeoutException and the test fails.
    /// </summary>
    private async Task<RuntimeStatus> BaixarAsync(RuntimeManager runtime)
    {
        runtime.StartDownload();
        await runtime.Tarefa!.WaitAsync(TimeSpan.FromSeconds(30));
        return runtime.GetStatus();
    }

    [Fact]
    public async Task Runtime_baixa_confere_extrai_e_o_runner_passa_a_usar()
    {
        using var runtime = new RuntimeManager(_dados, Manifesto, new Servidor(Zip()));
        var options = new ServerOptions { DataDirectory = _dados, RuntimePath = runtime.DiretorioVersao };
        using var runner = new RuntimePythonRunner(options, NullLogger<PythonRunner>.Instance, runtime);
        string? pronto = null;
        runtime.RuntimePronto += d => pronto = d;
        // Before any download the status says NotInstalled, with the download button enabled, and
        // the runner reports no runtime.
        Assert.Equal(new RuntimeStatus(RuntimeState.NotInstalled, CanDownload: true), runtime.GetStatus());
        Assert.False(runner.IsRuntimeAvailable);

        var status = await BaixarAsync(runtime);

        Assert.Equal(RuntimeState.Ready, status.State);
        Assert.True(runtime.Instalado);
        // The marker file in the version directory holds the installed version. It is written
        // after extraction.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(runtime.DiretorioVersao, RuntimeManager.MarcadorInstalado)));
        Assert.True(File.Exists(Path.Combine(runtime.DiretorioVersao, "valvafen_worker", "__init__.py")));
        // RuntimePronto passes the version directory to its subscribers, and the runner built over
        // this manager reports the runtime as available.
        Assert.Equal(runtime.DiretorioVersao, pronto);
        Assert.True(runner.IsRuntimeAvailable);
        Assert.Equal(runtime.DiretorioVersao, options.RuntimePath);
        // Afterwards the runtimes directory holds only the version directory: no zip and no
        // partial file are left.
        Assert.Equal([runtime.DiretorioVersao], Directory.GetFileSystemEntries(runtime.DiretorioRuntimes));
    }

    [Fact]
    public async Task Runtime_retoma_o_download_parcial_com_range()
    {
        var zip = Zip();
        var servidor = new Servidor(zip);
        using var runtime = new RuntimeManager(_dados, Manifesto, servidor);
        Directory.CreateDirectory(runtime.DiretorioRuntimes);
        // A 100-byte file named "<version>.zip.partial" stands for an interrupted download. The
        // only zip request must then ask for bytes from 100 onward.
        File.WriteAllBytes(Path.Combine(runtime.DiretorioRuntimes, "1.0.0.zip.partial"), zip[..100]);

        Assert.Equal(RuntimeState.Ready, (await BaixarAsync(runtime)).State);
        Assert.Equal(100, Assert.Single(servidor.Ranges)!.Ranges.First().From);
    }

    [Fact]
    public async Task Runtime_para_na_segunda_falha_de_integridade()
    {
        // Every download in this test is expected to fail the integrity check. ExecutarAsync
        // counts these failures and stops at LimiteFalhasIntegridade, so the server sees exactly
        // that many zip requests.
        var servidor = new Servidor(Zip(), sha: new string('0', 64));
        using var runtime = new RuntimeManager(_dados, Manifesto, servidor);
        var fases = new List<RuntimeStatus>();
        runtime.FaseMudou += fases.Add;

        var status = await BaixarAsync(runtime);

        Assert.Equal(RuntimeManager.LimiteFalhasIntegridade, servidor.Downloads);
        Assert.Equal(RuntimeState.Error, status.State);
        Assert.True(status.CanDownload);
        Assert.Contains("SHA-256", status.Message);
        // The partial file is deleted after an integrity failure, so a later attempt starts over
        // instead of resuming bad bytes.
        Assert.False(File.Exists(Path.Combine(runtime.DiretorioRuntimes, "1.0.0.zip.partial")));
        // The retry status shown between attempts starts with the same error summary as the final
        // Error status.
        Assert.Contains(fases, f => f.State == RuntimeState.Error && f.Message!.StartsWith(status.Message!));
    }

    [Fact]
    public async Task Runtime_para_com_a_mensagem_nos_erros_permanentes()
    {
        // A manifest version that differs from the expected 1.0.0 is a permanent error. The loop
        // stops before any zip request and leaves the download button enabled.
        var versaoErrada = new Servidor(Zip(), versao: "2.0.0");
        using (var runtime = new RuntimeManager(_dados, Manifesto, versaoErrada))
        {
            var status = await BaixarAsync(runtime);
            Assert.Equal(new RuntimeStatus(RuntimeState.Error, Message: Textos.Format("Runtime_VersaoErrada", "2.0.0", "1.0.0"), CanDownload: true), status);
            Assert.Equal(0, versaoErrada.Downloads);
        }

        // A blank sha in the manifest gives the "manifest incomplete" message.
        using var incompleto = new RuntimeManager(_dados, Manifesto, new Servidor(Zip(), sha: " "));
        Assert.Equal(Textos.Get("Runtime_ManifestoIncompleto"), (await BaixarAsync(incompleto)).Message);
    }

    [Fact]
    public async Task Runtime_tenta_de_novo_depois_de_falha_de_rede()
    {
        // The first two requests fail as network errors and the third succeeds. Each failure posts
        // one retry status, with the 20 ms wait shown as "0 s".
        using var runtime = new RuntimeManager(_dados, Manifesto, new Servidor(Zip()) { Falhas = 2 });
        var fases = new List<RuntimeStatus>();
        runtime.FaseMudou += fases.Add;

        Assert.Equal(RuntimeState.Ready, (await BaixarAsync(runtime)).State);
        Assert.Equal(2, fases.Count(f => f.State == RuntimeState.Error
            && f.Message == Textos.Format("Runtime_NovaTentativa", Textos.Get("Runtime_SemInternet"), "0 s")));
    }

    [Fact]
    public async Task Runtime_botao_de_download_corta_a_espera_e_dispose_encerra_calado()
    {
        // A ten-minute wait means only a second StartDownload can end the pause before the test
        // times out.
        RuntimeManager.Esperas = [TimeSpan.FromMinutes(10)];
        using var runtime = new RuntimeManager(_dados, Manifesto, new Servidor(Zip()) { Falhas = 1 });
        runtime.StartDownload();
        while (runtime.GetStatus().State != RuntimeState.Error) await Task.Delay(10);
        var tarefa = runtime.Tarefa;

        // Pressing download during the wait cuts the pause short. The same task goes on and
        // reaches Ready, and no second loop is started.
        runtime.StartDownload();

        await tarefa!.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Same(tarefa, runtime.Tarefa);
        Assert.Equal(RuntimeState.Ready, runtime.GetStatus().State);

        // A separate data directory keeps this manager from finding the runtime that the first one
        // just installed.
        using var parado = new RuntimeManager(Path.Combine(_dados, "outro"), Manifesto, new Servidor(Zip()) { Falhas = 1 });
        parado.StartDownload();
        while (parado.GetStatus().State != RuntimeState.Error) await Task.Delay(10);
        // Dispose during the wait cancels the token. ExecutarAsync swallows the cancellation, so
        // the task completes successfully instead of faulting.
        parado.Dispose();
        await parado.Tarefa!.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(parado.Tarefa.IsCompletedSuccessfully);
    }

    // ---------- Atualização ----------

    private sealed class Pacote(string versaoAtual = "1.0.0", string? nova = "2.0.0", bool instalado = true) : IPacoteAtualizacao
    {
        /// <summary>
        /// Each scheduled apply records its restart arguments, so tests can check both that it
        /// happened and what it passed.
        /// </summary>
        public readonly List<string[]> Agendadas = [];
        public int Verificacoes;
        public bool Instalado => instalado;
        public string VersaoAtual => versaoAtual;
        public string DiretorioPacotes { get; set; } = "";

        public Task<UpdateInfo?> VerificarAsync()
        {
            Verificacoes++;
            return Task.FromResult(nova is null ? null
                : new UpdateInfo(new VelopackAsset { Version = SemanticVersion.Parse(nova) }, false, null, []));
        }

        /// <summary>
        /// The download reports 50 and then 100 and finishes at once, so no test waits on a real
        /// transfer.
        /// </summary>
        public Task BaixarAsync(UpdateInfo atualizacao, Action<int> progresso, CancellationToken cancelamento)
        {
            progresso(50);
            progresso(100);
            return Task.CompletedTask;
        }

        public void AgendarAplicacao(UpdateInfo atualizacao, string[] argumentosReinicio) => Agendadas.Add(argumentosReinicio);
    }

    /// <summary>
    /// The factory ignores its argument and always returns the given fake package.
    /// </summary>
    private AtualizacaoServico Servico(Pacote pacote) => new("https://feed.test", _dados, _ => pacote);

    [Fact]
    public async Task Atualizacao_fora_da_instalacao_nao_e_suportada()
    {
        using var servico = Servico(new Pacote(instalado: false));
        var avisos = new List<string>();
        servico.Notificacao += avisos.Add;

        // Iniciar runs first, as in the app. When the app is not installed, a check made by the
        // user ends in NotSupported with one notice.
        servico.Iniciar();
        await servico.VerificarAsync(forcar: true, usuario: true);

        Assert.Equal(UpdateState.NotSupported, servico.GetStatus().State);
        Assert.Equal([Textos.Get("Atualizacao_SoInstaladaAviso")], avisos);
    }

    [Fact]
    public async Task Atualizacao_sem_nova_versao_fica_em_dia()
    {
        using var servico = Servico(new Pacote(nova: null));
        var avisos = new List<string>();
        servico.Notificacao += avisos.Add;

        // A forced check by the user with no newer version gives UpToDate and raises the "already
        // updated" notice.
        await servico.VerificarAsync(forcar: true, usuario: true);

        Assert.Equal(new UpdateStatus(UpdateState.UpToDate, "1.0.0", Message: Textos.Get("Atualizacao_JaRecente")), servico.GetStatus());
        Assert.Equal([Textos.Get("Atualizacao_JaAtualizado")], avisos);
    }

    [Fact]
    public async Task Atualizacao_baixa_aplica_e_encerra()
    {
        var pacote = new Pacote();
        using var servico = Servico(pacote);
        var encerrou = 0;
        servico.Encerrar = () => encerrou++;

        // An automatic check finds 2.0.0, downloads it and schedules the apply with the restart
        // argument. It then calls Encerrar once and records one attempt for that version.
        await servico.VerificarAsync(forcar: false, usuario: false);

        Assert.Equal([[AtualizacaoServico.ArgumentoReinicio]], pacote.Agendadas);
        Assert.Equal(1, encerrou);
        Assert.Equal(UpdateState.Applying, servico.GetStatus().State);
        Assert.Equal(1, new AtualizacaoTentativaServico(_dados).TentativasDe("2.0.0"));
        // Once the state is Applying, even a forced check never reaches the package again, so the
        // check count stays 1.
        await servico.VerificarAsync(forcar: true, usuario: false);
        Assert.Equal(1, pacote.Verificacoes);
    }

    [Fact]
    public async Task Atualizacao_adiada_enquanto_ocupado_e_aplicada_depois()
    {
        var pacote = new Pacote();
        using var servico = Servico(pacote);
        var ocupado = true;
        // While Ocupado returns true, the apply is postponed: the status becomes ReadyToApply with
        // the postponement message and nothing is scheduled.
        servico.Ocupado = () => ocupado;

        await servico.VerificarAsync(forcar: false, usuario: false);

        Assert.Empty(pacote.Agendadas);
        Assert.Equal(UpdateState.ReadyToApply, servico.GetStatus().State);
        Assert.Equal(Textos.Format("Atualizacao_Adiada", "2.0.0"), servico.GetStatus().Message);
        ocupado = false;
        // After the service stops being busy, the postponed apply is retried every
        // IntervaloAdiamento (50 ms). The loop polls up to 200 × 20 ms for the schedule.
        for (var i = 0; i < 200 && pacote.Agendadas.Count == 0; i++) await Task.Delay(20);
        Assert.Single(pacote.Agendadas);
    }

    [Fact]
    public async Task Atualizacao_suspensa_apos_o_limite_volta_quando_o_usuario_pede()
    {
        var tentativas = new AtualizacaoTentativaServico(_dados);
        // LimiteTentativas attempts are recorded for 2.0.0, so an automatic check suspends that
        // version with an Error status and schedules nothing.
        for (var i = 0; i < AtualizacaoTentativaServico.LimiteTentativas; i++) tentativas.RegistrarTentativa("2.0.0", "1.0.0");
        var pacote = new Pacote();
        using var servico = Servico(pacote);

        await servico.VerificarAsync(forcar: false, usuario: false);

        Assert.Empty(pacote.Agendadas);
        Assert.Equal(new UpdateStatus(UpdateState.Error, "1.0.0", "2.0.0",
            Message: Textos.Format("Atualizacao_Suspensa", "2.0.0", 3)), servico.GetStatus());
        // A check asked for by the user goes past the suspension: it schedules the apply and
        // records one more attempt, bringing the count to 4.
        await servico.VerificarAsync(forcar: true, usuario: true);
        Assert.Single(pacote.Agendadas);
        Assert.Equal(4, tentativas.TentativasDe("2.0.0"));
    }

    [Fact]
    public void Atualizacao_confirma_a_tentativa_e_limpa_sobras_ao_iniciar()
    {
        var pacotes = Path.Combine(_dados, "packages");
        var antiga = Directory.CreateDirectory(Path.Combine(pacotes, "VelopackTemp", "antiga"));
        // The old temporary folder is dated two hours back and the recent one is left at the
        // current time. Iniciar deletes only the old one.
        antiga.LastWriteTime = DateTime.Now.AddHours(-2);
        var recente = Directory.CreateDirectory(Path.Combine(pacotes, "VelopackTemp", "recente"));
        var tentativas = new AtualizacaoTentativaServico(_dados);
        tentativas.RegistrarTentativa("2.0.0", "1.0.0");

        // Starting still on 1.0.0 means the update didn't take, so the recorded attempt stays.
        // Starting on 2.0.0 confirms it and clears the count to 0.
        using (var origem = Servico(new Pacote("1.0.0") { DiretorioPacotes = pacotes })) origem.Iniciar();
        Assert.Equal(1, tentativas.TentativasDe("2.0.0"));
        using (var nova = Servico(new Pacote("2.0.0") { DiretorioPacotes = pacotes })) nova.Iniciar();
        Assert.Equal(0, tentativas.TentativasDe("2.0.0"));

        Assert.False(Directory.Exists(antiga.FullName));
        Assert.True(Directory.Exists(recente.FullName));
    }

    // ---------- Serviços ----------

    [Fact]
    public void Porta_salva_vem_primeiro_e_fora_da_faixa_volta_ao_padrao()
    {
        var portas = new PortaLocalServico(_dados);
        // The default candidates are the ten ports 47800–47809, in order.
        Assert.Equal(Enumerable.Range(47800, 10), portas.Candidatas());

        // A saved port is tried first, then the rest of the range in order without it. A new
        // instance reads the same saved port from disk.
        portas.RegistrarEfetiva(47803);
        Assert.Equal(47803, new PortaLocalServico(_dados).Obter());
        Assert.Equal([47803, 47800, 47801, 47802, 47804, 47805, 47806, 47807, 47808, 47809], portas.Candidatas());

        // A saved port outside the range (8080) is ignored, and Obter falls back to 47800.
        File.WriteAllText(Path.Combine(_dados, "PortaLocal.json"), "{\"PortaEfetiva\": 8080}");
        Assert.Equal(47800, portas.Obter());
    }

    [Fact]
    public void Configuracao_le_o_arquivo_do_diretorio_de_dados_e_as_variaveis()
    {
        // The file sets both URLs and a blank language. The environment then overrides the feed:
        // "ZENLENO_" is the prefix and "__" the nesting. The blank language is read as null.
        File.WriteAllText(Path.Combine(_dados, "appsettings.json"),
            "{\"Runtime\": {\"UrlManifesto\": \"https://arquivo.test/r.json\"}, \"Atualizacao\": {\"UrlFeed\": \"https://arquivo.test/feed\"}, \"Idioma\": \" \"}");
        // ZENLENO_DataDirectory points the loader at _dados, where it finds this appsettings.json.
        // The finally block clears both variables so later tests don't see them.
        Environment.SetEnvironmentVariable("ZENLENO_DataDirectory", _dados);
        Environment.SetEnvironmentVariable("ZENLENO_Atualizacao__UrlFeed", "https://ambiente.test/feed");
        try
        {
            var configuracao = Configuracao.Carregar();

            Assert.Equal(Path.GetFullPath(_dados), configuracao.DiretorioDados);
            Assert.Equal("https://arquivo.test/r.json", configuracao.UrlManifesto);
            Assert.Equal("https://ambiente.test/feed", configuracao.UrlFeed);
            Assert.Null(configuracao.Idioma);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENLENO_DataDirectory", null);
            Environment.SetEnvironmentVariable("ZENLENO_Atualizacao__UrlFeed", null);
        }
    }

    [Fact]
    public void Instancia_unica_recusa_a_segunda_e_libera_no_dispose()
    {
        // A new mutex name for each run keeps this test from clashing with a real instance or with
        // another test run.
        InstanciaUnicaServico.NomeMutex = "Local\\ZenleNo.Teste." + Guid.NewGuid().ToString("N");
        bool EmOutraThread()
        {
            var resultado = false;
            // The second acquire runs on its own thread. A Mutex is owned per thread and the owner
            // can take it again, so a try on the first thread would always succeed.
            var thread = new Thread(() =>
            {
                using var outra = new InstanciaUnicaServico();
                resultado = outra.Adquirir(esperar: false);
            });
            thread.Start();
            thread.Join();
            return resultado;
        }

        var primeira = new InstanciaUnicaServico();
        Assert.True(primeira.Adquirir(esperar: false));
        Assert.False(EmOutraThread());
        // Disposing the first instance releases the mutex, so a fresh attempt on another thread
        // succeeds.
        primeira.Dispose();
        Assert.True(EmOutraThread());
    }

    [Fact]
    public void EstadoJson_tolera_arquivo_ausente_ilegivel_e_gravacao_impossivel()
    {
        var caminho = Path.Combine(_dados, "sub", "Firewall.json");
        // A missing file, even under a missing folder, reads as the default state.
        Assert.False(EstadoJson.Ler<FirewallServico.FirewallEstado>(caminho).Recusado);

        // Gravar creates the folder and leaves no ".tmp" file behind after a successful write.
        EstadoJson.Gravar(caminho, new FirewallServico.FirewallEstado { Recusado = true });
        Assert.True(EstadoJson.Ler<FirewallServico.FirewallEstado>(caminho).Recusado);
        Assert.False(File.Exists(caminho + ".tmp"));

        // Unreadable JSON reads as the default state, without an exception.
        File.WriteAllText(caminho, "{ não é json");
        Assert.False(EstadoJson.Ler<FirewallServico.FirewallEstado>(caminho).Recusado);
        // Writing under a path whose parent is a file must not throw. The test passes simply by
        // getting past this call.
        EstadoJson.Gravar(Path.Combine(caminho, "dentro-de-um-arquivo.json"), new FirewallServico.FirewallEstado());
    }

    [Fact]
    public void Firewall_so_reconhece_regra_de_entrada_privada_que_cobre_a_porta()
    {
        // By default the rule is inbound, enabled, allowing TCP on profile 2, for any program,
        // over the app's whole port range. Each assertion changes one of these.
        FirewallServico.Regra Regra(int perfis = 2, string? programa = null, string portas = "47800-47809", bool entrada = true) =>
            new(entrada, Habilitada: true, Permite: true, Tcp: true, perfis, programa, portas);
        bool Com(params FirewallServico.Regra[] regras)
        {
            // LerRegras is replaced with the given rules before each check. Dispose resets it to
            // an empty list.
            FirewallServico.LerRegras = () => regras;
            return FirewallServico.AcessoLiberado(47805);
        }

        Assert.True(Com(Regra()));
        // Profiles 7 include 2. Ports "*" are accepted here because the rule names this very
        // executable.
        Assert.True(Com(Regra(perfis: 7, programa: Environment.ProcessPath, portas: "*")));
        // The rule has to include profile 2 and be inbound. A rule for another program doesn't
        // count.
        Assert.False(Com(Regra(perfis: 4)));
        Assert.False(Com(Regra(entrada: false)));
        Assert.False(Com(Regra(programa: "C:\\outro\\app.exe")));
        Assert.False(Com(Regra(portas: "*")));
        // Neither rule alone qualifies: the first is on profile 2 but opens only 47800, and the
        // second opens 47805 only on profile 1. Two partial rules don't add up.
        Assert.False(Com(Regra(portas: "47800"), Regra(perfis: 1, portas: "47805")));
        // If reading the rules throws, access counts as not granted.
        FirewallServico.LerRegras = () => throw new InvalidOperationException("sem COM");
        Assert.False(FirewallServico.AcessoLiberado(47805));
    }

    [Fact]
    public void Faixa_de_portas_do_firewall()
    {
        // Lists may have spaces around their items, and a single port or a low–high range covers
        // the port when it falls inside.
        Assert.True(FirewallServico.PortaCoberta(" 80, 443 ,47800-47809", 47805, programaEspecifico: false));
        Assert.True(FirewallServico.PortaCoberta("47800", 47800, programaEspecifico: false));
        // A reversed range (high–low) covers nothing. So do a "+"-prefixed port and a range with
        // three parts.
        Assert.False(FirewallServico.PortaCoberta("47809-47800", 47805, programaEspecifico: false));
        Assert.False(FirewallServico.PortaCoberta("+47800,47800-47805-47809", 47800, programaEspecifico: true));
        // "*" covers a port only when the rule names a specific program. An empty port list covers
        // nothing.
        Assert.True(FirewallServico.PortaCoberta("*", 47800, programaEspecifico: true));
        Assert.False(FirewallServico.PortaCoberta("*", 47800, programaEspecifico: false));
        Assert.False(FirewallServico.PortaCoberta("", 47800, programaEspecifico: true));
        Assert.Equal("47800-47809", PortaLocalServico.FaixaFirewall);
    }
}
