using System.Diagnostics;
using System.Text.Json;
using ZenleNo.Server.Api;
using Microsoft.Extensions.DependencyInjection;

namespace ZenleNo.Server.Python;

/// <summary>
/// Runs <c>valvafen_worker</c> as a child process and speaks its JSON-lines protocol.
///
/// One run = one process. It spawns <c>python.exe -m valvafen_worker &lt;command&gt;</c> in the runtime root and
/// streams stdout as it arrives, where each line is a JSON event. Once the worker exits, the result is taken
/// from the terminal <c>done</c>/<c>error</c> event. Every <c>{event:"progress"}</c> line is forwarded to
/// the callback the caller passes in.
/// </summary>
public sealed class PythonRunner : IPythonRunner
{
    /// <summary>
    /// Caps the stderr kept for error messages; with 20, the failure text carries at most the last
    /// 20 worker log lines, older ones are dropped as new ones arrive.
    /// </summary>
    private const int StderrTailLines = 20;

    private readonly ServerOptions _options;
    private readonly ILogger<PythonRunner> _logger;

    public PythonRunner(ServerOptions options, ILogger<PythonRunner> logger)
    {
        _options = options;
        _logger = logger;
        // Executable is resolved first because the runtime root falls back to its directory when
        // the configured path names the .exe.
        PythonExecutable = ResolvePythonExecutable(options.RuntimePath);
        RuntimeRoot = ResolveRuntimeRoot(options.RuntimePath, PythonExecutable);
    }

    public string PythonExecutable { get; }

    /// <summary>Root of the packaged runtime — the worker's working directory and the source of the default
    /// cache locations below.</summary>
    public string RuntimeRoot { get; }

    /// <summary>
    /// Checked again on every run, so a runtime installed after startup is picked up without
    /// restarting the server.
    /// </summary>
    public bool IsRuntimeAvailable => File.Exists(PythonExecutable);

    public async Task<SeparationResult> SeparateAsync(
        string inputWav,
        string stemsDir,
        Func<int, Task>? onProgress,
        CancellationToken cancellationToken)
    {
        var json = await RunAsync(
            ["separate", "--input", inputWav, "--out", stemsDir],
            failureCode: "SEPARATION_FAILED",
            onProgress,
            cancellationToken);

        var stems = ReadStringArray(json, "stems");
        var empty = ReadStringArray(json, "empty_stems");
        // A key that is absent or not a string becomes null rather than failing the whole
        // separation.
        string? key = json.TryGetProperty("key", out var keyEl) && keyEl.ValueKind == JsonValueKind.String
            ? keyEl.GetString()
            : null;
        return new SeparationResult(stems, key, empty);
    }

    public async Task<AlignmentResult> AlignAsync(
        string vocalsWav,
        string cifraPath,
        Func<int, Task>? onProgress,
        CancellationToken cancellationToken)
    {
        var json = await RunAsync(
            ["align", "--vocals", vocalsWav, "--cifra", cifraPath],
            failureCode: "ALIGNMENT_FAILED",
            onProgress,
            cancellationToken);

        // A missing or null lrc is treated the same as an empty one and fails the alignment, even
        // if the worker sent done.
        string lrc = json.TryGetProperty("lrc", out var lrcEl) ? lrcEl.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(lrc))
            throw new PythonWorkerException("ALIGNMENT_FAILED", "Worker returned no LRC");

