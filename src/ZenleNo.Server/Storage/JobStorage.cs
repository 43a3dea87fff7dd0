/*
 * Builds every per-job path from the configured data directory: each job lives in jobs/<jobId>,
 * holding the upload, input.wav, a stems folder of wav files and a cifra folder of txt files,
 * while temporary files go to tmp. Only CreateJobDirs, NewTempFile and DeleteJobDirAsync create or
 * remove directories.
 */
namespace ZenleNo.Server.Storage;

/// <summary>
/// Mapa de pastas do servidor (dir de dados configurável). Todo I/O de disco passa por aqui.
/// </summary>
public sealed class JobStorage
{
    public JobStorage(ServerOptions options)
    {
        DataDirectory = options.DataDirectory;
        JobsRoot = Path.Combine(DataDirectory, "jobs");
        TempDirectory = Path.Combine(DataDirectory, "tmp");
    }

    public string DataDirectory { get; }
    public string JobsRoot { get; }
    public string TempDirectory { get; }

    public static readonly IReadOnlyList<string> AllowedStems =
        new[] { "vocals", "drums", "bass", "guitar", "piano", "other" };

    public string JobDir(string jobId) => Path.Combine(JobsRoot, jobId);
    public string UploadPath(string jobId, string extension) => Path.Combine(JobDir(jobId), "upload" + extension);
    public string InputWavPath(string jobId) => Path.Combine(JobDir(jobId), "input.wav");
    public string StemsDir(string jobId) => Path.Combine(JobDir(jobId), "stems");
    public string StemPath(string jobId, string stemName) => Path.Combine(StemsDir(jobId), stemName + ".wav");
    public string CifraDir(string jobId) => Path.Combine(JobDir(jobId), "cifra");
    public string CifraPath(string jobId, string cifraJobId) => Path.Combine(CifraDir(jobId), cifraJobId + ".txt");

    /// <summary>
    /// CreateDirectory also builds every missing parent, so this creates the job folder as well;
    /// the cifra folder is not created here.
    /// </summary>
    public void CreateJobDirs(string jobId) => Directory.CreateDirectory(StemsDir(jobId));

    /// <summary>Caminho do áudio enviado (upload.&lt;ext&gt;), independente da extensão.</summary>
    public string? FindUpload(string jobId)
    {
        var dir = JobDir(jobId);
        if (!Directory.Exists(dir)) return null;
        // If several upload.* files exist, the one returned depends on enumeration order. Returns
        // null when there is no match.
        return Directory.EnumerateFiles(dir, "upload.*").FirstOrDefault();
    }

    /// <summary>Nomes (sem extensão) dos stems wav gerados para o job.</summary>
    public List<string> ListStems(string jobId)
    {
        var dir = StemsDir(jobId);
        if (!Directory.Exists(dir)) return [];
        // The ordinal sort gives a culture-independent order, e.g. bass, drums, vocals. OfType
        // only drops null names.
        return Directory.EnumerateFiles(dir, "*.wav").Select(Path.GetFileNameWithoutExtension).OfType<string>()
            .Order(StringComparer.Ordinal).ToList();
    }

    public string NewTempFile(string extension)
    {
        Directory.CreateDirectory(TempDirectory);
        // A GUID in N format (32 hex digits, no hyphens) makes name clashes between concurrent
        // callers practically impossible.
        return Path.Combine(TempDirectory, Guid.NewGuid().ToString("N") + extension);
    }

    public async Task DeleteJobDirAsync(string jobId, CancellationToken cancellationToken = default)
    {
        var dir = JobDir(jobId);
        // Retries up to 10 times, 200 ms apart, on IO or access errors. The eleventh failure
        // propagates, and cancellation during a wait throws.
        var attempt = 0;
        while (true)
        {
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
                break;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt++ < 10)
            {
                await Task.Delay(200, cancellationToken); // arquivo ainda aberto (stream em curso)
            }
        }
    }
}
