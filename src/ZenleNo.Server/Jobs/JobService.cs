/*
 * Manages separation jobs and their cifra jobs: it accepts uploads, validates input, stores rows
 * through the EF Core context, places files through JobStorage and hands work to JobQueue.
 * Creation methods write the file to disk first, then save the row, and only then enqueue work, so
 * a queued id already has its row and its file. Cifra text goes to a temp file, is checked by the
 * Python runner and copied into the job's cifra directory, and the caller deletes the temp file in
 * a finally block. Query methods read without tracking and build API responses from the job row,
 * the stems found on disk, the stored empty-stem JSON and the newest finished cifra. Saving song
 * state validates and merges a per-stem mix, writes only when something changed, and keeps
 * UpdatedAt strictly increasing.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using ZenleNo.Server.Api;
using ZenleNo.Server.Data;
using ZenleNo.Server.Python;
using ZenleNo.Server.Storage;
using Microsoft.EntityFrameworkCore;

namespace ZenleNo.Server.Jobs;

/// <summary>
/// Has no mutable state of its own: all fields are readonly dependencies, so any concurrency
/// behaviour comes from the injected context, storage, queue and runner.
/// </summary>
public sealed class JobService
{
    /// <summary>
    /// Recorded on every job created here, both for normal uploads and for the resync jobs that
    /// skip separation.
    /// </summary>
    public const string DefaultModel = "htdemucs_6s";
    public const int EstimatedWaitSeconds = 90;

    /// <summary>Maximum |lyrics_offset_ms| accepted.</summary>
    public const int MaxLyricsOffsetMs = 30_000;

    /// <summary>
    /// Fallback used only when the file name lacks an allowed extension. Keys compare
    /// case-insensitively, and ResolveExtension strips parameters first, so "Audio/WAV; codecs=1"
    /// maps to ".wav".
    /// </summary>
    private static readonly Dictionary<string, string> ExtensionByContentType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["audio/mpeg"] = ".mp3",
        ["audio/mp3"] = ".mp3",
        ["audio/mp4"] = ".m4a",
        ["audio/x-m4a"] = ".m4a",
        ["audio/m4a"] = ".m4a",
        ["audio/aac"] = ".m4a",
        ["audio/wav"] = ".wav",
        ["audio/x-wav"] = ".wav",
        ["audio/wave"] = ".wav",
        ["audio/vnd.wave"] = ".wav"
    };

    /// <summary>
    /// Compared against Path.GetExtension output, which includes the dot. Matching ignores case, so
    /// ".MP3" passes and is then lowercased.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".m4a", ".wav"
    };

    /// <summary>Key names in semitone order.</summary>
    public static readonly IReadOnlyList<string> KeyNames = new[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

    /// <summary>
    /// Holds 24 entries, each name plus its "m" form (for example "F#" and "F#m"). Ordinal
    /// comparison means "am" or "f#" are rejected.
    /// </summary>
    private static readonly HashSet<string> ValidKeys = KeyNames.Concat(KeyNames.Select(k => k + "m")).ToHashSet(StringComparer.Ordinal);

    private readonly ValvafenDbContext _db;
    private readonly JobStorage _storage;
    private readonly JobQueue _queue;
    private readonly IPythonRunner _runner;
    private readonly ServerOptions _options;

    public JobService(ValvafenDbContext db, JobStorage storage, JobQueue queue, IPythonRunner runner, ServerOptions options)
    {
        _db = db;
        _storage = storage;
        _queue = queue;
        _runner = runner;
        _options = options;
    }

    // ---------- Creation ----------

    public async Task<Job> CreateSeparationJobAsync(
        Stream content, string? fileName, string? contentType, string? titulo, string? artista, string? origem, CancellationToken cancellationToken)
    {
        // The file name's extension wins and the content type is only a fallback. If neither
        // resolves, the request fails with 400 before any directory or row exists.
        var extension = ResolveExtension(fileName, contentType)
                        ?? throw new ApiException(StatusCodes.Status400BadRequest, "INVALID_FILE_FORMAT",
                            "Only MP3, M4A and WAV uploads are supported");
        // Path.GetFileName drops any directory part the client sent, so "a/b/song.mp3" is stored
        // as "song.mp3". A blank name becomes, for example, "input.wav".
        var originalName = string.IsNullOrWhiteSpace(fileName) ? "input" + extension : Path.GetFileName(fileName);

        // Relies on Job having its Id at construction, because the Id names directories before the
        // row is saved. Titulo falls back to the file name without its extension ("song.mp3" gives
        // "song"), and any origem other than exactly "front" is stored as "app".
        var job = new Job
        {
            Model = DefaultModel,
            OriginalFilename = originalName,
            Titulo = Clean(titulo) ?? Path.GetFileNameWithoutExtension(originalName),
            Artista = Clean(artista),
            Origem = origem == "front" ? "front" : "app"
        };

        // Directories must exist before the upload path can be opened for writing.
        _storage.CreateJobDirs(job.Id);
        try
        {
            await CopyWithLimitAsync(content, _storage.UploadPath(job.Id, extension), _options.MaxUploadBytes, cancellationToken);
        }
        catch
        {
            // Runs for every failure, including FILE_TOO_LARGE and cancellation. It uses
            // CancellationToken.None so a cancelled request still removes the partial upload.
            await _storage.DeleteJobDirAsync(job.Id, CancellationToken.None);
            throw;
        }

        // The row is saved only after the whole file is on disk.
        _db.Jobs.Add(job);
        await _db.SaveChangesAsync(cancellationToken);

        // Enqueued after the save, so the worker can load the row by id.
        _queue.EnqueueSeparation(job.Id);
        return job;
    }

    // ---------- API de edição ----------

    /// <summary>
    /// Chord re-sync without re-running Demucs: turn an uploaded vocals.wav into a new finished
    /// job holding only the vocals stem, and enqueue the cifra straight for alignment.
    /// </summary>
    public async Task<(Job Job, CifraJob CifraJob)> CreateResyncJobAsync(
        Stream vocals, string cifraContent, CancellationToken cancellationToken)
    {
        // Validation runs before anything is created. It returns a temp file path that this method
        // then owns and must delete.
        var validatedCifra = await ValidateCifraAsync(cifraContent, cancellationToken);
        try
        {
            // Created already finished at 100% with an empty empty-stems list, so no separation is
            // queued. The uploaded file is written straight in as the vocals stem.
            var job = new Job
            {
                Status = "done",
                Progress = 100,
                Model = DefaultModel,
                OriginalFilename = "vocals.wav",
                Origem = "app",
                EmptyStemsJson = "[]"
            };

            _storage.CreateJobDirs(job.Id);
            try
            {
                // Uses the separate MaxResyncUploadBytes limit, not the one for normal uploads.
                await CopyWithLimitAsync(vocals, _storage.StemPath(job.Id, "vocals"),
                    _options.MaxResyncUploadBytes, cancellationToken);
            }
            catch
            {
                // Same cleanup as on creation: the directory goes, with an uncancellable token,
                // before the error is rethrown.
                await _storage.DeleteJobDirAsync(job.Id, CancellationToken.None);
                throw;
            }

            _db.Jobs.Add(job);
            await _db.SaveChangesAsync(cancellationToken);

            // AddCifraJobAsync copies the temp file into the job's own cifra path, so deleting the
            // temp file afterwards is safe.
            var cifraJob = await AddCifraJobAsync(job.Id, validatedCifra, cancellationToken);
            return (job, cifraJob);
        }
        finally
        {
            // Runs on success and on failure, so the temp file never outlives the request.
            File.Delete(validatedCifra);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: a missing job gives 404, an unfinished one 409, and only then
    /// is the cifra validated. An invalid cifra sent to a running job therefore gets 409, not 400.
    /// </summary>
    public async Task<CifraJob> CreateCifraJobAsync(string jobId, string cifraContent, CancellationToken cancellationToken)
    {
        var job = await _db.Jobs.FindAsync(new object[] { jobId }, cancellationToken)
                  ?? throw new ApiException(StatusCodes.Status404NotFound, "JOB_NOT_FOUND", "Job not found");
        if (job.Status != "done")
        {
            throw new ApiException(StatusCodes.Status409Conflict, "JOB_NOT_READY", "Job is not finished yet");
        }

        var validatedCifra = await ValidateCifraAsync(cifraContent, cancellationToken);
        try
        {
            return await AddCifraJobAsync(jobId, validatedCifra, cancellationToken);
        }
        finally
        {
            File.Delete(validatedCifra);
        }
    }

    // ---------- Queries ----------

    public Task<Job?> FindJobAsync(string jobId, CancellationToken cancellationToken) =>
        _db.Jobs.AsNoTracking().FirstOrDefaultAsync(j => j.Id == jobId, cancellationToken);

    public async Task<JobStatusResponse> GetJobStatusAsync(string jobId, CancellationToken cancellationToken)
    {
        var job = await FindJobAsync(jobId, cancellationToken)
                  ?? throw new ApiException(StatusCodes.Status404NotFound, "JOB_NOT_FOUND", "Job not found");
        return ToStatusResponse(job);
    }

    /// <summary>
    /// Returns jobs in every status, newest first.
    /// </summary>
    public async Task<List<JobStatusResponse>> ListJobsAsync(CancellationToken cancellationToken)
    {
        var jobs = await _db.Jobs.AsNoTracking()
            .OrderByDescending(j => j.CreatedAt)
            .ToListAsync(cancellationToken);
        return jobs.Select(ToStatusResponse).ToList();
    }

    public async Task<CifraJobStatusResponse> GetCifraJobStatusAsync(string jobId, string cifraJobId, CancellationToken cancellationToken)
    {
        // Looked up by cifra id alone, then checked against the job id. A cifra belonging to
        // another job gets the same 404 as one that does not exist.
        var cifraJob = await _db.CifraJobs.AsNoTracking().FirstOrDefaultAsync(c => c.Id == cifraJobId, cancellationToken);
        if (cifraJob is null || cifraJob.JobId != jobId)
        {
            throw new ApiException(StatusCodes.Status404NotFound, "CIFRA_JOB_NOT_FOUND", "Cifra job not found");
        }

        return ToCifraStatusResponse(cifraJob);
    }

    public async Task<List<CifraJobStatusResponse>> ListCifraJobsAsync(string jobId, CancellationToken cancellationToken)
    {
        var cifraJobs = await _db.CifraJobs.AsNoTracking()
            .Where(c => c.JobId == jobId)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(cancellationToken);
        return cifraJobs.Select(ToCifraStatusResponse).ToList();
    }

    public async Task<(string Path, string StemName)> GetStemFileAsync(string jobId, string name, CancellationToken cancellationToken)
    {
        var job = await FindJobAsync(jobId, cancellationToken)
                  ?? throw new ApiException(StatusCodes.Status404NotFound, "JOB_NOT_FOUND", "Job not found");
        if (job.Status != "done")
        {
            throw new ApiException(StatusCodes.Status409Conflict, "JOB_NOT_READY", "Job is not finished yet");
        }

        // The ".wav" suffix check ignores case, so "vocals.wav" and "vocals.WAV" both become
        // "vocals" by dropping the last four characters. A name without the suffix is used as is.
        var stemName = name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        if (!JobStorage.AllowedStems.Contains(stemName))
        {
            // Unknown names reuse the JOB_NOT_FOUND code but carry their own message.
            throw new ApiException(StatusCodes.Status404NotFound, "JOB_NOT_FOUND", "Unknown stem name");
        }

        var path = _storage.StemPath(jobId, stemName);
        // Allowed names can still be missing on disk, for example a resync job that holds only
        // vocals.
        if (!File.Exists(path))
        {
            throw new ApiException(StatusCodes.Status404NotFound, "JOB_NOT_FOUND", "Stem file not found");
        }

        return (path, stemName);
    }

    // ---------- Catálogo / mix por faixa ----------

    /// <summary>Jobs concluídos, mais recentes primeiro, indicando se já há cifra <c>done</c>.</summary>
    public async Task<List<CatalogEntry>> GetCatalogAsync(CancellationToken cancellationToken)
    {
        // Only finished jobs are listed, newest first.
        var jobs = await _db.Jobs.AsNoTracking()
            .Where(j => j.Status == "done")
            .OrderByDescending(j => j.CreatedAt)
            .ToListAsync(cancellationToken);
        // One query gathers the newest done-cifra time for all jobs, instead of one query per job.
        var lyricsAt = await LatestDoneCifraTimesAsync(jobId: null, cancellationToken);
        return jobs.Select(job =>
        {
            // HasLyrics is true when the job has any finished cifra. The same time feeds
            // StateUpdatedAt.
            DateTime? latest = lyricsAt.TryGetValue(job.Id, out var at) ? at : null;
            return new CatalogEntry(
                job.Id, job.Titulo, job.Artista, job.CreatedAt, job.UpdatedAt, job.Key,
                HasLyrics: latest is not null, _storage.ListStems(job.Id), ParseEmptyStems(job),
                job.Origem, StateUpdatedAt(job, latest));
        }).ToList();
    }

    /// <summary>Ficha de uma faixa para o app: dados do job, (opcionalmente) a cifra sobreposta e o mix salvo.</summary>
    public async Task<CatalogDetail> GetCatalogDetailAsync(string jobId, CancellationToken cancellationToken)
    {
        var job = await FindJobAsync(jobId, cancellationToken) ?? throw new ApiException(StatusCodes.Status404NotFound, "JOB_NOT_FOUND", "Job not found");
        if (job.Status != "done")
        {
            throw new ApiException(StatusCodes.Status409Conflict, "JOB_NOT_READY", "Job is not finished yet");
        }

        // The finished cifra with the latest UpdatedAt supplies the Lrc and the chords. Failed or
        // pending cifra jobs are ignored.
        var doneCifra = await _db.CifraJobs.AsNoTracking()
            .Where(c => c.JobId == jobId && c.Status == "done")
            .OrderByDescending(c => c.UpdatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        var stems = _storage.ListStems(job.Id);
        var emptyStems = ParseEmptyStems(job);
        return new CatalogDetail(
            job.Id, job.Titulo, job.Artista, job.CreatedAt, job.UpdatedAt, job.Key,
            HasLyrics: doneCifra is not null, stems, emptyStems, job.Origem,
            Lrc: doneCifra?.LrcContent,
            Chords: doneCifra is null ? null : ParseChords(doneCifra.ChordsJson),
            StateUpdatedAt: StateUpdatedAt(job, doneCifra?.UpdatedAt),
            Mix: BuildMix(job, stems, emptyStems));
    }

    /// <summary>Mix salvo de uma faixa; faixas nunca ajustadas vêm com os padrões do servidor.</summary>
    public async Task<SongStateResponse> GetSongStateAsync(string jobId, CancellationToken cancellationToken)
    {
        var job = await FindJobAsync(jobId, cancellationToken) ?? throw new ApiException(StatusCodes.Status404NotFound, "JOB_NOT_FOUND", "Job not found");
        return await ToSongStateAsync(job, cancellationToken);
    }

    /// <summary>
    /// Salva o mix por faixa. Parâmetros por stem ausentes na requisição assumem os valores
    /// padrão; stems desconhecidos geram erro.
    /// </summary>
    public async Task<SongStateResponse> SaveSongStateAsync(string jobId, SongStateRequest request, CancellationToken cancellationToken)
    {
        // FindAsync returns a tracked entity, so the property changes below are written by
        // SaveChangesAsync.
        var job = await _db.Jobs.FindAsync(new object[] { jobId }, cancellationToken)
                  ?? throw new ApiException(StatusCodes.Status404NotFound, "JOB_NOT_FOUND", "Job not found");
        if (job.Status != "done")
        {
            throw new ApiException(StatusCodes.Status409Conflict, "JOB_NOT_READY", "Job is not finished yet");
        }

        // Checked after the job lookup, so a missing or unfinished job is reported before a bad
        // body.
        if (request is null)
        {
            throw InvalidState("Body must be the song state JSON");
        }

        // Titulo is required. Both length limits apply to the trimmed text, and a blank artista
        // becomes null.
        var titulo = Clean(request.Titulo) ?? throw InvalidState("titulo must not be blank");
        if (titulo.Length > 200) throw InvalidState("titulo is too long");
        var artista = Clean(request.Artista);
        if (artista?.Length > 200) throw InvalidState("artista is too long");

        // A missing mix behaves like one with every field null: offset 0, no key, tag or bpm, and
        // default stem settings.
        var mix = request.Mix ?? new SongMixRequest(Stems: null, LyricsOffsetMs: null, TomManual: null, GeneroTag: null, Bpm: null);
        var offset = mix.LyricsOffsetMs ?? 0;
        // Inclusive range: 30000 and -30000 pass, 30001 fails. A null offset is stored as 0, not
        // null.
        if (offset is < -MaxLyricsOffsetMs or > MaxLyricsOffsetMs)
        {
            throw InvalidState($"lyrics_offset_ms must be within ±{MaxLyricsOffsetMs}");
        }

        var tomManual = Clean(mix.TomManual);
        // Checked after trimming, so " Am " is accepted and stored as "Am".
        if (tomManual is not null && !ValidKeys.Contains(tomManual))
        {
            throw InvalidState("tom_manual must be a key like C, F#, Am or C#m");
        }

        var generoTag = Clean(mix.GeneroTag);
        if (generoTag?.Length > 60) throw InvalidState("genero_tag is too long");
        // NaN needs its own test because every comparison with NaN is false. Infinities fail the
        // range test. A null bpm is allowed and clears the stored value.
        if (mix.Bpm is { } bpm && (double.IsNaN(bpm) || bpm < 20 || bpm > 400))
        {
            throw InvalidState("bpm must be between 20 and 400");
        }

        // The stems on disk decide which keys the saved mix contains.
        var stems = _storage.ListStems(job.Id);
        var emptyStems = ParseEmptyStems(job);

        // Parâmetros por stem ausentes assumem o padrão.
        var merged = new SortedDictionary<string, StemMix>(StringComparer.Ordinal);
        // Each on-disk stem gets an entry in the merged mix. For example, patch {Volume: 0.12345}
        // on a non-empty stem gives StemMix(0.123, false). A stem with no patch keeps full volume,
        // muted only if it is listed as empty.
        foreach (var stem in stems)
        {
            var current = DefaultStemMix(stem, emptyStems);
            if (mix.Stems is not null && mix.Stems.TryGetValue(stem, out var patch) && patch is { })
            {
                var volume = patch.Volume ?? current.Volume;
                // The bounds 0 and 1 are inclusive. This check can fire before the unknown-stem
                // check below, so a request with both errors reports the volume.
                if (double.IsNaN(volume) || volume < 0 || volume > 1)
                {
                    throw InvalidState("volume must be between 0 and 1");
                }

                merged[stem] = new StemMix(Math.Round(volume, 3), patch.Muted ?? current.Muted);
            }
            else
            {
                merged[stem] = current;
            }
        }

        // Only the first unknown key is reported. Matching follows the list's default string
        // equality.
        var unknown = mix.Stems?.Keys.FirstOrDefault(k => !stems.Contains(k));
        if (unknown is not null)
        {
            throw InvalidState($"Unknown stem '{unknown}'");
        }

        // The ordinal SortedDictionary fixes the key order, so the same mix always serializes to
        // the same string and the comparison below can detect a no-op save.
        var mixJson = JsonSerializer.Serialize(merged, ApiJson.Options);
        // When nothing differs, neither the row nor UpdatedAt is touched.
        if (job.Titulo != titulo || job.Artista != artista || job.MixJson != mixJson ||
            job.LyricsOffsetMs != offset || job.TomManual != tomManual || job.GeneroTag != generoTag ||
            job.Bpm != mix.Bpm)
        {
            job.Titulo = titulo;
            job.Artista = artista;
            job.MixJson = mixJson;
            job.LyricsOffsetMs = offset;
            job.TomManual = tomManual;
            job.GeneroTag = generoTag;
            job.Bpm = mix.Bpm;
            var now = DateTime.UtcNow;
            // Keeps UpdatedAt strictly increasing even if the clock has not moved on or has gone
            // backwards. If the stored value is T and now is at or before T, the new value is T
            // plus 1 ms.
            job.UpdatedAt = now > job.UpdatedAt ? now : job.UpdatedAt.AddMilliseconds(1);
            await _db.SaveChangesAsync(cancellationToken);
        }

        // Built from the tracked job, so it reflects what was just saved.
        return await ToSongStateAsync(job, cancellationToken);
    }

    private async Task<SongStateResponse> ToSongStateAsync(Job job, CancellationToken cancellationToken)
    {
        // Repeated here because GetSongStateAsync calls this method without checking the status
        // first.
        if (job.Status != "done")
        {
            throw new ApiException(StatusCodes.Status409Conflict, "JOB_NOT_READY", "Job is not finished yet");
        }

        var stems = _storage.ListStems(job.Id);
        var emptyStems = ParseEmptyStems(job);
        // Filtered to this job, so the dictionary holds at most this job's key.
        var latestByJob = await LatestDoneCifraTimesAsync(job.Id, cancellationToken);
        return new SongStateResponse(
            job.Id, job.Titulo, job.Artista, job.Key, stems, emptyStems,
            Mix: BuildMix(job, stems, emptyStems),
            Saved: job.MixJson is not null,
            StateUpdatedAt: StateUpdatedAt(job, latestByJob.TryGetValue(job.Id, out var at) ? at : null));
    }

    // ---------- Exclusão ----------

    public async Task DeleteJobAsync(string jobId, CancellationToken cancellationToken)
    {
        var job = await _db.Jobs.FindAsync(new object[] { jobId }, cancellationToken)
                  ?? throw new ApiException(StatusCodes.Status404NotFound, "JOB_NOT_FOUND", "Job not found");

        // Queued or running work is cancelled before rows and files are removed.
        await _queue.CancelJobAsync(jobId);

        // ExecuteDeleteAsync runs in the database at once, outside SaveChangesAsync. The cifra
        // rows are therefore gone even if removing the job then hits a concurrency exception.
        await _db.CifraJobs.Where(c => c.JobId == jobId).ExecuteDeleteAsync(cancellationToken);
        _db.Jobs.Remove(job);
        try
        {
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Row already gone — the delete is idempotent.
        }
        // Files are removed after the rows, with an uncancellable token so a cancelled request
        // does not stop the cleanup.
        await _storage.DeleteJobDirAsync(jobId, CancellationToken.None);
    }

    // ---------- Helpers ----------

    public JobStatusResponse ToStatusResponse(Job job)
    {
        IReadOnlyList<string>? stems = null;
        IReadOnlyList<string>? emptyStems = null;
        ErrorDetail? error = null;

        // Stems are listed only for finished jobs and an error is filled in only for failed ones.
        // Any other status returns neither.
        if (job.Status == "done")
        {
            stems = _storage.ListStems(job.Id);
            emptyStems = ParseEmptyStems(job);
        }
        else if (job.Status == "failed")
        {
            error = new ErrorDetail(job.ErrorCode ?? "SEPARATION_FAILED", job.ErrorMessage ?? "Unknown error");
        }

        return new JobStatusResponse(job.Id, job.Status, job.Progress, job.Model, job.CreatedAt, job.UpdatedAt,
            stems, emptyStems, job.Key, error, job.Titulo, job.Artista, job.Origem);
    }

    /// <summary>
    /// Lrc and chords are returned only when the status is done. An error appears only when it is
    /// failed, defaulting to ALIGNMENT_FAILED and "Unknown error".
    /// </summary>
    public static CifraJobStatusResponse ToCifraStatusResponse(CifraJob cifraJob)
    {
        var done = cifraJob.Status == "done";
        ErrorDetail? error = cifraJob.Status == "failed"
            ? new ErrorDetail(cifraJob.ErrorCode ?? "ALIGNMENT_FAILED", cifraJob.ErrorMessage ?? "Unknown error")
            : null;

        return new CifraJobStatusResponse(
            cifraJob.Id, cifraJob.Status, cifraJob.Progress,
            Lrc: done ? cifraJob.LrcContent : null,
            Chords: done ? ParseChords(cifraJob.ChordsJson) : null,
            Error: error);
    }

    /// <summary>Writes the cifra to a temp file and asks the Python worker to validate it.</summary>
    private async Task<string> ValidateCifraAsync(string content, CancellationToken cancellationToken)
    {
        // Blank or whitespace-only text is rejected without calling the runner.
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ApiException(StatusCodes.Status400BadRequest, "INVALID_CIFRA", "No lyric lines found in cifra");
        }

        var temp = _storage.NewTempFile(".txt");
        // Written as UTF-8 without a byte-order mark, so the first line has no extra leading
        // bytes.
        await File.WriteAllTextAsync(temp, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), cancellationToken);
        try
        {
            // On success, the caller becomes responsible for deleting the returned temp file.
            await _runner.ValidateCifraAsync(temp, cancellationToken);
            return temp;
        }
        catch (PythonWorkerException ex) when (ex.Code == "RUNTIME_NOT_READY")
        {
            File.Delete(temp);
            throw new ApiException(StatusCodes.Status503ServiceUnavailable, ex.Code, ex.Message);
        }
        catch (PythonWorkerException ex)
        {
            File.Delete(temp);
            throw new ApiException(StatusCodes.Status400BadRequest, "INVALID_CIFRA", ex.Message);
        }
        catch
        {
            // Other failures, such as cancellation or I/O errors, are rethrown unchanged once the
            // temp file is removed.
            File.Delete(temp);
            throw;
        }
    }

    private async Task<CifraJob> AddCifraJobAsync(string jobId, string validatedCifraPath, CancellationToken cancellationToken)
    {
        // The CifraJob Id exists at construction and names the file before the row is saved.
        var cifraJob = new CifraJob { JobId = jobId };
        // CreateDirectory does nothing if the directory exists. The copy overwrites any file left
        // at that path.
        Directory.CreateDirectory(_storage.CifraDir(jobId));
        File.Copy(validatedCifraPath, _storage.CifraPath(jobId, cifraJob.Id), overwrite: true);

        _db.CifraJobs.Add(cifraJob);
        await _db.SaveChangesAsync(cancellationToken);

        // Enqueued after the save so the worker can find the row.
        _queue.EnqueueAlignment(jobId, cifraJob.Id);
        return cifraJob;
    }

    /// <summary>Copies an upload to disk, rejecting streams longer than <paramref name="limit"/> bytes.</summary>
    private static async Task CopyWithLimitAsync(Stream source, string destination, long limit, CancellationToken cancellationToken)
    {
        // Reads in 1 MiB chunks.
        var buffer = new byte[1024 * 1024];
        long total = 0;
        // File.Create truncates any existing file at the destination.
        await using var output = File.Create(destination);
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            total += read;
            // Checked before writing the chunk, so an upload of exactly limit bytes is accepted.
            // On rejection, the partial file stays for the caller's directory cleanup. The message
            // shows whole MiB, so a 52428800-byte limit prints "50MB".
            if (total > limit)
            {
                throw new ApiException(StatusCodes.Status400BadRequest, "FILE_TOO_LARGE",
                    $"File exceeds the {limit / (1024 * 1024)}MB limit");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
    }

    /// <summary>
    /// The extension is tried first. For example, "track.ogg" sent as "audio/mpeg" resolves to
    /// ".mp3", while "track.ogg" with no content type gives null.
    /// </summary>
    private static string? ResolveExtension(string? fileName, string? contentType)
    {
        var extension = Path.GetExtension(fileName ?? "");
        if (AllowedExtensions.Contains(extension))
        {
            return extension.ToLowerInvariant();
        }

        if (contentType is not null)
        {
            var mime = contentType.Split(';')[0].Trim();
            if (ExtensionByContentType.TryGetValue(mime, out var mapped))
            {
                return mapped;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns blank input into null and trims everything else, so optional fields never store
    /// whitespace.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Shared 400 INVALID_STATE error used by the song-state checks.
    /// </summary>
    private static ApiException InvalidState(string message) => new(StatusCodes.Status400BadRequest, "INVALID_STATE", message);

    /// <summary>
    /// Full volume, muted only when the stem is listed as empty.
    /// </summary>
    private static StemMix DefaultStemMix(string stem, IReadOnlyCollection<string> emptyStems) =>
        new(Volume: 1.0, Muted: emptyStems.Contains(stem));

    /// <summary>
    /// Mix persistido sobreposto aos defaults: stems sem valor salvo usam o volume padrão e
    /// entram mutados se estiverem marcados como vazios.
    /// </summary>
    private static SongMix BuildMix(Job job, IReadOnlyList<string> stems, IReadOnlyCollection<string> emptyStems)
    {
        // A null, empty or corrupt MixJson, or JSON that deserializes to null, leaves saved as
        // null and every stem gets its default.
        Dictionary<string, StemMix>? saved = null;
        if (!string.IsNullOrEmpty(job.MixJson))
        {
            try
            {
                saved = JsonSerializer.Deserialize<Dictionary<string, StemMix>>(job.MixJson, ApiJson.Options);
            }
            catch (JsonException)
            {
                // Corrupted mix_json: fall back to the defaults instead of failing the request.
            }
        }

        var mix = new SortedDictionary<string, StemMix>(StringComparer.Ordinal);
        // Saved values override defaults one stem at a time. Saved stems no longer on disk are
        // dropped, and on-disk stems with no saved value get defaults.
        foreach (var stem in stems)
        {
            mix[stem] = saved is not null && saved.TryGetValue(stem, out var pinned) ? pinned : DefaultStemMix(stem, emptyStems);
        }

        return new SongMix(mix, job.LyricsOffsetMs, job.TomManual, job.GeneroTag, job.Bpm);
    }

    /// <summary>Max(job, última cifra concluída).</summary>
    private static DateTime StateUpdatedAt(Job job, DateTime? latestDoneCifra) =>
        latestDoneCifra is { } at && at > job.UpdatedAt ? at : job.UpdatedAt;

    /// <summary>
    /// UpdatedAt da cifra concluída mais recente por job. Com
    /// <paramref name="jobId"/> null, as de todos os jobs.
    /// </summary>
    private async Task<Dictionary<string, DateTime>> LatestDoneCifraTimesAsync(string? jobId, CancellationToken cancellationToken)
    {
        // Only finished cifra jobs count. With a job id, the query is narrowed to that job.
        var query = _db.CifraJobs.AsNoTracking().Where(c => c.Status == "done");
        if (jobId is not null) query = query.Where(c => c.JobId == jobId);
        // Only JobId and UpdatedAt are fetched, then grouped in memory to take each job's maximum.
        var rows = await query.Select(c => new { c.JobId, c.UpdatedAt }).ToListAsync(cancellationToken);
        return rows.GroupBy(r => r.JobId)
            .ToDictionary(g => g.Key, g => g.Max(r => r.UpdatedAt));
    }

    /// <summary>
    /// A null or empty column, or JSON that deserializes to null, gives an empty list.
    /// </summary>
    private static List<string> ParseEmptyStems(Job job)
    {
        if (!string.IsNullOrEmpty(job.EmptyStemsJson))
        {
            var stems = JsonSerializer.Deserialize<List<string>>(job.EmptyStemsJson);
            if (stems is not null)
            {
                return stems;
            }
        }

        return new List<string>();
    }

    /// <summary>
    /// A null column gives null chords, which responses keep distinct from an empty list.
    /// </summary>
    private static List<ChordEntry>? ParseChords(string? json) =>
        json is null ? null : JsonSerializer.Deserialize<List<ChordEntry>>(json, ApiJson.Options);
}
