/*
 * Runs audio separation and chord/lyric alignment jobs one at a time from an in-memory channel,
 * keeping each job's status and progress in the database. On start it resets unfinished rows to
 * pending and re-enqueues them before the read loop begins. Enqueue raises a pending count that
 * the worker lowers on dequeue. The worker and CancelJobAsync share the running item and the set
 * of cancelled ids under one lock. Each run gets its own DI scope and a token linked to deletion,
 * shutdown and a timeout, then writes done or failed to its row.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using ZenleNo.Server.Api;
using ZenleNo.Server.Audio;
using ZenleNo.Server.Data;
using ZenleNo.Server.Python;
using ZenleNo.Server.Storage;
using Microsoft.EntityFrameworkCore;

namespace ZenleNo.Server.Jobs;

/// <summary>
/// Process-wide FIFO queue: at most one separation or alignment runs at a
/// time. Work resumes from the database on startup.
/// </summary>
public sealed class JobQueue : BackgroundService
{
    /// <summary>
    /// SingleReader matches the single ExecuteAsync loop, and an unbounded channel never blocks or
    /// drops a write while it is open.
    /// </summary>
    private readonly Channel<QueueItem> _channel = Channel.CreateUnbounded<QueueItem>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Guards _current and _cancelledJobs. _queuedCount is changed with Interlocked but read under
    /// this lock in IsBusy.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ServerOptions _options;
    private readonly ILogger<JobQueue> _logger;

    /// <summary>
    /// Items written to the channel but not yet taken by the worker. Enqueue raises it before the
    /// write, so the worker's decrement can never run ahead and push it below zero.
    /// </summary>
    private int _queuedCount;
    private RunningItem? _current;
    /// <summary>
    /// Checked by the worker on dequeue. Alignment items carry their parent job id, so cancelling a
    /// job also skips its queued alignments.
    /// </summary>
    private readonly HashSet<string> _cancelledJobs = [];

    public JobQueue(IServiceScopeFactory scopeFactory, ServerOptions options, ILogger<JobQueue> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _logger = logger;
    }

    /// <summary>True while anything is queued or running — holds back an update and makes the
    /// tray ask before exiting.</summary>
    public bool IsBusy
    {
        get { lock (_lock) return _current is not null || _queuedCount > 0; }
    }

    /// <summary>
    /// For an alignment this is the parent job id, not the cifra job id.
    /// </summary>
    public string? CurrentJobId
    {
        get { lock (_lock) return _current?.Item.JobId; }
    }

    public void EnqueueSeparation(string jobId) =>
        Enqueue(new QueueItem(QueueItemKind.Separate, jobId, null));

    /// <summary>
    /// jobId is the separation job whose vocals stem is aligned, and cifraJobId is the CifraJobs
    /// row that receives the result.
    /// </summary>
    public void EnqueueAlignment(string jobId, string cifraJobId) =>
        Enqueue(new QueueItem(QueueItemKind.Align, jobId, cifraJobId));

    private void Enqueue(QueueItem item)
    {
        Interlocked.Increment(ref _queuedCount);
        // Unbounded channel: TryWrite can only fail after completion.
        if (!_channel.Writer.TryWrite(item)) Interlocked.Decrement(ref _queuedCount);
    }

    /// <summary>
    /// Remove a job's queue entries and force a running one to stop and
    /// clean up. Returns once the worker actually finishes (or after 15 s).
    /// </summary>
    public async Task CancelJobAsync(string jobId)
    {
        RunningItem? running;
        // Marking the id and checking the running item in one lock means the worker either sees
        // the mark before starting the item, or the item is already current and is cancelled
        // below.
        lock (_lock)
        {
            _cancelledJobs.Add(jobId);
            running = _current?.Item.JobId == jobId ? _current : null;
        }
        // A job that is only queued needs nothing more: the mark alone makes the worker skip it.
        if (running is null) return;

        // The worker may finish and dispose the source between the lookup above and this call;
        // the job has then already stopped and there is nothing left to cancel.
        try { await running.Cancellation.CancelAsync(); }
        catch (ObjectDisposedException) { return; }
        // Waits for the worker's finally block, but gives up silently after 15 s and does not
        // throw.
        await Task.WhenAny(running.Finished.Task, Task.Delay(TimeSpan.FromSeconds(15)));
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Recovery runs before base.StartAsync, so the re-queued items are already in the channel
        // when ExecuteAsync starts reading.
        await RecoverAsync(cancellationToken);
        await base.StartAsync(cancellationToken);
    }

    private async Task RecoverAsync(CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValvafenDbContext>();

        var jobs = await db.Jobs
            .Where(j => j.Status == "pending" || j.Status == "processing" || j.Status == "analyzing")
            .OrderBy(j => j.CreatedAt)
            .ToListAsync(cancellationToken);
        var cifraJobs = await db.CifraJobs
            .Where(j => j.Status == "pending" || j.Status == "aligning")
            .OrderBy(j => j.CreatedAt)
            .ToListAsync(cancellationToken);

        // Rows are reset and saved before enqueueing. CreatedAt ordering keeps creation order, and
        // all separations are queued ahead of all alignments.
        foreach (var job in jobs)
        {
            job.Status = "pending";
            job.Progress = 0;
        }
        foreach (var cifra in cifraJobs)
        {
            cifra.Status = "pending";
            cifra.Progress = 0;
        }
        await db.SaveChangesAsync(cancellationToken);

        foreach (var job in jobs) EnqueueSeparation(job.Id);
        foreach (var cifra in cifraJobs) EnqueueAlignment(cifra.JobId, cifra.Id);

        if (jobs.Count + cifraJobs.Count > 0)
        {
            _logger.LogInformation(
                "Re-queued {Jobs} job(s) and {CifraJobs} cifra job(s) left unfinished",
                jobs.Count, cifraJobs.Count);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // On shutdown ReadAllAsync throws OperationCanceledException, which the outer filtered
            // catch swallows.
            await foreach (var item in _channel.Reader.ReadAllAsync(stoppingToken))
            {
                RunningItem? running;
                lock (_lock)
                {
                    // The decrement and the set of _current happen in one lock, so IsBusy never
                    // sees a zero count and no current item while an item moves from queue to
                    // running.
                    Interlocked.Decrement(ref _queuedCount);
                    // A skipped item never becomes current, so CancelJobAsync for it returns at
                    // once.
                    if (_cancelledJobs.Contains(item.JobId)) continue;

                    running = new RunningItem(item);
                    _current = running;
                }

                try
                {
                    switch (item.Kind)
                    {
                        case QueueItemKind.Separate:
                            await RunSeparationAsync(item.JobId, running.Cancellation.Token, stoppingToken);
                            break;
                        case QueueItemKind.Align:
                            await RunAlignmentAsync(
                                item.JobId, item.CifraJobId!, running.Cancellation.Token, stoppingToken);
                            break;
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Queue item {Kind} for job {JobId} crashed", item.Kind, item.JobId);
                }
                finally
                {
                    // _current is cleared before Finished is signalled, so a CancelJobAsync caller
                    // resumes with the worker idle. The source is disposed last, which is why
                    // CancelJobAsync catches ObjectDisposedException.
                    lock (_lock) _current = null;
                    running.Finished.TrySetResult();
                    running.Cancellation.Dispose();
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task RunSeparationAsync(
        string jobId, CancellationToken deleteToken, CancellationToken stoppingToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValvafenDbContext>();
        var storage = scope.ServiceProvider.GetRequiredService<JobStorage>();
        var runner = scope.ServiceProvider.GetRequiredService<IPythonRunner>();
        var decoder = scope.ServiceProvider.GetRequiredService<IAudioDecoder>();

        var job = await db.Jobs.FindAsync([jobId], stoppingToken);
        // A missing row, or one that is already done or failed, is skipped, so a second queue
        // entry for a finished job does nothing.
        if (job is null || job.Status is "done" or "failed") return;

        job.Status = "processing";
        job.Progress = 0;
        // Clears any error left from an earlier run.
        job.ErrorCode = null;
        job.ErrorMessage = null;
        job.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(stoppingToken);

        // The catch clauses tell the causes apart by the two outer tokens. An
        // OperationCanceledException with neither of them set can only come from CancelAfter, so
        // it is the timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(deleteToken, stoppingToken);
        cts.CancelAfter(_options.JobTimeout);

        try
        {
            var inputWav = storage.InputWavPath(jobId);
            // Decodes only when the wav is absent. A rerun after a successful decode reuses the
            // wav, since the upload has already been deleted.
            if (!File.Exists(inputWav)) await DecodeUploadAsync(jobId, storage, decoder, inputWav, cts.Token);

            // Skips repeated values, so progress reports of 5, 5, 6 cause two saves, not three.
            var last = -1;
            var result = await runner.SeparateAsync(
                inputWav,
                storage.StemsDir(jobId),
                async progress =>
                {
                    if (progress == last) return;
                    last = progress;
                    job.Progress = progress;
                    job.UpdatedAt = DateTime.UtcNow;
                    // No cancellation: this is housekeeping inside the
                    // progress callback, and saving on a cancelled token
                    // would abort the still-running pipeline.
                    await db.SaveChangesAsync(CancellationToken.None);
                },
                cts.Token);

            job.Key = result.Key;
            // Sorted ordinally so the stored JSON does not depend on the order the runner returns
            // stems.
            job.EmptyStemsJson = JsonSerializer.Serialize(result.EmptyStems.Order(StringComparer.Ordinal).ToList());
            job.Status = "done";
            job.Progress = 100;
            job.UpdatedAt = DateTime.UtcNow;
            // Saved without a token so a late cancel cannot lose the final status. A row deleted
            // meanwhile is tolerated.
            await SaveIgnoringDeletedAsync(db);
            _logger.LogInformation("Job {JobId} done (key {Key})", jobId, result.Key);
        }
        catch (OperationCanceledException) when (deleteToken.IsCancellationRequested || stoppingToken.IsCancellationRequested)
        {
            // Deletion or shutdown — the job row does not matter anymore,
            // and a cancelled job stays recoverable on restart.
        }
        catch (OperationCanceledException)
        {
            // Reached only when neither the delete nor the stopping token fired, so the linked
            // timeout expired.
            await FailAsync(db, job, "TIMEOUT", "Separation exceeded the time limit");
        }
        catch (PythonWorkerException ex)
        {
            await FailAsync(db, job, ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Separation of job {JobId} failed", jobId);
            await FailAsync(db, job, "SEPARATION_FAILED", ex.Message);
        }
    }

    private static async Task DecodeUploadAsync(
        string jobId, JobStorage storage, IAudioDecoder decoder, string inputWav, CancellationToken cancellationToken)
    {
        // A missing upload is raised as PythonWorkerException so RunSeparationAsync records
        // INVALID_FILE_FORMAT through FailAsync.
        var upload = storage.FindUpload(jobId)
            ?? throw new PythonWorkerException("INVALID_FILE_FORMAT", "Uploaded audio file is missing");

        try
        {
            await decoder.DecodeToWavAsync(upload, inputWav, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new PythonWorkerException(
                "INVALID_FILE_FORMAT", $"Could not decode the audio file: {ex.Message}");
        }

        // Runs only after a successful decode, so a failed decode keeps the upload.
        File.Delete(upload); // not needed once the wav exists
    }

    private async Task RunAlignmentAsync(
        string jobId, string cifraJobId, CancellationToken deleteToken, CancellationToken stoppingToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValvafenDbContext>();
        var storage = scope.ServiceProvider.GetRequiredService<JobStorage>();
        var runner = scope.ServiceProvider.GetRequiredService<IPythonRunner>();

        var cifraJob = await db.CifraJobs.FindAsync([cifraJobId], stoppingToken);
        // Same guard as separation: finished or missing cifra rows are skipped.
        if (cifraJob is null || cifraJob.Status is "done" or "failed") return;

        cifraJob.Status = "aligning";
        cifraJob.Progress = 0;
        cifraJob.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(stoppingToken);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(deleteToken, stoppingToken);
        // Same linked-token scheme as RunSeparationAsync: deletion, shutdown or JobTimeout stops
        // the alignment.
        cts.CancelAfter(_options.JobTimeout);

        try
        {
            var last = -1;
            var result = await runner.AlignAsync(
                storage.StemPath(jobId, "vocals"),
                storage.CifraPath(jobId, cifraJobId),
                async progress =>
                {
                    if (progress == last) return;
                    last = progress;
                    cifraJob.Progress = progress;
                    cifraJob.UpdatedAt = DateTime.UtcNow;
                    await db.SaveChangesAsync(CancellationToken.None);
                },
                cts.Token);

            cifraJob.LrcContent = result.Lrc;
            // Chords use the shared ApiJson.Options, while EmptyStemsJson uses the serializer
            // defaults.
            cifraJob.ChordsJson = JsonSerializer.Serialize(result.Chords, ApiJson.Options);
            cifraJob.Status = "done";
            cifraJob.Progress = 100;
            cifraJob.UpdatedAt = DateTime.UtcNow;
            await SaveIgnoringDeletedAsync(db);
            _logger.LogInformation("Cifra job {CifraJobId} of job {JobId} done", cifraJobId, jobId);
        }
        catch (OperationCanceledException) when (deleteToken.IsCancellationRequested || stoppingToken.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            await FailAsync(db, cifraJob, "TIMEOUT", "Alignment exceeded the time limit");
        }
        catch (PythonWorkerException ex)
        {
            await FailAsync(db, cifraJob, ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Alignment of cifra job {CifraJobId} failed", cifraJobId);
            await FailAsync(db, cifraJob, "ALIGNMENT_FAILED", ex.Message);
        }
    }

    private async Task FailAsync(ValvafenDbContext db, Job job, string code, string message)
    {
        // Sets the failure fields and saves through SaveIgnoringDeletedAsync without a token, so
        // the status is written even after the linked source was cancelled by the timeout.
        _logger.LogWarning("Job {JobId} failed: {Code} {Message}", job.Id, code, message);
        job.Status = "failed";
        job.ErrorCode = code;
        job.ErrorMessage = message;
        job.UpdatedAt = DateTime.UtcNow;
        await SaveIgnoringDeletedAsync(db);
    }

    private async Task FailAsync(ValvafenDbContext db, CifraJob cifraJob, string code, string message)
    {
        // Cifra counterpart of the Job overload, with the same logging and save behaviour.
        _logger.LogWarning("Cifra job {CifraJobId} failed: {Code} {Message}", cifraJob.Id, code, message);
        cifraJob.Status = "failed";
        cifraJob.ErrorCode = code;
        cifraJob.ErrorMessage = message;
        cifraJob.UpdatedAt = DateTime.UtcNow;
        await SaveIgnoringDeletedAsync(db);
    }

    /// <summary>Writes a status change, tolerating a concurrent job
    /// deletion (the row will simply not be there any more).</summary>
    private static async Task SaveIgnoringDeletedAsync(ValvafenDbContext db)
    {
        try
        {
            // EF Core raises DbUpdateConcurrencyException when an update affects fewer rows than
            // expected, as happens when the row was deleted meanwhile.
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (DbUpdateConcurrencyException)
        {
        }
    }

    /// <summary>
    /// Pairs a dequeued item with its own cancellation source, used by CancelJobAsync, and a
    /// completion signalled by the worker's finally block.
    /// </summary>
    private sealed class RunningItem
    {
        public RunningItem(QueueItem item)
        {
            Item = item;
            Cancellation = new CancellationTokenSource();
            // Continuations run asynchronously, so a waiting CancelJobAsync does not resume inline
            // on the worker thread inside TrySetResult.
            Finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public QueueItem Item { get; }
        public CancellationTokenSource Cancellation { get; }
        public TaskCompletionSource Finished { get; }
    }
}
