using ZenleNo.Server.Api;
using ZenleNo.Server.App;
using ZenleNo.Server.Jobs;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenleNo.Server.Pages;

public sealed class IndexModel(JobService jobs, IRuntimeStatusProvider runtime, ServerOptions options)
    : PageModel
{
    public List<JobStatusResponse> Jobs { get; private set; } = [];

    /// <summary>Seed for <c>window.__VALVAFEN.runtime</c>; the client gates the form off it.</summary>
    public bool RuntimeReady { get; private set; }

    /// <summary>Stated in the form so the size error isn't the first time the user hears of the limit.</summary>
    public long MaxUploadBytes => options.MaxUploadBytes;

    public async Task OnGetAsync(CancellationToken ct)
    {
        Jobs = await jobs.ListJobsAsync(ct);
        // Checked once per page load; the poll handler below does not refresh it.
        RuntimeReady = runtime.GetStatus().State == RuntimeState.Ready;
    }

    /// <summary>
    /// Answers the client's poll with the catalog list rendered as the <c>_SongList</c> partial rather than
    /// a JSON blob it would have to render itself, so a fetched list uses the same server markup as the one
    /// the page mounted.
    /// </summary>
    public async Task<IActionResult> OnGetListAsync(CancellationToken ct)
    {
        // Returns only the list partial, not the whole page.
        return Partial("_SongList", await jobs.ListJobsAsync(ct));
    }
}
