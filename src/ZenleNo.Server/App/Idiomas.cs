using System.Globalization;

namespace ZenleNo.Server.App;

/// <summary>Os idiomas que o front suporta.</summary>
public static class Idiomas
{
    /// <summary>O primeiro da lista é o padrão do app.</summary>
    public static readonly IReadOnlyList<string> Suportados = ["pt-BR", "en-US", "es-419"];

    /// <summary>O padrão do app, também o fim da cadeia quando o idioma do usuário não dá certo.</summary>
    public const string Padrao = "pt-BR";

    /// <summary>Acha o idioma a usar. Aceita o dos arquivos (ex.: "es"), o do navegador (ex.: "en") ou null (cai no <see cref="CultureInfo.CurrentUICulture"/> do servidor).</summary>
    public static CultureInfo Resolver(string? nome)
    {
        var culture = CultureInfo.CurrentUICulture;
        if (!string.IsNullOrWhiteSpace(nome))
        {
            // An unknown name returns the default directly and skips the language mapping below.
            try { culture = CultureInfo.GetCultureInfo(nome.Trim()); }
            catch (CultureNotFoundException) { return CultureInfo.GetCultureInfo(Padrao); }
        }
        // Only the language part matters, so "en-GB" becomes "en-US" and "es-MX" becomes "es-419".
        // Any other language, such as "fr-FR", becomes pt-BR.
        var mapeado = culture.TwoLetterISOLanguageName switch
        {
            "en" => "en-US",
            "es" => "es-419",
            _ => Padrao,
        };
        return CultureInfo.GetCultureInfo(mapeado);
    }

    /// <summary>Aplica o idioma na thread e como padrão das novas threads. Devolve o que foi efetivamente usado.</summary>
    public static CultureInfo Aplicar(string? preferido)
    {
        var culture = Resolver(preferido);
        // The defaults cover threads created later, including pool threads. The current thread
        // still needs its own pair set, because it already has a culture.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        return culture;
    }
}
