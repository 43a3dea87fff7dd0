using System.Reflection;

namespace ZenleNo.Server;

/// <summary>
/// Lo que necesita el host autoalojado.
/// </summary>
public sealed class ServerOptions
{
    public const int DefaultPort = 47800;

    public string? TorchHome { get; set; }

    public string? HfHome { get; set; }

    public string DataDirectory { get; set; } = DefaultDataDirectory;

    /// <summary>Carpeta local del runtime Python. Vacía en modo headless.</summary>
    public string RuntimePath { get; set; } = "";

    /// <summary>Paquetes añadidos a la ruta del proceso hijo Python.</summary>
    public string? PythonPathExtra { get; set; }

    /// <summary>Raíz del contenido servido. Nula → directorio base de la aplicación.</summary>
    public string? ContentRootPath { get; set; }

    /// <summary>Cultura del servidor, aplicada a toda petición.</summary>
    public string? Culture { get; set; }

    /// <summary>Entorno de hospedaje ("Development" activa las páginas con el stack del error).</summary>
    public string? EnvironmentName { get; set; }

    public int Port { get; set; } = DefaultPort;

    /// <summary>Dirección de escucha del autoalojado: "0.0.0.0" (cualquiera), "localhost" o una
    /// dirección concreta.</summary>
    public string BindAddress { get; set; } = "0.0.0.0";

    public string MachineName { get; set; } = Environment.MachineName;

    public string Version { get; set; } = DefaultVersion;

    /// <summary>
    /// The default job timeout is thirty minutes.
    /// </summary>
    public TimeSpan JobTimeout { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// 100 MiB is the regular upload cap; the Kestrel body limit is derived from the larger of this
    /// and the resync cap.
    /// </summary>
    public long MaxUploadBytes { get; set; } = 100L * 1024 * 1024;

    /// <summary>Audio(s) de resincronización: varios ensayos.</summary>
    public long MaxResyncUploadBytes { get; set; } = 500L * 1024 * 1024;

    public string ListenUrl => $"http://{BindAddress}:{Port}";

    public string LocalUrl => $"http://localhost:{Port}";

    public static string DefaultDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenleNoData");

    /// <summary>Versión informativa del ensamblado sin el sufijo tras '+'; si no hay, la
    /// versión del ensamblado.</summary>
    public static string DefaultVersion
    {
        get
        {
            var informational = typeof(ServerOptions).Assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrEmpty(informational))
            {
                var plus = informational.IndexOf('+');
                // Everything from '+' on is dropped, so "1.2.3+abc" becomes "1.2.3".
                return plus < 0 ? informational : informational[..plus];
            }
            // Without an informational version, three version components are used, falling back to
            // "0.0.0" when there is no version at all.
            return typeof(ServerOptions).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }
}
