/*
 * End-to-end tests of the server's HTTP API. One shared fixture starts a test server, and each
 * test drives it through its HttpClient, checking status codes, JSON bodies and the error codes
 * that ServidorDeTeste.CodigoDeErroAsync reads from error responses. Tests that only read or edit
 * a finished song reuse one separation through ServidorFixture.MusicaAsync. That song and the
 * server persist for the whole class, so their state carries from one test to the next. Tests that
 * need their own job upload with EnviarAsync and wait with EsperarAsync. Two tests start servers
 * of their own: one as a command-line process, one twice over a single data directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZenleNo.Server.Api;
using ZenleNo.Server.App;
using ZenleNo.Server.Data;
using ZenleNo.Server.Storage;

namespace ZenleNo.Tests;

public sealed class ServidorFixture : IAsyncLifetime
{
    /// <summary>
    /// The task is cached, not its result: the first caller starts the separation and every later
    /// caller awaits the same task, so the shared song is uploaded and separated only once per
    /// fixture.
    /// </summary>
    private Task<string>? _musica;

    /// <summary>
    /// The null! only silences the nullable warning. xUnit runs InitializeAsync before any test of
    /// the class gets the fixture, so tests never see it unset.
    /// </summary>
    public ServidorDeTeste Servidor { get; private set; } = null!;

    /// <summary>One separated song, shared by the tests that only read or edit it.</summary>
    public Task<string> MusicaAsync() => _musica ??= Servidor.MusicaProntaAsync();

    public async Task InitializeAsync() => Servidor = await ServidorDeTeste.IniciarAsync();

    /// <summary>
    /// xUnit runs this once after the last test of the class, so the server and its data outlive
    /// every single test.
    /// </summary>
    public async Task DisposeAsync() => await Servidor.DisposeAsync();
}

/// <summary>
/// xUnit hands every test in this class the same fixture instance. All tests therefore hit one
/// server and one database, and the assertions only check values the test itself created or wrote.
/// </summary>
public class ApiTests(ServidorFixture fixture) : IClassFixture<ServidorFixture>
{
    /// <summary>
    /// The chord line sits above the lyric line, and a chord's column says which word it belongs
    /// to. In "Quando a noite cai", D/F# at column 8 falls after "a" (column 7) and before "noite"
    /// (column 9). The alignment test expects it on "a" and no chord on "noite".
    /// </summary>
    private const string Cifra = "[Intro]\nG       D/F#   Em\nQuando a noite cai\nC          G\nEu canto sozinho\n";
    private ServidorDeTeste S => fixture.Servidor;
    private HttpClient Http => fixture.Servidor.Http;

    [Fact]
    public async Task Standalone_server_starts_from_the_command_line_and_answers_healthz()
    {
        // The child process gets a free port and its own temporary data directory, so it never
        // competes with the fixture's server for a socket or a database file.
        var porta = ServidorDeTeste.PortaLivre();
        var dados = Directory.CreateTempSubdirectory("zenleno-headless-").FullName;
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The switches follow Program.cs: --runtime maps onto RuntimePath, and --BindAddress,
        // --Port and --DataDirectory bind by property name.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "ZenleNo.Server.dll"),
                     "--runtime", Path.Combine(ServidorDeTeste.Raiz, "stubs", "runtime"),
                     "--BindAddress", "127.0.0.1", "--Port", porta.ToString(), "--DataDirectory", dados })
            info.ArgumentList.Add(arg);
        using var processo = Process.Start(info)!;
        try
        {
            using var http = new HttpClient();
            JsonElement? saude = null;
            // The server needs time to start, so the loop polls /healthz up to 100 times, 200 ms
            // apart after each refused connection (about 20 s). It stops at the first answer.
            for (var i = 0; i < 100 && saude is null; i++)
            {
                try { saude = await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{porta}/healthz"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            // If the server never answered, saude is still null and .Value throws, which fails the
            // test.
            Assert.Equal("ok", saude!.Value.GetProperty("status").GetString());
            Assert.Equal("zenleno", saude.Value.GetProperty("server").GetString());
            // The database file in the given directory shows that --DataDirectory was bound and
            // that startup created the store.
            Assert.True(File.Exists(Path.Combine(dados, "valvafen.db")));
            var runtime = await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{porta}/app/runtime");
            Assert.Equal("ready", runtime.GetProperty("state").GetString());
        }
        finally
        {
            // The kill sits in finally so the child server never outlives the test, even after a
            // failed assertion. entireProcessTree also ends anything the server started.
            processo.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task Upload_is_decoded_separated_and_reported_with_stems_and_key()
    {
        // The upload answers at once with a pending job, and the separation runs in the
        // background. The title and origin sent here must come back unchanged on the finished job.
        var criado = await S.EnviarAsync(ServidorDeTeste.Wav(1.5), "voz.wav", "Minha música", origem: "front");
        Assert.Equal("pending", criado.GetProperty("status").GetString());

        var job = await S.EsperarAsync($"/separate/{criado.GetProperty("job_id").GetString()}");

        Assert.Equal("done", job.GetProperty("status").GetString());
        Assert.Equal(100, job.GetProperty("progress").GetInt32());
        // Order() sorts the allowed stem names. The finished job is expected to list every allowed
        // stem, in alphabetical order.
        Assert.Equal(JobStorage.AllowedStems.Order(), job.GetProperty("stems").EnumerateArray().Select(s => s.GetString()));
        // The test tone is mono: the stereo sides of the vocal band come out silent.
        Assert.Contains("guitar", job.GetProperty("empty_stems").EnumerateArray().Select(s => s.GetString()));
        // The detected key is a note letter, an optional sharp and an optional "m", for example
        // "F#m" or "C".
        Assert.Matches("^[A-G]#?m?$", job.GetProperty("key").GetString());
        Assert.Equal("Minha música", job.GetProperty("titulo").GetString());
        Assert.Equal("front", job.GetProperty("origem").GetString());

        // A non-audio file is refused at upload time with 400, before any job exists. A JSON body
        // with no multipart file gets the same code.
        using var texto = new MultipartFormDataContent { { new StringContent("não é áudio"), "file", "notas.txt" } };
        var recusado = await Http.PostAsync("/separate", texto);
        Assert.Equal(HttpStatusCode.BadRequest, recusado.StatusCode);
        Assert.Equal("INVALID_FILE_FORMAT", await ServidorDeTeste.CodigoDeErroAsync(recusado));
        Assert.Equal("INVALID_FILE_FORMAT", await ServidorDeTeste.CodigoDeErroAsync(
            await Http.PostAsJsonAsync("/separate", new { file = "x" })));
        Assert.Equal("JOB_NOT_FOUND", await ServidorDeTeste.CodigoDeErroAsync(await Http.GetAsync("/separate/nada")));
    }

    [Fact]
    public async Task Undecodable_upload_fails_with_its_error_envelope()
    {
        // Text bytes under an .mp3 name still pass the upload and get a job id. The failure comes
        // later, during decoding, so it shows up as the job's error envelope instead of an HTTP
        // 400.
        var id = (await S.EnviarAsync("isto não é um mp3"u8.ToArray(), "quebrada.mp3")).GetProperty("job_id").GetString();

        var job = await S.EsperarAsync($"/separate/{id}");

        Assert.Equal("failed", job.GetProperty("status").GetString());
        Assert.Equal("INVALID_FILE_FORMAT", job.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Stem_downloads_as_wav_with_ranges()
    {
        var id = await fixture.MusicaAsync();

        // A stem can be named with or without ".wav", and the body is a WAV file whose first four
        // bytes read "RIFF".
        var resposta = await Http.GetAsync($"/separate/{id}/stems/vocals.wav");
        Assert.Equal(HttpStatusCode.OK, resposta.StatusCode);
        Assert.Equal("audio/wav", resposta.Content.Headers.ContentType!.MediaType);
        Assert.Equal("vocals.wav", resposta.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal("RIFF"u8.ToArray(), (await resposta.Content.ReadAsByteArrayAsync())[..4]);

        // Bytes 0–3 of a stem are asked for, and the answer must be 206 Partial Content instead of
        // the whole file.
        var parte = new HttpRequestMessage(HttpMethod.Get, $"/separate/{id}/stems/bass") { Headers = { Range = new RangeHeaderValue(0, 3) } };
        Assert.Equal(HttpStatusCode.PartialContent, (await Http.SendAsync(parte)).StatusCode);
        // The stem name decodes to "../api_key". It is answered like a missing job, so no file
        // outside the stem list is served.
        Assert.Equal("JOB_NOT_FOUND", await ServidorDeTeste.CodigoDeErroAsync(await Http.GetAsync($"/separate/{id}/stems/..%2Fapi_key")));
    }

    [Fact]
    public async Task Chord_sheet_is_validated_then_aligned_to_lrc_and_chords()
    {
        var id = await fixture.MusicaAsync();

        // Posting a cifra returns 202 with its own cifra job id. The alignment finishes later, so
        // the test polls that id under the song.
        var criada = await Http.PostAsJsonAsync($"/separate/{id}/cifra", new { content = Cifra });
        Assert.Equal(HttpStatusCode.Accepted, criada.StatusCode);
        var cifraId = (await criada.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("cifra_job_id").GetString();
        var cifra = await S.EsperarAsync($"/separate/{id}/cifra/{cifraId}");

        Assert.Equal("done", cifra.GetProperty("status").GetString());
        // ApiJson.Options is used so property names and casing match how the server serialized the
        // chords.
        var chords = cifra.GetProperty("chords").Deserialize<List<ChordEntry>>(ApiJson.Options)!;
        var linhas = LyricsPreview.Build(cifra.GetProperty("lrc").GetString()!, chords);
        // Only lyric lines become preview lines. The "[Intro]" header and the chord lines don't
        // appear as text.
        Assert.Equal(["Quando a noite cai", "Eu canto sozinho"], linhas.Select(l => l.Text));
        Assert.Equal(["G", "D/F#", null, "Em"], linhas[0].Words.Select(w => w.Chord));
        Assert.Equal(["C", null, "G"], linhas[1].Words.Select(w => w.Chord));

        // A sheet with chord lines and no lyric line is refused with 400 and INVALID_CIFRA. So is
        // a plain-text body that is not JSON.
        var invalida = await Http.PostAsJsonAsync($"/separate/{id}/cifra", new { content = "G  D  Em\n\n" });
        Assert.Equal(HttpStatusCode.BadRequest, invalida.StatusCode);
        Assert.Equal("INVALID_CIFRA", await ServidorDeTeste.CodigoDeErroAsync(invalida));
        Assert.Equal("INVALID_CIFRA", await ServidorDeTeste.CodigoDeErroAsync(
            await Http.PostAsync($"/separate/{id}/cifra", new StringContent("texto solto"))));
        Assert.Equal("CIFRA_JOB_NOT_FOUND", await ServidorDeTeste.CodigoDeErroAsync(await Http.GetAsync($"/separate/{id}/cifra/outra")));
    }

    [Fact]
    public async Task Resync_turns_a_vocals_take_into_a_done_job_and_an_aligned_cifra()
    {
        // The resync endpoint takes a ready vocals take plus the sheet in one multipart form. It
        // creates a job with the vocals as its only stem and starts an alignment, with no
        // separation step.
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(ServidorDeTeste.Wav(1, 44100, 2)), "vocals", "vocals.wav" },
            { new StringContent(Cifra), "content" },
        };
        var resposta = await Http.PostAsync("/separate/resync-for-cifra", form);
        Assert.Equal(HttpStatusCode.Accepted, resposta.StatusCode);
        var json = await resposta.Content.ReadFromJsonAsync<JsonElement>();
        var id = json.GetProperty("job_id").GetString();

        var cifra = await S.EsperarAsync($"/separate/{id}/cifra/{json.GetProperty("cifra_job_id").GetString()}");
        Assert.Equal("done", cifra.GetProperty("status").GetString());
        // The aligned LRC starts at the zero timestamp.
        Assert.StartsWith("[00:00.00]", cifra.GetProperty("lrc").GetString());
        var job = await Http.GetFromJsonAsync<JsonElement>($"/separate/{id}");
        Assert.Equal(["vocals"], job.GetProperty("stems").EnumerateArray().Select(s => s.GetString()));

        // A form with the sheet but no vocals part is refused as INVALID_FILE_FORMAT.
        using var semVoz = new MultipartFormDataContent { { new StringContent(Cifra), "content" } };
        Assert.Equal("INVALID_FILE_FORMAT", await ServidorDeTeste.CodigoDeErroAsync(await Http.PostAsync("/separate/resync-for-cifra", semVoz)));
    }

    [Fact]
    public async Task Song_state_is_read_saved_and_checked()
    {
        var id = await fixture.MusicaAsync();
        var inicial = await Http.GetFromJsonAsync<JsonElement>($"/separate/{id}/state");
        // A new song reports saved=false until a PUT. Guitar is muted in the default mix; for the
        // mono tone it is also listed in the upload test's empty_stems.
        Assert.False(inicial.GetProperty("saved").GetBoolean());
        Assert.True(inicial.GetProperty("mix").GetProperty("stems").GetProperty("guitar").GetProperty("muted").GetBoolean());

        // This body checks how a save is normalized. The title is trimmed ("  Outra  " becomes
        // "Outra"). The volume 0.12345 comes back as 0.123. A stem left out (drums) keeps volume
        // 1.0. The other mix fields are stored as sent.
        var salvo = await (await Http.PutAsJsonAsync($"/separate/{id}/state", new
        {
            titulo = "  Outra  ", artista = "Banda",
            mix = new { stems = new { vocals = new { volume = 0.12345, muted = true } }, lyrics_offset_ms = -1200, tom_manual = "F#m", genero_tag = "Rock", bpm = 96.5 },
        })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(salvo.GetProperty("saved").GetBoolean());
        Assert.Equal("Outra", salvo.GetProperty("titulo").GetString());
        var mix = salvo.GetProperty("mix");
        Assert.Equal(0.123, mix.GetProperty("stems").GetProperty("vocals").GetProperty("volume").GetDouble());
        Assert.Equal(1.0, mix.GetProperty("stems").GetProperty("drums").GetProperty("volume").GetDouble());
        Assert.Equal(-1200, mix.GetProperty("lyrics_offset_ms").GetInt32());
        Assert.Equal("F#m", mix.GetProperty("tom_manual").GetString());
        Assert.Equal(96.5, mix.GetProperty("bpm").GetDouble());
        Assert.Equal("F#m", (await Http.GetFromJsonAsync<JsonElement>($"/separate/{id}/state")).GetProperty("mix").GetProperty("tom_manual").GetString());

        // Each body breaks exactly one rule: a blank title, a lowercase key ("am"), a bpm of 500,
        // a lyrics offset of 30 001 ms (while -1200 was accepted), a volume above 1, or an unknown
        // stem name.
        object[] invalidos =
        [
            new { titulo = " ", mix = new { } },
            new { titulo = "T", mix = new { tom_manual = "am" } },
            new { titulo = "T", mix = new { bpm = 500 } },
            new { titulo = "T", mix = new { lyrics_offset_ms = 30_001 } },
            new { titulo = "T", mix = new { stems = new { vocals = new { volume = 1.5 } } } },
            new { titulo = "T", mix = new { stems = new { kazoo = new { muted = true } } } },
        ];
        foreach (var corpo in invalidos)
        {
            var resposta = await Http.PutAsJsonAsync($"/separate/{id}/state", corpo);
            Assert.Equal(HttpStatusCode.BadRequest, resposta.StatusCode);
            Assert.Equal("INVALID_STATE", await ServidorDeTeste.CodigoDeErroAsync(resposta));
        }
        // A truncated JSON body also gets INVALID_STATE, not a generic 400.
        Assert.Equal("INVALID_STATE", await ServidorDeTeste.CodigoDeErroAsync(
            await Http.PutAsync($"/separate/{id}/state", new StringContent("{", null, "application/json"))));
    }

    [Fact]
    public async Task Catalog_lists_done_songs_and_details_one_with_its_lyrics()
    {
        var id = await fixture.MusicaAsync();
        // A cifra is aligned first and awaited, so the catalog entry for this song has lyrics
        // before the catalog is read.
        var cifra = await Http.PostAsJsonAsync($"/separate/{id}/cifra", new { content = Cifra });
        await S.EsperarAsync($"/separate/{id}/cifra/{(await cifra.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("cifra_job_id").GetString()}");

        var catalogo = await Http.GetFromJsonAsync<JsonElement>("/catalog");
        // Single also asserts that the song appears exactly once in the catalog.
        var entrada = catalogo.EnumerateArray().Single(e => e.GetProperty("job_id").GetString() == id);
        Assert.True(entrada.GetProperty("has_lyrics").GetBoolean());
        Assert.All(catalogo.EnumerateArray(), e => Assert.NotEmpty(e.GetProperty("stems").EnumerateArray()));

        var detalhe = await Http.GetFromJsonAsync<JsonElement>($"/catalog/{id}");
        Assert.StartsWith("[00:00.00]", detalhe.GetProperty("lrc").GetString());
        Assert.NotEmpty(detalhe.GetProperty("chords").EnumerateArray());
        // The detail's mix has one entry per stem, six in all, the same count the requeue test
        // expects from a full separation.
        Assert.Equal(6, detalhe.GetProperty("mix").GetProperty("stems").EnumerateObject().Count());
        Assert.Equal("JOB_NOT_FOUND", await ServidorDeTeste.CodigoDeErroAsync(await Http.GetAsync("/catalog/nada")));
    }

    [Fact]
    public async Task Delete_cancels_the_running_separation_and_removes_the_song()
    {
        // A 12-second tone keeps the separation busy long enough that the delete reaches a job
        // that is still queued or running.
        var id = (await S.EnviarAsync(ServidorDeTeste.Wav(12))).GetProperty("job_id").GetString()!;
        await S.EsperarAsync($"/separate/{id}", "pending");

        Assert.Equal(HttpStatusCode.NoContent, (await Http.DeleteAsync($"/jobs/{id}")).StatusCode);

        Assert.Equal("JOB_NOT_FOUND", await ServidorDeTeste.CodigoDeErroAsync(await Http.GetAsync($"/separate/{id}")));
        // After the delete, the job's folder is gone and the queue no longer reports it as
        // current.
        Assert.False(Directory.Exists(S.App.Services.GetRequiredService<JobStorage>().JobDir(id)));
        Assert.False(S.App.Services.GetRequiredService<ZenleNo.Server.Jobs.JobQueue>().CurrentJobId == id);
        // A second delete of the same id gives JOB_NOT_FOUND, not another 204.
        Assert.Equal("JOB_NOT_FOUND", await ServidorDeTeste.CodigoDeErroAsync(await Http.DeleteAsync($"/jobs/{id}")));
    }

    [Fact]
    public async Task Pairing_key_guards_remote_callers_and_regenerates()
    {
        // CabecalhoRemoto marks a request as coming from another machine, which makes the key
        // check apply. The key header is added only when one is given.
        var remoto = (string url, string? chave) =>
        {
            var pedido = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { { ServidorDeTeste.CabecalhoRemoto, "1" } } };
            if (chave is not null) pedido.Headers.Add(ApiKeyMiddleware.HeaderName, chave);
            return Http.SendAsync(pedido);
        };
        // The pairing key lives as plain text in api_key.txt in the data directory, and it is 32
        // characters long.
        var chave = File.ReadAllText(Path.Combine(S.Options.DataDirectory, "api_key.txt"));

        Assert.Equal(32, chave.Length);
        var semChave = await remoto("/catalog", null);
        Assert.Equal(HttpStatusCode.Unauthorized, semChave.StatusCode);
        Assert.Equal("UNAUTHORIZED", await ServidorDeTeste.CodigoDeErroAsync(semChave));
        Assert.Equal(HttpStatusCode.OK, (await remoto("/catalog", chave)).StatusCode);
        // /healthz answers remote callers without a key, but /app routes refuse them with 403 even
        // with a valid key.
        Assert.Equal(HttpStatusCode.OK, (await remoto("/healthz", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await remoto("/app/runtime", chave)).StatusCode);

        // Regeneration is an /app route, so it needs the front header. The new key is returned in
        // the body.
        var gerar = new HttpRequestMessage(HttpMethod.Post, "/app/pairing/regenerate") { Headers = { { AppEndpoints.FrontHeader, "1" } } };
        var nova = (await (await Http.SendAsync(gerar)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("api_key").GetString()!;

        Assert.NotEqual(chave, nova);
        // The old key stops working at once, the new one works, and the file now holds the new
        // key.
        Assert.Equal(HttpStatusCode.Unauthorized, (await remoto("/catalog", chave)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await remoto("/catalog", nova)).StatusCode);
        Assert.Equal(nova, File.ReadAllText(Path.Combine(S.Options.DataDirectory, "api_key.txt")));
    }

    [Fact]
    public async Task App_routes_need_the_front_header_and_refuse_updates_while_busy()
    {
        Task<HttpResponseMessage> Post(string url) =>
            Http.SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Headers = { { AppEndpoints.FrontHeader, "1" } } });

        var semCabecalho = await Http.PostAsync("/app/update/check", null);
        Assert.Equal(HttpStatusCode.Forbidden, semCabecalho.StatusCode);
        Assert.Equal("FORBIDDEN", await ServidorDeTeste.CodigoDeErroAsync(semCabecalho));
        var runtime = await Http.GetFromJsonAsync<JsonElement>("/app/runtime");
        Assert.Equal("ready", runtime.GetProperty("state").GetString());
        // A download request is accepted with 202 even when the runtime is already ready.
        Assert.Equal(HttpStatusCode.Accepted, (await Post("/app/runtime/download")).StatusCode);
        var verificar = await Post("/app/update/check");
        Assert.Equal(HttpStatusCode.Accepted, verificar.StatusCode);
        // This server answers an update check with the state "not_supported".
        Assert.Equal("not_supported", (await verificar.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());

        // The 12-second upload keeps a job in progress, which marks the server busy. Applying an
        // update is refused with 409 and BusyCode.
        var id = (await S.EnviarAsync(ServidorDeTeste.Wav(12))).GetProperty("job_id").GetString();
        try
        {
            var ocupado = await Post("/app/update/apply");
            Assert.Equal(HttpStatusCode.Conflict, ocupado.StatusCode);
            Assert.Equal(AppEndpoints.BusyCode, await ServidorDeTeste.CodigoDeErroAsync(ocupado));
            Assert.True((await Http.GetFromJsonAsync<JsonElement>("/app/update")).GetProperty("busy").GetBoolean());
            var jobs = await Http.GetFromJsonAsync<JsonElement>("/app/jobs");
            Assert.Contains(jobs.EnumerateArray(), j => j.GetProperty("job_id").GetString() == id);
        }
        finally
        {
            // The delete sits in finally so the long job never stays in the shared fixture's
            // queue, where it would keep the server busy for later tests.
            await Http.DeleteAsync($"/jobs/{id}");
        }
    }

    [Fact]
    public async Task Unfinished_work_is_requeued_when_the_server_starts_again()
    {
        // One directory serves both servers, so the second one opens the first one's database and
        // job folders.
        var dados = Directory.CreateTempSubdirectory("zenleno-recupera-").FullName;
        string id;
        // The first server is disposed at the end of this block, before the second starts.
        await using (var primeiro = await ServidorDeTeste.IniciarAsync(dados))
        {
            using var escopo = primeiro.App.Services.CreateScope();
            var db = escopo.ServiceProvider.GetRequiredService<ValvafenDbContext>();
            // The row is written straight to the database as "processing" at 40 %, with its upload
            // file in place. To the next server it looks like work cut off by a shutdown.
            var job = new Job { Status = "processing", Progress = 40, Titulo = "Interrompida", OriginalFilename = "a.wav" };
            var storage = escopo.ServiceProvider.GetRequiredService<JobStorage>();
            storage.CreateJobDirs(job.Id);
            File.WriteAllBytes(storage.UploadPath(job.Id, ".wav"), ServidorDeTeste.Wav(1));
            db.Jobs.Add(job);
            await db.SaveChangesAsync();
            id = job.Id;
        }

        await using var segundo = await ServidorDeTeste.IniciarAsync(dados);
        // The second server has to find the unfinished job at startup and finish it without any
        // new request.
        var retomado = await segundo.EsperarAsync($"/separate/{id}");

        Assert.Equal("done", retomado.GetProperty("status").GetString());
        Assert.Equal(6, retomado.GetProperty("stems").GetArrayLength());
    }
}
