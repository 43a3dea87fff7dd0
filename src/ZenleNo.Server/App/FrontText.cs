using ZenleNo.Server.Recursos;
using ZenleNo.Server.Api;
using Microsoft.AspNetCore.Mvc;

namespace ZenleNo.Server.App;

/// <summary>Textos da interface no front: erros, status, origem e stems.</summary>
public static class FrontText
{
    /// <summary>Os códigos de erro que o front sabe rotular.</summary>
    public static readonly IReadOnlyList<string> ErrorCodeList =
    [
        "UNAUTHORIZED", "JOB_NOT_FOUND", "JOB_NOT_READY", "INVALID_FILE_FORMAT",
        "FILE_TOO_LARGE", "INVALID_CIFRA", "CIFRA_JOB_NOT_FOUND", "SEPARATION_FAILED",
        "ALIGNMENT_FAILED", "TIMEOUT", "RUNTIME_NOT_READY", "INVALID_STATE",
        "BAD_REQUEST", "NOT_FOUND", "METHOD_NOT_ALLOWED", "INTERNAL_ERROR",
        "UPDATE_BLOCKED_BUSY", "FORBIDDEN", "NETWORK"
    ];

    /// <summary>Mapa código, mensagem, vindo do <c>Erro_*</c> dos <c>.resx</c>.</summary>
    public static IReadOnlyDictionary<string, string> Errors =>
        ErrorCodeList.ToDictionary(code => code, code => Textos.Get("Erro_" + code));

    /// <summary>A mensagem do código de erro no idioma corrente; código desconhecido cai em INTERNAL_ERROR.</summary>
    public static string Error(string code) =>
        Textos.Get("Erro_" + (code is not null && ErrorCodeList.Contains(code) ? code : "INTERNAL_ERROR"));

    /// <summary>Rótulo do status do job.</summary>
    public static string JobStatus(string status) => status switch
    {
        "pending" => Textos.Get("Js_Status_NaFila"),
        "processing" => Textos.Get("Js_Status_Separando"),
        "analyzing" => Textos.Get("Js_Status_Analisando"),
        "done" => Textos.Get("Js_Status_Pronta"),
        "failed" => Textos.Get("Js_Status_Falhou"),
        _ => status
    };

    /// <summary>Rótulo do status da cifra.</summary>
    public static string CifraStatus(string status) => status switch
    {
        "pending" => Textos.Get("Js_Status_NaFila"),
        "aligning" => Textos.Get("Js_Status_Sincronizando"),
        "done" => Textos.Get("Js_Status_Concluida"),
        "failed" => Textos.Get("Js_Status_Falhou"),
        _ => status
    };

    /// <summary>Quem enviou a música.</summary>
    public static string Origin(string origem) =>
        Textos.Get(origem == "front" ? "Origem_PC" : "Origem_Celular");

    /// <summary>Nome do stem para exibição.</summary>
    public static string Stem(string stem) => stem switch
    {
        "vocals" => Textos.Get("Stem_vocals"),
        "drums" => Textos.Get("Stem_drums"),
        "bass" => Textos.Get("Stem_bass"),
        "guitar" => Textos.Get("Stem_guitar"),
        "piano" => Textos.Get("Stem_piano"),
        "other" => Textos.Get("Stem_other"),
        _ => stem
    };

    /// <summary>Se o job ainda está ocupado.</summary>
    public static bool IsActive(string jobStatus) =>
        jobStatus is "pending" or "processing" or "analyzing";

    /// <summary>
    /// This is read once, when the type initializes, so later changes to the machine's time zone
    /// are not seen until restart. Date treats any input Kind, including Unspecified values, as
    /// UTC, and "g" follows CurrentCulture, which is the culture Idiomas.Aplicar sets.
    /// </summary>
    private static readonly TimeZoneInfo Local = TimeZoneInfo.Local;

    /// <summary>UTC para a hora local, no formato de data e hora curto do idioma corrente.</summary>
    public static string Date(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Local).ToString("g");
}
