/*
 * Exercises the server's HTML pages end to end over HTTP: the library page and its list fragment,
 * the pairing page with its QR payload, and the song page when finished, pending or missing. It
 * also checks the rule that pages answer only the local machine, and that the server culture picks
 * the page language. Most tests share one ServidorFixture server, but the culture test starts its
 * own server for each culture. The last test scans the desktop and server source trees for text
 * keys used by C#, Razor views and scripts, then checks that each supported language's own
 * resource set holds every key.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using ZenleNo.Server.App;
using ZenleNo.Server.Data;
using ZenleNo.Server.Recursos;

namespace ZenleNo.Tests;

/// <summary>
/// One server is shared by every test in the class, so pages may list songs from other tests;
/// assertions look for their own id, not an exact list.
/// </summary>
public class PaginasTests(ServidorFixture fixture) : IClassFixture<ServidorFixture>
{
    private ServidorDeTeste S => fixture.Servidor;
    private HttpClient Http => fixture.Servidor.Http;

    [Fact]
    public async Task Library_page_lists_songs_with_the_upload_form_and_its_list_handler()
    {
        var id = await fixture.MusicaAsync();

        var pagina = await Http.GetStringAsync("/");

        // The expected attribute is built from the running options, so the check follows whatever
        // MaxUploadBytes the server was started with.
        Assert.Contains($"data-max-bytes=\"{S.Options.MaxUploadBytes}\"", pagina);
        Assert.Contains("Escolha um arquivo MP3, M4A ou WAV (até 100 MB)", pagina);
        Assert.Contains($"href=\"/musicas/{id}\"", pagina);
        // The page embeds JSON for its script: translated status labels, the error-code table and
        // the runtime state, which must read ready here.
        Assert.Contains("\"Status_NaFila\":\"Na fila\"", pagina);
        Assert.Contains("\"INVALID_FILE_FORMAT\":", pagina);
        Assert.Contains("\"runtime\":{\"state\":\"ready\"", pagina);
        Assert.Contains("src=\"/js/library.js?v=", pagina);
        // While the runtime is ready, the upload form must not be rendered inside a disabled
        // fieldset.
        Assert.DoesNotContain("<fieldset disabled", pagina);

        // The List handler returns only the song-list fragment with no html shell, and that
        // fragment carries the delete attribute for the song.
        var lista = await Http.GetStringAsync("/?handler=List");
        Assert.StartsWith("<div class=\"song-list\" data-active=", lista);
        Assert.Contains($"data-delete=\"{id}\"", lista);
        Assert.DoesNotContain("<html", lista);
        Assert.Equal(HttpStatusCode.OK, (await Http.GetAsync("/js/library.js")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Http.GetAsync("/css/site.css")).StatusCode);
    }

    [Fact]
    public async Task Pairing_page_shows_the_qr_of_the_payload_and_the_key()
    {
        var pagina = await Http.GetStringAsync("/parear");

        // The key is read from api_key.txt in the server's data directory, so the page must show
        // the same key the server stored.
        var chave = File.ReadAllText(Path.Combine(S.Options.DataDirectory, "api_key.txt"));
        Assert.Contains($"id=\"pair-key\" data-copy=\"{chave}\"", pagina);
        Assert.Contains("<svg", pagina);
        // The payload attribute holds HTML-encoded JSON, so it is decoded and parsed before its k
        // property is compared with the key.
        var payload = WebUtility.HtmlDecode(Regex.Match(pagina, "data-payload=\"([^\"]*)\"").Groups[1].Value);
        Assert.Equal(chave, JsonDocument.Parse(payload).RootElement.GetProperty("k").GetString());
        Assert.Contains("src=\"/js/parear.js?v=", pagina);
    }

    [Fact]
    public async Task Song_page_shows_mixer_state_and_lyrics_with_chords_when_done()
    {
        var id = await fixture.MusicaAsync();
        // Posting a chord sheet returns a separate cifra_job_id, which is polled until it leaves
        // the active states before the page is fetched.
        var cifra = await (await Http.PostAsJsonAsync($"/separate/{id}/cifra", new { content = "G        D\nQuando a noite cai\n" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        await S.EsperarAsync($"/separate/{id}/cifra/{cifra.GetProperty("cifra_job_id").GetString()}");

        var pagina = await Http.GetStringAsync($"/musicas/{id}");

        Assert.Contains("data-stem=\"vocals\"", pagina);
        Assert.Contains($"src=\"/separate/{id}/stems/bass\"", pagina);
        Assert.Contains("window.__VALVAFEN.songState = {\"job_id\":", pagina);
        Assert.Contains("id=\"state-form\"", pagina);
        // Chords are placed by column: G at column 0 lands on Quando, and D at column 9 lands on
        // noite, which starts at column 9 of the lyric line.
        Assert.Contains("<b class=\"chord\">G</b>Quando", pagina);
        Assert.Contains("<b class=\"chord\">D</b>noite", pagina);
        Assert.Contains("Concluída", pagina);
    }

    [Fact]
    public async Task Song_page_shows_status_while_pending_and_404_when_missing()
    {
        // The job row is inserted directly through a scoped DbContext so the song stays pending at
        // 30 percent; the scope is disposed before any request.
        using (var escopo = S.App.Services.CreateScope())
        {
            var db = escopo.ServiceProvider.GetRequiredService<ValvafenDbContext>();
            db.Jobs.Add(new Job { Id = "na-fila", Titulo = "Esperando", Progress = 30 });
            await db.SaveChangesAsync();
        }

        var pendente = await Http.GetStringAsync("/musicas/na-fila");
        Assert.Contains("Na fila", pendente);
        // Progress 30 is rendered as the bar width 30%, and no stem controls appear until the job
        // is done.
        Assert.Contains("style=\"width:30%\"", pendente);
        Assert.DoesNotContain("data-stem=", pendente);

        var faltando = await Http.GetAsync("/musicas/nenhuma");
        Assert.Equal(HttpStatusCode.NotFound, faltando.StatusCode);
        Assert.Contains("Música não encontrada", await faltando.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Pages_are_refused_to_callers_that_are_not_this_pc()
    {
        // The test header makes RemotoFilter give the request a non-loopback remote address, and
        // the pairing page answers 403 with the localized message.
        var pedido = new HttpRequestMessage(HttpMethod.Get, "/parear") { Headers = { { ServidorDeTeste.CabecalhoRemoto, "1" } } };
        var resposta = await Http.SendAsync(pedido);

        Assert.Equal(HttpStatusCode.Forbidden, resposta.StatusCode);
        Assert.Contains(Textos.Get("Acesso_SoNestePc"), await resposta.Content.ReadAsStringAsync());
        // A loopback request whose Host header names another host is refused as well.
        var outroNome = new HttpRequestMessage(HttpMethod.Get, "/") { Headers = { Host = "exemplo.test" } };
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(outroNome)).StatusCode);
    }

    [Theory]
    [InlineData("en-US", "Library", "Connect phone")]
    [InlineData("es-419", "Canciones", "Conectar celular")]
    public async Task The_server_culture_sets_the_language_of_the_pages(string cultura, string biblioteca, string parear)
    {
        // A separate server is started for each culture and disposed when the test ends, leaving
        // the shared fixture untouched.
        await using var servidor = await ServidorDeTeste.IniciarAsync(culture: cultura);

        var pagina = await servidor.Http.GetStringAsync("/");

        Assert.Contains($"<html lang=\"{cultura}\">", pagina);
        Assert.Contains(biblioteca, pagina);
        Assert.Contains(parear, pagina);
        Assert.Contains(Traduzido(cultura, "Js_Status_NaFila"), pagina);
    }

    [Fact]
    public void Every_key_the_code_views_and_scripts_use_exists_in_each_language()
    {
        // Patterns per file type: Textos.Get or Format with a literal key in C#, T or H indexers
        // in Razor views, and t calls in scripts.
        var padroes = new Dictionary<string, string[]>
        {
            ["*.cs"] = [@"Textos\.(?:Get|Format)\(""(\w+)""[,)]"],
            ["*.cshtml"] = [@"\b[TH]\[""(\w+)"""],
            ["*.js"] = [@"\bt\('(\w+)'"],
        };
        // Keys built at runtime cannot be found by the scan, so the Erro_ error codes and the stem
        // and origin names are seeded by hand.
        var chaves = new HashSet<string>(FrontText.ErrorCodeList.Select(c => "Erro_" + c)
            .Concat(["Stem_vocals", "Stem_drums", "Stem_bass", "Stem_guitar", "Stem_piano", "Stem_other", "Origem_PC", "Origem_Celular"]));
        foreach (var pasta in new[] { "src/ZenleNo.Desktop", "src/ZenleNo.Server" })
            foreach (var (filtro, regexes) in padroes)
                foreach (var arquivo in Directory.EnumerateFiles(Path.Combine(ServidorDeTeste.Raiz, pasta), filtro, SearchOption.AllDirectories)
                             .Where(a => !a.Contains("/bin/") && !a.Contains("/obj/") && !a.EndsWith(".g.cs")))
                    foreach (var regex in regexes)
                        foreach (Match m in Regex.Matches(File.ReadAllText(arquivo), regex))
                            chaves.Add(filtro == "*.js" ? Textos.PrefixoJs + m.Groups[1].Value : m.Groups[1].Value);

        // A broken pattern or wrong root would find few keys and let the loop below pass
        // trivially; the count guards against that.
        Assert.True(chaves.Count > 150);
        foreach (var cultura in Idiomas.Suportados)
        {
            // The default language lives in the invariant resources, and tryParents false keeps a
            // key missing from one language from being hidden by fallback.
            var conjunto = Textos.Gerenciador.GetResourceSet(
                cultura == Idiomas.Padrao ? CultureInfo.InvariantCulture : new CultureInfo(cultura), true, tryParents: false)!;
            Assert.Empty(chaves.Where(c => conjunto.GetString(c) is null).Select(c => $"{cultura}: {c}"));
        }
    }

    /// <summary>
    /// Unlike the key check, this lookup allows parent-culture fallback.
    /// </summary>
    private static string Traduzido(string cultura, string chave) =>
        Textos.Gerenciador.GetString(chave, new CultureInfo(cultura))!;
}
