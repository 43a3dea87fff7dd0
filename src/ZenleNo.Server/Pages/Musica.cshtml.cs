using ZenleNo.Server.Api;
using ZenleNo.Server.App;
using ZenleNo.Server.Data;
using ZenleNo.Server.Jobs;
using ZenleNo.Server.Recursos;
using ZenleNo.Server.Storage;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace ZenleNo.Server.Pages;

public sealed class MusicaModel(JobService jobs, ValvafenDbContext db, IRuntimeStatusProvider runtime) : PageModel
{
    public JobStatusResponse? Job { get; private set; }

    /// <summary>
    /// This song's cifras, newest first — all of them, not just what's active.
    ///
    /// Seeded server-side so the panel doesn't render empty before the client's first fetch lands.
    /// </summary>
    public List<CifraJob> Cifras { get; private set; } = [];

    /// <summary>
    /// This song's letra, built by <see cref="LyricsPreview"/> from the catalog's LRC and chords.
    ///
    /// Filled only once the song is <c>done</c> and at least one of its cifras has finished.
    /// </summary>
    public List<LyricsLine> Lyrics { get; private set; } = [];

    public bool RuntimeReady { get; private set; }

    /// <summary>
    /// Seeds <c>window.__VALVAFEN.songState</c> as the <i>same</i> JSON the API hands out — the mixer reads it one
    /// way, decides reset-vs-settle one way, whether it's looking at a first render or a push.
    /// </summary>
    public SongStateResponse? State { get; private set; }

    public string StateJson =>
        State is null ? "null" : System.Text.Json.JsonSerializer.Serialize(State, ApiJson.Options);

    /// <summary>The song's displayed tom: the mix's manual one, else the job's own key.</summary>
    public string? DisplayKey => State?.Mix.TomManual ?? Job?.Key;

    /// <summary>
    /// A missing or blank title falls back to the localized untitled text.
    /// </summary>
    public string Title => !string.IsNullOrWhiteSpace(Job?.Titulo) ? Job.Titulo : Textos.Get("Js_SemTitulo");

    /// <summary>From <c>Musica_Generos</c>, so reordering is a resource edit, not a markup edit.</summary>
    public IEnumerable<string> Generos =>
        Textos.Get("Musica_Generos").Split([';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Drives the player slot's pending skeleton.</summary>
    public bool IsDone => Job?.Status == "done";

    /// <summary>The newest unfinished cifra, when there is one — what the panel shows up top while it runs.</summary>
    public CifraJob? ActiveCifra =>
        Cifras.FirstOrDefault(c => c.Status is "pending" or "aligning");

    /// <summary>
    /// Keeps the AllowedStems order and drops stems the job lacks; yields nothing when the job has
    /// no stem list.
    /// </summary>
    public IEnumerable<string> Stems =>
        JobStorage.AllowedStems.Where(s => Job?.Stems?.Contains(s) == true);

    public async Task OnGetAsync(string id, CancellationToken ct)
    {
        RuntimeReady = runtime.GetStatus().State == RuntimeState.Ready;

        ZenleNo.Server.Data.Job? row = await jobs.FindJobAsync(id, ct);
        if (row is null)
        {
            // Sets 404 but still renders the page, with Job null and everything else left at its
            // defaults.
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        Job = jobs.ToStatusResponse(row);

        // Seeded server-side for first paint — the client polls too, but without this the panel renders empty
        // until its first fetch lands, which is a visible flash on every load.
        Cifras = await db.CifraJobs
            .AsNoTracking()
            .Where(c => c.JobId == id)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);

        // The mixer state is only loaded once the song is done.
        if (IsDone)
            State = await jobs.GetSongStateAsync(id, ct);

        // Checks the loaded cifras, so a cifra that finishes after this query will not show lyrics
        // until the next load.
        if (IsDone && Cifras.Any(c => c.Status == "done"))
        {
            // The letra needs a finished cifra: it is built from the catalog's LRC and chords.
            CatalogDetail catalog = await jobs.GetCatalogDetailAsync(id, ct);
            Lyrics = LyricsPreview.Build(catalog.Lrc, catalog.Chords);
        }
    }
}
