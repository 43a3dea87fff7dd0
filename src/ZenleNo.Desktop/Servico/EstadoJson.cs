using System.Text.Json;

namespace ZenleNo.Desktop.Servico;

/// <summary>
/// Leitura/escrita tolerante dos JSONs de estado locais: arquivo ausente ou
/// ilegível vira o padrão, e a gravação vai por arquivo temporário + troca
/// (<c>File.Move</c> com sobrescrita).
/// </summary>
public static class EstadoJson
{
    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    /// <summary>
    /// A missing file, a JSON null or unreadable content all return new T(); this never throws.
    /// </summary>
    public static T Ler<T>(string caminho) where T : new()
    {
        try
        {
            if (File.Exists(caminho))
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(caminho), Opcoes) ?? new T();
            }
        }
        catch (Exception exceção)
        {
            LogArquivo.Registrar($"Estado ilegível em {caminho}; usando o padrão. {exceção.Message}", "EstadoJson");
        }
        return new T();
    }

    /// <summary>
    /// Failures are logged and swallowed, so a failed save leaves the previous file as it was.
    /// </summary>
    public static void Gravar<T>(string caminho, T valor)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            // The temporary file sits beside the target, so the Move stays on the same volume and
            // replaces the file in one step.
            var temporario = caminho + ".tmp";
            File.WriteAllText(temporario, JsonSerializer.Serialize(valor, Opcoes));
            File.Move(temporario, caminho, overwrite: true);
        }
        catch (Exception exceção)
        {
            LogArquivo.Registrar(exceção, "EstadoJson");
        }
    }
}
