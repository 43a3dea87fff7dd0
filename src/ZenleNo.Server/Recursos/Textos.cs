using System.Collections;
using System.Globalization;
using System.Resources;

namespace ZenleNo.Server.Recursos;

/// <summary>
/// Acesso aos textos de interface (Textos.resources). A cultura vem de CurrentUICulture.
/// Chaves com prefixo Js_ são destinadas ao JS.
/// </summary>
public sealed class Textos
{
    public const string PrefixoJs = "Js_";

    /// <summary>Gerenciador dos recursos ZenleNo.Server.Recursos.Textos.</summary>
    public static ResourceManager Gerenciador { get; } = new(typeof(Textos));

    private Textos() { }

    /// <summary>Texto na cultura atual (UI); devolve a própria chave se o recurso não existir (falha visível).</summary>
    public static string Get(string chave) => Gerenciador.GetString(chave, CultureInfo.CurrentUICulture) ?? chave;

    /// <summary>
    /// Numbers and dates follow CurrentCulture, while the text itself follows CurrentUICulture.
    /// </summary>
    public static string Format(string chave, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(chave), args);

    /// <summary>
    /// Textos na cultura atual das chaves (listadas no recurso invariante) com o prefixo
    /// informado, indexados pela chave sem o prefixo.
    /// </summary>
    public static Dictionary<string, string> ComPrefixo(string prefixo)
    {
        var campos = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are listed from the invariant set, so a key must exist there to appear. Values are
        // then looked up in the current UI culture.
        var rs = Gerenciador.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: true);
        if (rs is null) return campos;

        foreach (DictionaryEntry entrada in rs)
            if (entrada.Key is string chave && chave.StartsWith(prefixo, StringComparison.Ordinal))
                campos[chave[prefixo.Length..]] = Get(chave);

        return campos;
    }
}
