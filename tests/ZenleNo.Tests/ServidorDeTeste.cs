/*
 * Starts the real server in-process on a loopback port picked at run time, with a fresh temp data
 * directory and a runtime taken from stubs under the repository root. The helpers generate a WAV
 * tone, upload it as multipart form data to /separate, and poll a job URL until its status leaves
 * the active states. Together they let a test get a finished song in one call. A startup filter
 * lets a request claim a remote address through a header, for the access tests. Disposal releases
 * the client, then stops and disposes the app.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ZenleNo.Server;

namespace ZenleNo.Tests;

/// <summary>The real server on a free loopback port, with the worker stand-in as its runtime.</summary>
public sealed class ServidorDeTeste : IAsyncDisposable
{
    /// <summary>Requests with this header reach the pipeline as if sent from another machine.</summary>
    public const string CabecalhoRemoto = "X-Teste-Remoto";

    /// <summary>
    /// Walks up from the test output directory until it finds a folder that contains stubs.
    /// </summary>
    public static readonly string Raiz = AcharRaiz(AppContext.BaseDirectory);

    private ServidorDeTeste(ServerOptions options, WebApplication app)
    {
        Options = options;
        App = app;
        // The base address uses localhost, which is the Host name the pages accept.
        Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{options.Port}") };
    }

    public ServerOptions Options { get; }
    public WebApplication App { get; }
    public HttpClient Http { get; }

    /// <summary>
    /// A caller may pass an existing data directory; null gets a new temp directory for each
    /// server.
    /// </summary>
    public static async Task<ServidorDeTeste> IniciarAsync(string? dados = null, string culture = "pt-BR")
    {
        var options = new ServerOptions
        {
            DataDirectory = dados ?? Directory.CreateTempSubdirectory("zenleno-servidor-").FullName,
            RuntimePath = Path.Combine(Raiz, "stubs", "runtime"),
            BindAddress = "127.0.0.1",
            Port = PortaLivre(),
            Culture = culture,
        };
        // Logging is cleared, and RemotoFilter is registered as a startup filter so its middleware
        // runs ahead of the app's own pipeline.
        var app = await ServerHost.StartAsync(options, builder =>
        {
            builder.Logging.ClearProviders();
            builder.Services.AddTransient<IStartupFilter, RemotoFilter>();
        });
        return new ServidorDeTeste(options, app);
    }

    public static int PortaLivre()
    {
        // Port 0 lets the operating system choose a free port, which is read back before the
        // listener is stopped.
        var ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        var porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
        ouvinte.Stop();
        return porta;
    }

    /// <summary>A WAV tone that the test makes: 440 Hz plus 110 Hz, mono at 22.05 kHz by default.</summary>
    public static byte[] Wav(double segundos, int taxa = 22050, int canais = 1)
    {
        var caminho = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        // Two sine generators at gains 0.3 and 0.2 are mixed, and Take cuts the signal to the
        // requested length.
        var tom = new MixingSampleProvider([
            new SignalGenerator(taxa, canais) { Frequency = 440, Gain = 0.3 },
            new SignalGenerator(taxa, canais) { Frequency = 110, Gain = 0.2 },
        ]).Take(TimeSpan.FromSeconds(segundos));
        // The 16-bit file is written to a temp path, read back into memory, then deleted.
        WaveFileWriter.CreateWaveFile16(caminho, tom);
        var bytes = File.ReadAllBytes(caminho);
        File.Delete(caminho);
        return bytes;
    }

    public async Task<JsonElement> EnviarAsync(byte[] audio, string nome = "musica.wav", string? titulo = "Teste",
        string origem = "app")
    {
        // A null title is sent as an empty string.
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(audio), "file", nome },
            { new StringContent(titulo ?? ""), "titulo" },
            { new StringContent("Artista"), "artista" },
            { new StringContent(origem), "origem" },
        };
        var resposta = await Http.PostAsync("/separate", form);
        // Anything other than 202 Accepted fails the calling test here.
        Assert.Equal(HttpStatusCode.Accepted, resposta.StatusCode);
        return await resposta.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Polls <paramref name="url"/> until its status is none of <paramref name="ativos"/>.</summary>
    public async Task<JsonElement> EsperarAsync(string url, params string[] ativos)
    {
        // With no states given, the job stages pending, processing, analyzing and aligning count
        // as still running.
        ativos = ativos.Length > 0 ? ativos : ["pending", "processing", "analyzing", "aligning"];
        // Polls every 200 ms for up to 90 seconds, then throws TimeoutException with the URL.
        for (var limite = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < limite; await Task.Delay(200))
        {
            var json = await Http.GetFromJsonAsync<JsonElement>(url);
            if (!ativos.Contains(json.GetProperty("status").GetString())) return json;
        }
        throw new TimeoutException(url);
    }

    public async Task<string> MusicaProntaAsync(double segundos = 1.5)
    {
        var id = (await EnviarAsync(Wav(segundos))).GetProperty("job_id").GetString()!;
        Assert.Equal("done", (await EsperarAsync($"/separate/{id}")).GetProperty("status").GetString());
        return id;
    }

    /// <summary>
    /// Reads the error code from a body shaped like {"error":{"code":...}}.
    /// </summary>
    public static async Task<string> CodigoDeErroAsync(HttpResponseMessage resposta) =>
        (await resposta.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetProperty("code").GetString()!;

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }

    private static string AcharRaiz(string pasta) =>
        Directory.Exists(Path.Combine(pasta, "stubs")) ? pasta : AcharRaiz(Path.GetDirectoryName(pasta.TrimEnd('/'))!);

    private sealed class RemotoFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, proximo) =>
            {
                // Only the presence of the header counts; its value is ignored.
                if (context.Request.Headers.ContainsKey(CabecalhoRemoto))
                    context.Connection.RemoteIpAddress = IPAddress.Parse("203.0.113.9");
                return proximo(context);
            });
            // next(app) is called after Use, so this middleware comes before everything the app
            // adds.
            next(app);
        };
    }
}
