/*
 * Downloads, verifies and installs a versioned runtime zip under the data folder. StartDownload
 * runs one background task at a time. BaixarEInstalarAsync reads a JSON manifest, checks free disk
 * space and downloads into a .partial file, resuming with an HTTP Range and failing after a gap
 * with no data. It then checks the SHA256, renames the file to .zip, extracts it into a staging
 * folder, moves that folder into place, removes other versions and reports Ready. The current
 * RuntimeStatus is shared through _trava, and the runtime counts as installed only while the
 * marker file exists in the version folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using ZenleNo.Desktop.Servico;
using ZenleNo.Server;
using ZenleNo.Server.Recursos;
using ZenleNo.Server.App;
using ZenleNo.Server.Python;

namespace ZenleNo.Desktop.Runtime
{
    /// <summary>
    /// Gerencia o runtime Python instalável: um zip externo que o app desktop
    /// baixa, confere por SHA256 e extrai antes de usar.
    /// </summary>
    public sealed partial class RuntimeManager : IRuntimeStatusProvider, IDisposable
    {
        /// <summary>Versão do runtime que este app aceita.</summary>
        public const string VersaoExigida = "1.0.0";
        /// <summary>
        /// Written last into the staging folder, just before the move, so its presence means every
        /// entry was extracted.
        /// </summary>
        internal const string MarcadorInstalado = ".valvafen-runtime-ok";
        private const string Origem = "Runtime";
        /// <summary>
        /// One MiB, used both for the file streams and for the network read buffer.
        /// </summary>
        private const int TamanhoBuffer = 1024 * 1024;

        /// <summary>Esperas antes de nova tentativa de rede: 10 s, 30 s, 1, 2 e 5 min.</summary>
        internal static TimeSpan[] Esperas =
        {
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5)
        };

        /// <summary>Sem receber um único byte por este tempo, a tentativa conta como falha.</summary>
        internal static TimeSpan PrazoSemDados = TimeSpan.FromSeconds(60);

        /// <summary>Falhas de integridade admitidas antes de parar com mensagem clara.</summary>
        internal const int LimiteFalhasIntegridade = 2;

        private readonly string _urlManifesto;
        private readonly string _versao;
        private readonly HttpClient _http;
        /// <summary>
        /// Guards _status, _tarefa and _espera, which the background task and UI callers both
        /// touch.
        /// </summary>
        private readonly object _trava = new();
        /// <summary>
        /// Cancelled by Dispose; its token goes to every background run, and StartDownload refuses
        /// to start once it is cancelled.
        /// </summary>
        private readonly CancellationTokenSource _encerramento = new();
        private RuntimeStatus _status;
        private Task? _tarefa;
        /// <summary>
        /// Linked source of the retry wait in progress, set by EsperarAsync, so StartDownload can
        /// cut that wait short.
        /// </summary>
        private CancellationTokenSource? _espera;

        public RuntimeManager(string diretorioDados, string urlManifesto,
            HttpMessageHandler? handler = null, string versao = VersaoExigida)
        {
            _urlManifesto = urlManifesto;
            _versao = versao;
            // The version folder, the .partial, the .zip and the staging folder all live directly
            // inside this folder.
            DiretorioRuntimes = Path.Combine(diretorioDados, "runtime");
            _http = handler is null ? new HttpClient() : new HttpClient(handler);
            // O zip pesa GB: o download não pode morrer pelo timeout curto do HttpClient.
            _http.Timeout = Timeout.InfiniteTimeSpan;
            _http.DefaultRequestHeaders.UserAgent.ParseAdd($"ZenleNo/{ServerOptions.DefaultVersion}");
            // Initial state comes from the marker alone: Ready if present, otherwise NotInstalled
            // with downloading allowed.
            _status = Instalado
                ? new RuntimeStatus(RuntimeState.Ready)
                : new RuntimeStatus(RuntimeState.NotInstalled, CanDownload: true);
        }

        /// <summary>Pasta dos runtimes (…\runtime).</summary>
        public string DiretorioRuntimes { get; }

        /// <summary>Pasta da versão exigida — é o que o PythonRunner passa a usar como RuntimePath.</summary>
        public string DiretorioVersao => Path.Combine(DiretorioRuntimes, _versao);

        /// <summary>Pronto = versão exigida presente E com marcador de instalação completa.</summary>
        public bool Instalado => File.Exists(Path.Combine(DiretorioVersao, MarcadorInstalado));

        /// <summary>
        /// The .partial grows during transfer; it becomes the .zip only after its hash matches; the
        /// .extraindo folder is the staging area for extraction.
        /// </summary>
        private string CaminhoParcial => Path.Combine(DiretorioRuntimes, _versao + ".zip.partial");
        private string CaminhoZip => Path.Combine(DiretorioRuntimes, _versao + ".zip");
        private string DiretorioExtracao => Path.Combine(DiretorioRuntimes, _versao + ".extraindo");

        /// <summary>Disparado depois de o runtime ter sido conferido e instalado.</summary>
        public event Action<string>? RuntimePronto;

        /// <summary>Mudança de fase.</summary>
        public event Action<RuntimeStatus>? FaseMudou;

        /// <summary>
        /// Read under the lock because the background task replaces _status while the UI polls it.
        /// </summary>
        public RuntimeStatus GetStatus()
        {
            lock (_trava) return _status;
        }

        /// <summary>Tarefa do último download iniciado (para testes); null antes do primeiro.</summary>
        internal Task? Tarefa { get { lock (_trava) return _tarefa; } }

        /// <summary>Inicia o download em segundo plano (no máximo um por vez). Idempotente após a instalação.</summary>
        public void StartDownload()
        {
            lock (_trava)
            {
                // No-op once installed or after Dispose.
                if (_status.State == RuntimeState.Ready || _encerramento.IsCancellationRequested)
                    return;
                // Já tem tentativa viva: pular a espera de retentativa pelo botão em vez de empilhar uma nova.
                if (_tarefa is { IsCompleted: false })
                {
                    // Cancelling the wait wakes EsperarAsync early, and it swallows that
                    // cancellation because the shutdown token is still live.
                    _espera?.Cancel();
                    return;
                }
                // The task gets the shutdown token, so Dispose can stop it.
                _tarefa = Task.Run(() => ExecutarAsync(_encerramento.Token));
            }
        }

        /// <summary>
        /// Registers a linked source so StartDownload can end the wait early. The filter swallows
        /// only that early wake-up; a shutdown cancellation still propagates. The finally clears
        /// _espera so later button presses don't cancel a disposed source.
        /// </summary>
        private async Task EsperarAsync(TimeSpan espera, CancellationToken cancelamento)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
            lock (_trava) _espera = cts;
            try { await Task.Delay(espera, cts.Token); }
            catch (OperationCanceledException) when (!cancelamento.IsCancellationRequested) { /* novo download iniciado pelo botão */ }
            finally { lock (_trava) _espera = null; }
        }

        private async Task BaixarEInstalarAsync(CancellationToken cancelamento)
        {
            // Must exist before DriveInfo measures it and before the .partial is opened.
            Directory.CreateDirectory(DiretorioRuntimes);

            // A .zip exists only after a matching hash, so finding one skips the network and
            // repeats just the extraction.
            if (!File.Exists(CaminhoZip))
            {
                var manifesto = await LerManifestoAsync(cancelamento);
                VerificarEspacoEmDisco(manifesto);
                await BaixarAsync(manifesto, cancelamento);
            }

            // Order matters: the version folder must hold the marker before cleanup runs and
            // before Ready is reported. Ready is set before RuntimePronto, so subscribers see the
            // new status.
            Extrair(cancelamento); // marcador + move
            LimparOutrasVersoes();
            Definir(new RuntimeStatus(RuntimeState.Ready), true);
            LogArquivo.Registrar($"Runtime {_versao} instalado em {DiretorioVersao}.", Origem);
            RuntimePronto?.Invoke(DiretorioVersao);
        }

        private async Task<Manifesto> LerManifestoAsync(CancellationToken cancelamento)
        {
            // The first Downloading status, at 0 percent, is sent as a phase change.
            Definir(new RuntimeStatus(RuntimeState.Downloading, 0, Message: Textos.Get("Runtime_ConsultandoServidor")), true);
            // Prazo próprio: ler o manifesto buferiza, então o vigia de sem-dados não o protege e a
            // tentativa ficaria presa para sempre numa conexão aberta que não responde.
            using var prazo = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
            // A 30 s deadline covers the whole manifest request.
            prazo.CancelAfter(TimeSpan.FromSeconds(30));
            Manifesto? manifesto;
            // When the outer token is cancelled the OperationCanceledException passes through
            // unchanged; only the local deadline becomes a TimeoutException.
            try { manifesto = await _http.GetFromJsonAsync<Manifesto>(_urlManifesto, prazo.Token); }
            catch (OperationCanceledException) when (!cancelamento.IsCancellationRequested)
            {
                throw new TimeoutException(Textos.Get("Runtime_ServidorNaoRespondeu"));
            }
            // Marked permanent: a manifest without URL or hash won't improve on retry.
            if (manifesto is null || string.IsNullOrWhiteSpace(manifesto.Url) || string.IsNullOrWhiteSpace(manifesto.Sha256))
                throw new ErroRuntimeException(Textos.Get("Runtime_ManifestoIncompleto"), permanente: true);
            // The version comparison ignores case; a mismatch is also permanent.
            if (!string.Equals(manifesto.Version, _versao, StringComparison.OrdinalIgnoreCase))
                throw new ErroRuntimeException(Textos.Format("Runtime_VersaoErrada", manifesto.Version, _versao), permanente: true);
            // A relative url such as runtime.zip resolves against the manifest URL's folder; an
            // absolute url is kept as is.
            manifesto.Url = new Uri(new Uri(_urlManifesto), manifesto.Url).ToString(); // URL relativa resolve contra o próprio manifesto
            return manifesto;
        }

        private void VerificarEspacoEmDisco(Manifesto manifesto)
        {
            // A Size of zero or less means unknown, and the check is skipped.
            if (manifesto.Size <= 0)
                return;
            try
            {
                var jaBaixado = File.Exists(CaminhoParcial) ? new FileInfo(CaminhoParcial).Length : 0;
                // Remaining download plus room for the extracted tree, counted as twice the zip.
                // Example: Size 2 GB with 0.5 GB already in the .partial needs 1.5 + 4 = 5.5 GB.
                var necessario = manifesto.Size - jaBaixado + manifesto.Size * 2; // zip .partial + extraído
                // Measures the drive holding the full path of the runtime folder.
                var livre = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(DiretorioRuntimes))!).AvailableFreeSpace;
                if (livre < necessario)
                    throw new ErroRuntimeException(Textos.Format("Runtime_EspacoInsuficiente", Gb(necessario), Gb(livre)), permanente: true);
            }
            catch (ErroRuntimeException) { throw; }
            catch (Exception ex)
            {
                // Only the shortage error aborts; any failure to measure is logged and the
                // download goes on.
                LogArquivo.Registrar("Não foi possível medir o espaço livre: " + ex.Message, Origem);
            }
        }

        private async Task BaixarAsync(Manifesto manifesto, CancellationToken cancelamento)
        {
            var jaBaixado = File.Exists(CaminhoParcial) ? new FileInfo(CaminhoParcial).Length : 0;
            // A .partial larger than the announced size can't be a prefix of the file, so it
            // starts over.
            if (manifesto.Size > 0 && jaBaixado > manifesto.Size)
            {
                File.Delete(CaminhoParcial); // o tamanho do manifesto mudou: o que foi baixado antes já não vale
                jaBaixado = 0;
            }
            // With unknown Size the transfer always runs; a .partial already at full size skips
            // straight to hashing.
            if (manifesto.Size <= 0 || jaBaixado < manifesto.Size)
                jaBaixado = await TransferirAsync(manifesto, jaBaixado, cancelamento);
            // Example: Size 100 with 90 bytes received throws IOException, not
            // ErroRuntimeException.
            if (manifesto.Size > 0 && jaBaixado != manifesto.Size)
                throw new IOException(Textos.Format("Runtime_DownloadIncompleto", jaBaixado, manifesto.Size));

            // Sent with fase false, so it updates the status without raising FaseMudou.
            Definir(new RuntimeStatus(RuntimeState.Downloading, 100, jaBaixado, manifesto.Size,
                Textos.Get("Runtime_Conferindo")), false);
            // The hash covers the whole .partial, including bytes from earlier runs. So a bad
            // resume is caught here, the file is deleted, and the next attempt starts from zero.
            // The stream is closed before the delete or move, which Windows refuses on an open file.
            string hash;
            await using (var arquivo = new FileStream(CaminhoParcial, FileMode.Open, FileAccess.Read, FileShare.Read, TamanhoBuffer, useAsync: true))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(arquivo, cancelamento));
            if (!string.Equals(hash, manifesto.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(CaminhoParcial);
                // Flagged as an integrity failure; the .partial is already gone, so the next run
                // downloads from byte zero.
                throw new ErroRuntimeException(Textos.Format("Runtime_Corrompido", hash, manifesto.Sha256), integridade: true);
            }
            // The overwrite replaces any stale .zip of the same version.
            File.Move(CaminhoParcial, CaminhoZip, overwrite: true);
            LogArquivo.Registrar($"Runtime {_versao} baixado e conferido ({jaBaixado} bytes).", Origem);
        }

        /// <summary>Baixa do byte <paramref name="inicio"/> (0 = do começo) até o fim e devolve o total recebido no .partial.</summary>
        private async Task<long> TransferirAsync(Manifesto manifesto, long inicio, CancellationToken cancelamento)
        {
            // Targets the absolute url produced by LerManifestoAsync.
            using var requisicao = new HttpRequestMessage(HttpMethod.Get, manifesto.Url);
            // Asks for bytes from inicio to the end; for example, inicio 400 sends Range
            // bytes=400-.
            if (inicio > 0)
                requisicao.Headers.Range = new RangeHeaderValue(inicio, null);

            using var semDados = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
            // The deadline also covers waiting for headers and is re-armed after every chunk read.
            semDados.CancelAfter(PrazoSemDados);
            try
            {
                using var resposta = await _http.SendAsync(requisicao, HttpCompletionOption.ResponseHeadersRead, semDados.Token);
                // Returns the current length untouched; BaixarAsync then hashes it and deletes it
                // on a mismatch.
                if (resposta.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    LogArquivo.Registrar($"Servidor respondeu 416 para Range {inicio}-; conferindo o que já foi baixado.", Origem);
                    return inicio; // .partial já cobre o arquivo inteiro e não conferiu: o SHA decide e recomeça se preciso
                }
                // Other error codes throw HttpRequestException carrying the status, which Resumo
                // turns into a message.
                resposta.EnsureSuccessStatusCode();

                // Only a 206 counts as a resume; a 200 means the full body, so the file is
                // recreated with FileMode.Create.
                var retomando = inicio > 0 && resposta.StatusCode == HttpStatusCode.PartialContent;
                if (inicio > 0 && !retomando)
                    LogArquivo.Registrar("O servidor ignorou o Range; recomeçando do zero.", Origem);

                var posicao = retomando ? inicio : 0;
                // Falls back to the Content-Length; resuming at 400 with a Content-Length of 600
                // gives a total of 1000.
                var total = manifesto.Size > 0 ? manifesto.Size : posicao + (resposta.Content.Headers.ContentLength ?? 0);
                LogArquivo.Registrar(retomando
                    ? $"Retomando o download em {posicao} de {total} bytes."
                    : $"Baixando {total} bytes de {manifesto.Url}.", Origem);
                Definir(new RuntimeStatus(RuntimeState.Downloading, Percentual(posicao, total), posicao, total), true);

                await using var origem = await resposta.Content.ReadAsStreamAsync(semDados.Token);
                await using var destino = new FileStream(CaminhoParcial, retomando ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.Read, TamanhoBuffer, useAsync: true);
                var buffer = new byte[TamanhoBuffer];
                var ultimoPercentual = -1;
                int lidos;
                while ((lidos = await origem.ReadAsync(buffer, semDados.Token)) > 0)
                {
                    // Re-arming makes the 60 s limit apply to each gap between chunks, not to the
                    // whole download.
                    semDados.CancelAfter(PrazoSemDados);
                    // The write takes the outer token, so the no-data deadline does not cancel it.
                    await destino.WriteAsync(buffer.AsMemory(0, lidos), cancelamento);
                    posicao += lidos;
                    var percentual = Percentual(posicao, total);
                    // A status is published only when the whole percentage changes, at most 101
                    // times.
                    if (percentual != ultimoPercentual)
                    {
                        ultimoPercentual = percentual;
                        Definir(new RuntimeStatus(RuntimeState.Downloading, percentual, posicao, total), false);
                    }
                }
                await destino.FlushAsync(cancelamento);
                return posicao;
            }
            catch (OperationCanceledException) when (!cancelamento.IsCancellationRequested)
            {
                throw new TimeoutException(Textos.Format("Runtime_SemDados", PrazoSemDados.TotalSeconds));
            }
        }

        private void Extrair(CancellationToken cancelamento)
        {
            Definir(new RuntimeStatus(RuntimeState.Extracting, 0), true);
            // Removes staging left by an interrupted extraction, so no stale files get mixed in.
            if (Directory.Exists(DiretorioExtracao))
                Directory.Delete(DiretorioExtracao, recursive: true);
            Directory.CreateDirectory(DiretorioExtracao);
            // The trailing separator stops a sibling folder whose name merely starts with the
            // staging name from passing the prefix test.
            var pastaBase = Path.GetFullPath(DiretorioExtracao) + Path.DirectorySeparatorChar;
            try
            {
                using var zip = ZipFile.OpenRead(CaminhoZip);
                // Progress is weighted by uncompressed bytes; the minimum of 1 keeps the divisor
                // positive for an empty archive.
                var totalBytes = Math.Max(1, zip.Entries.Sum(e => e.Length));
                var extraidos = 0L;
                var ultimoPercentual = 0;
                foreach (var entrada in zip.Entries)
                {
                    cancelamento.ThrowIfCancellationRequested();
                    var destino = Path.GetFullPath(Path.Combine(DiretorioExtracao, entrada.FullName));
                    // An entry resolving outside staging, such as one starting with ../, aborts
                    // the install as an integrity error.
                    if (!destino.StartsWith(pastaBase, StringComparison.OrdinalIgnoreCase))
                        throw new ErroRuntimeException(Textos.Format("Runtime_EntradaInvalida", entrada.FullName), permanente: false, integridade: true);
                    // Names ending in a slash are directory entries and carry no data.
                    if (entrada.FullName.EndsWith('/') || entrada.FullName.EndsWith('\\'))
                    {
                        Directory.CreateDirectory(destino);
                        continue;
                    }
                    // Parents are created here too, because an archive may list files without
                    // their directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                    entrada.ExtractToFile(destino, overwrite: true);
                    extraidos += entrada.Length;
                    var percentual = Percentual(extraidos, totalBytes);
                    if (percentual != ultimoPercentual)
                    {
                        ultimoPercentual = percentual;
                        Definir(new RuntimeStatus(RuntimeState.Extracting, percentual), false);
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                // An unreadable .zip is deleted, so the next run downloads it again instead of
                // retrying extraction.
                File.Delete(CaminhoZip);
                throw new ErroRuntimeException(Textos.Format("Runtime_PacoteIlegivel", ex.Message), permanente: false, integridade: true);
            }

            File.WriteAllText(Path.Combine(DiretorioExtracao, MarcadorInstalado), _versao);
            // Replaces any existing version folder, such as one left without a marker.
            if (Directory.Exists(DiretorioVersao))
                Directory.Delete(DiretorioVersao, recursive: true);
            Directory.Move(DiretorioExtracao, DiretorioVersao);
            // The .zip is removed only after the move succeeds.
            File.Delete(CaminhoZip);
        }

        /// <summary>
        /// Deletes every subfolder not named after the required version, including leftover
        /// staging, and every loose file in the runtime folder. Errors are logged rather than
        /// thrown, so a finished install still reports Ready.
        /// </summary>
        internal void LimparOutrasVersoes()
        {
            try
            {
                foreach (var pasta in Directory.GetDirectories(DiretorioRuntimes))
                {
                    if (!string.Equals(Path.GetFileName(pasta), _versao, StringComparison.OrdinalIgnoreCase))
                        Directory.Delete(pasta, recursive: true);
                }
                foreach (var arquivo in Directory.GetFiles(DiretorioRuntimes))
                    File.Delete(arquivo); // sobra da versão exigida (zip ou .partial)
            }
            catch (Exception ex)
            {
                LogArquivo.Registrar("Limpeza das versões antigas incompleta: " + ex.Message, Origem);
            }
        }

        /// <summary>
        /// Only the assignment is locked; FaseMudou runs outside the lock on the caller's thread,
        /// usually the background task.
        /// </summary>
        private void Definir(RuntimeStatus status, bool fase)
        {
            lock (_trava) _status = status;
            if (fase) FaseMudou?.Invoke(status);
        }

        /// <summary>
        /// Example: 512 of 1024 gives 50; the clamp caps values past the total at 100.
        /// </summary>
        private static int Percentual(long feito, long total) =>
            total > 0 ? (int)Math.Clamp(feito * 100 / total, 0, 100) : 0;

        /// <summary>
        /// Divides by 2^30, so 3221225472 bytes shows as 3.0 GB.
        /// </summary>
        private static string Gb(long bytes) => $"{bytes / 1073741824.0:0.0} GB";

        /// <summary>
        /// Example: 30 s stays "30 s" and 2 minutes becomes "2 min".
        /// </summary>
        private static string Descrever(TimeSpan t) => t.TotalSeconds < 60 ? $"{t.TotalSeconds:0} s" : $"{t.TotalMinutes:0} min";

        /// <summary>
        /// An HTTP error with a status shows the code; one without a status is reported as no
        /// internet; other exceptions keep their own message.
        /// </summary>
        private static string Resumo(Exception ex) => ex switch
        {
            HttpRequestException { StatusCode: { } codigo } => Textos.Format("Runtime_ServidorRespondeu", (int)codigo),
            HttpRequestException => Textos.Get("Runtime_SemInternet"),
            TimeoutException t => t.Message,
            IOException io => io.Message,
            _ => ex.Message
        };

        /// <summary>
        /// Cancels the background run and the client but does not await the task.
        /// </summary>
        public void Dispose()
        {
            _encerramento.Cancel();
            _http.Dispose();
        }

        /// <summary>
        /// Shape of the JSON manifest; Size 0 means unknown, which disables the space and length
        /// checks.
        /// </summary>
        internal sealed class Manifesto
        {
            [JsonPropertyName("version")] public string Version { get; set; } = "";
            [JsonPropertyName("url")] public string Url { get; set; } = "";
            [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
            [JsonPropertyName("size")] public long Size { get; set; }
        }

        /// <summary>Falha do processo de obtenção; <see cref="Permanente"/> = não adianta retentar, <see cref="Integridade"/> = pacote baixado corrompido.</summary>
        private sealed class ErroRuntimeException : Exception
        {
            /// <summary>
            /// Unreadable archives and entries outside staging set integridade without permanente.
            /// </summary>
            public ErroRuntimeException(string mensagem, bool permanente = false, bool integridade = false) : base(mensagem)
            {
                Permanente = permanente;
                Integridade = integridade;
            }

            public bool Permanente { get; }
            public bool Integridade { get; }
        }
    }
}