        var chords = new List<ChordEntry>();
        if (json.TryGetProperty("chords", out var chordsEl) && chordsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in chordsEl.EnumerateArray())
            {
                // Each chord must carry an integer timestamp_ms and a symbol; a missing property
                // or wrong type throws here rather than being skipped.
                chords.Add(new ChordEntry(
                    TimestampMs: item.GetProperty("timestamp_ms").GetInt32(),
                    Symbol: item.GetProperty("symbol").GetString() ?? ""));
            }
        }
        return new AlignmentResult(lrc, chords);
    }

    public async Task<int> ValidateCifraAsync(string cifraPath, CancellationToken cancellationToken)
    {
        var json = await RunAsync(
            ["validate-cifra", "--cifra", cifraPath],
            failureCode: "INVALID_CIFRA",
            onProgress: null,
            cancellationToken);

        // A missing, non-integer or zero count all end as INVALID_CIFRA, so the caller only ever
        // gets a positive line count.
        int lines = json.TryGetProperty("lyric_lines", out var el) && el.TryGetInt32(out var n) ? n : 0;
        if (lines <= 0)
            throw new PythonWorkerException("INVALID_CIFRA", "No lyric lines found in cifra");
        return lines;
    }

    /// <summary>
    /// Spawns the worker, feeds <paramref name="args"/> (first element is the subcommand), and reads stdout
    /// line by line until the worker closes it. <c>progress</c> events are forwarded to
    /// <paramref name="onProgress"/>; stderr is drained concurrently (the worker logs there) and kept as a
    /// tail only for error reporting.
    /// </summary>
    /// <returns>The <c>done</c> event as an element — deliberately the raw event, not the payload nested
    /// inside it, because keys like <c>stems</c> and <c>chords</c> sit at the top level of that event and are
    /// what every caller reads.</returns>
    /// <exception cref="PythonWorkerException">An <c>error</c> event (worker's own code, or
    /// <paramref name="failureCode"/> when it doesn't map to a known one) or a non-zero exit with no terminal
    /// event.</exception>
    private async Task<JsonElement> RunAsync(
        IReadOnlyList<string> args,
        string failureCode,
        Func<int, Task>? onProgress,
        CancellationToken cancellationToken)
    {
        if (!IsRuntimeAvailable)
            throw new PythonWorkerException(
                "RUNTIME_NOT_READY",
                $"Python runtime not found at '{PythonExecutable}'");

        var psi = new ProcessStartInfo(PythonExecutable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
            WorkingDirectory = RuntimeRoot,
        };
        // Run as a module, so the package must be importable from the working directory or from
        // PYTHONPATH.
        psi.ArgumentList.Add("-m");
        psi.ArgumentList.Add("valvafen_worker");
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        // Configured cache paths win; otherwise models are expected under RuntimeRoot/models.
        psi.Environment["TORCH_HOME"] = _options.TorchHome
                                     ?? Path.Combine(RuntimeRoot, "models", "torch");
        psi.Environment["HF_HOME"] = _options.HfHome
                                  ?? Path.Combine(RuntimeRoot, "models", "hf");

        // Fully offline at run time — see the launch contract. Without these, a missing cached model turns
        // into a hang waiting on DNS/TLS instead of a prompt error.
        psi.Environment["HF_HUB_OFFLINE"] = "1";
        // Unbuffered output lets progress lines arrive while the worker runs instead of in one
        // block at exit.
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        // Both encoding settings keep the worker writing UTF-8, matching the decoders set on the
        // redirected streams above.
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        psi.Environment["PYTHONUTF8"] = "1";

        if (!string.IsNullOrWhiteSpace(_options.PythonPathExtra))
        {
            string? existing = psi.Environment.TryGetValue("PYTHONPATH", out var p) ? p : null;
            // The extra path is prepended, so its modules shadow same-named ones already on an
            // inherited PYTHONPATH.
            psi.Environment["PYTHONPATH"] = string.IsNullOrEmpty(existing)
                ? _options.PythonPathExtra!
                : _options.PythonPathExtra + Path.PathSeparator + existing;
        }

        using var process = new Process { StartInfo = psi };

        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A launch failure is reported as a runtime problem, not as the command's own failure
            // code.
            throw new PythonWorkerException("RUNTIME_NOT_READY", $"Could not start Python: {ex.Message}");
        }

        _logger.LogInformation("valvafen_worker {Command} started (pid {Pid})", args[0], process.Id);

        // Drained concurrently so the worker's log lines can't fill the pipe buffer and block it. Only the
        // tail is needed, and only for error reporting.
        var stderrTail = new Queue<string>();
        var stderrTask = Task.Run(async () =>
        {
            // Reads with CancellationToken.None on purpose: a cancel kills the process, which
            // closes the pipe and ends this loop.
            while (await process.StandardError.ReadLineAsync(CancellationToken.None) is { } line)
            {
                _logger.LogDebug("valvafen_worker[{Pid}] {Line}", process.Id, line);
                // Locked because the error path reads the tail from another thread.
                lock (stderrTail)
                {
                    stderrTail.Enqueue(line);
                    if (stderrTail.Count > StderrTailLines)
                        stderrTail.Dequeue();
                }
            }
        }, CancellationToken.None);

        // Killing the child is how a cancel actually aborts a mid-inference demucs / ffmpeg call.
        await using var registration = cancellationToken.Register(() => Kill(process));

        JsonElement? done = null;
        (string Code, string Message)? error = null;

        try
        {
            // Not cancelled directly either; killing the child ends stdout, so the loop still
            // exits promptly.
            while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                JsonElement obj;
                try
                {
                    // One malformed line is logged and skipped instead of aborting the run.
                    obj = JsonDocument.Parse(line).RootElement;
                }
                catch (JsonException)
                {
                    _logger.LogWarning("valvafen_worker[{Pid}] non-JSON stdout: {Line}", process.Id, line);
                    continue;
                }

                string? evt = obj.TryGetProperty("event", out var evtEl) ? evtEl.GetString() : null;
                switch (evt)
                {
                    case "progress":
                        if (onProgress is not null
                            && obj.TryGetProperty("value", out var valueEl)
                            && valueEl.TryGetInt32(out int value))
                        {
                            // Clamped to 0..100, so a worker sending 150 reports 100 and -5
                            // reports 0.
                            await onProgress(Math.Clamp(value, 0, 100)).ConfigureAwait(false);
                        }
                        break;

                    case "done":
                        // Cloned so the element stays usable after this line's document is gone;
                        // if several done events arrive, the last one wins.
                        done = obj.Clone();
                        break;

                    case "error":
                        string code = obj.TryGetProperty("code", out var codeEl)
                            ? codeEl.GetString() ?? failureCode
                            : failureCode;
                        string message = obj.TryGetProperty("message", out var msgEl)
                            ? msgEl.GetString() ?? ""
                            : "";
                        // An error event is kept but reading continues until the worker exits, and
                        // it takes precedence over any done event.
                        error = (code, message);
                        break;
                }
            }

            // Waiting for stderr too ensures the tail is complete before it is used in an error
            // message.
            await process.WaitForExitAsync(CancellationToken.None);
            await stderrTask;
        }
        catch
        {
            // Any failure while reading kills the child so it never outlives the request; a cancel
            // surfaces as OperationCanceledException instead of the read error.
            Kill(process);
            cancellationToken.ThrowIfCancellationRequested();
            throw;
        }

        // A cancel that killed the worker ends the loop normally, so it is checked here before the
        // exit code is read as a failure.
        cancellationToken.ThrowIfCancellationRequested();
        _logger.LogInformation("valvafen_worker {Command} exited with {ExitCode}", args[0], process.ExitCode);

        if (error is { } workerError)
            throw new PythonWorkerException(MapCode(workerError.Code, failureCode), workerError.Message);

        // A zero exit with no done event is also a failure; the stderr tail is appended to give
        // the message context.
        if (process.ExitCode != 0 || done is null)
        {
            string tail;
            lock (stderrTail)
                tail = string.Join('\n', stderrTail);
            throw new PythonWorkerException(
                failureCode,
                $"valvafen_worker exited with code {process.ExitCode} without a result. {tail}".Trim());
        }

        return done.Value;
    }

    /// <summary>
    /// Only the three known codes pass through; anything else the worker reports becomes this
    /// command's failure code.
    /// </summary>
    private static string MapCode(string code, string failureCode) => code switch
    {
        "SEPARATION_FAILED" or "ALIGNMENT_FAILED" or "INVALID_CIFRA"
            => code,
        _ => failureCode,
    };

    private void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Lost the race with a natural exit — nothing to kill.
            _logger.LogDebug(ex, "Kill of valvafen_worker failed (already exited?)");
        }
    }

    /// <summary>
    /// Non-string entries are dropped, and a missing or non-array property gives an empty list.
    /// </summary>
    private static List<string> ReadStringArray(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array
            ? el.EnumerateArray().Select(x => x.GetString()).OfType<string>().ToList()
            : [];

    /// <summary>
    /// Accepts either the directory that holds <c>python/</c> or a direct path to the executable — the run
    /// script passes <c>--runtime</c> as the root, and a developer may point at the embedded python.exe.
    /// </summary>
    internal static string ResolvePythonExecutable(string runtimePath)
    {
        // An empty setting falls back to runtime/python.exe next to the server binaries.
        if (string.IsNullOrWhiteSpace(runtimePath))
            return Path.Combine(AppContext.BaseDirectory, "runtime", "python.exe");

        if (runtimePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return Path.GetFullPath(runtimePath);

        string atRoot = Path.Combine(runtimePath, "python.exe");
        string nested = Path.Combine(runtimePath, "python", "python.exe");
        // The root location wins whenever it exists or neither does, so a missing runtime reports
        // the root path in errors.
        return Path.GetFullPath(
            File.Exists(atRoot) || !File.Exists(nested) ? atRoot : nested);
    }

    /// <summary>
    /// The runtime root regardless of whether <paramref name="runtimePath"/> pointed at the root or at
    /// <c>python/</c> — the directory holding the embedded interpreter and the <c>models/</c> cache.
    /// </summary>
    internal static string ResolveRuntimeRoot(string runtimePath, string pythonExecutable)
    {
        // A directory setting is taken as the root as it stands, even if it is the python folder
        // itself.
        if (!string.IsNullOrWhiteSpace(runtimePath)
            && !runtimePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFullPath(runtimePath);
        }

        string dir = Path.GetDirectoryName(pythonExecutable)!;
        // An interpreter inside a folder named python has its root one level up; anywhere else its
        // own folder is the root.
        if (!string.Equals(Path.GetFileName(dir), "python", StringComparison.OrdinalIgnoreCase))
            return dir;
        return Path.GetDirectoryName(dir)!;
    }
}
