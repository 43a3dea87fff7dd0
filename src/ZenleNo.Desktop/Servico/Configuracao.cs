using Microsoft.Extensions.Configuration;
using ZenleNo.Server;

namespace ZenleNo.Desktop.Servico;

/// <summary>
/// Configuração do aplicativo (<c>appsettings.json</c> da pasta do programa, depois o
/// do diretório de dados, depois variáveis de ambiente com o prefixo
/// <see cref="PrefixoAmbiente"/>).
/// </summary>
public sealed class Configuracao
{
    public const string PrefixoAmbiente = "ZENLENO_";
    public const string UrlFeedPadrao = "https://downloads.example/decompose/desktop";
    public const string UrlManifestoPadrao = "https://downloads.example/decompose/runtime/runtime.json";

    public required string DiretorioDados { get; init; }

    public required string UrlFeed { get; init; }

    /// <summary>
    /// Manifesto (<c>runtime.json</c>) do runtime Python usado pelo <c>RuntimeManager</c>.
    /// </summary>
    public required string UrlManifesto { get; init; }

    /// <summary>
    /// Código de cultura do idioma escolhido; <c>null</c> quando não configurado.
    /// </summary>
    public string? Idioma { get; init; }

    public static Configuracao Carregar()
    {
        var baseDir = AppContext.BaseDirectory;
        // A first pass reads only DataDirectory, because the second appsettings.json lives inside
        // that directory.
        var configBase = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(baseDir, "appsettings.json"), optional: true)
            .AddEnvironmentVariables(PrefixoAmbiente)
            .Build();
        var dados = Valor(configBase["DataDirectory"]) ?? ServerOptions.DefaultDataDirectory;
        // Later sources override earlier ones: the data-directory file overrides the program file,
        // and environment variables override both. Variables are read without the prefix, e.g.
        // ZENLENO_Idioma becomes Idioma.
        var config = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(baseDir, "appsettings.json"), optional: true)
            .AddJsonFile(Path.Combine(dados, "appsettings.json"), optional: true)
            .AddEnvironmentVariables(PrefixoAmbiente)
            .Build();

        return new Configuracao
        {
            DiretorioDados = Path.GetFullPath(dados),
            UrlFeed = Valor(config["Atualizacao:UrlFeed"]) ?? UrlFeedPadrao,
            UrlManifesto = Valor(config["Runtime:UrlManifesto"]) ?? UrlManifestoPadrao,
            Idioma = Valor(config["Idioma"])
        };
    }

    /// <summary>
    /// Blank or whitespace-only values count as unset and fall back to the default.
    /// </summary>
    private static string? Valor(string? valor)
        => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
}
