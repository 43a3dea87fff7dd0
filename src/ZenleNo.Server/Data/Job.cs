/*
 * Defines the Job and CifraJob entities and the EF Core context that maps them to the SQLite
 * tables jobs and cifra_jobs, using explicit snake_case column names. A Job owns many CifraJobs
 * through the job_id foreign key, and deleting a Job cascades to them. Every DateTime column goes
 * through one converter, so values are always written and read as UTC. Several Job columns also
 * appear in SchemaUpgrade's added-column list, so databases created before those columns existed
 * gain them in place.
 */
using Microsoft.EntityFrameworkCore;

namespace ZenleNo.Server.Data;

public class Job
{
    /// <summary>
    /// Each new instance gets a fresh GUID string as its key unless the caller overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Status { get; set; } = "pending";
    public string Model { get; set; } = "htdemucs_6s";
    /// <summary>
    /// Plain int with no range enforced here.
    /// </summary>
    public int Progress { get; set; }
    public string OriginalFilename { get; set; } = "";
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Key { get; set; }
    /// <summary>
    /// Held as raw JSON text; nothing in this model parses it.
    /// </summary>
    public string? EmptyStemsJson { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string Origem { get; set; } = "app";
    public string? Titulo { get; set; }
    public string? Artista { get; set; }

    /// <summary>
    /// This column and the four after it are added to older databases by SchemaUpgrade, where
    /// existing rows read null, or 0 for lyrics_offset_ms.
    /// </summary>
    public string? MixJson { get; set; }

    // Offset das letras, em milissegundos.
    public int LyricsOffsetMs { get; set; }

    // Tonalidade escolhida manualmente.
    public string? TomManual { get; set; }

    public string? GeneroTag { get; set; }

    // BPM do arquivo.
    public double? Bpm { get; set; }

    /// <summary>
    /// Starts as an empty list, so code can add children without a null check. EF fills the list
    /// only when the children are loaded or already tracked.
    /// </summary>
    public List<CifraJob> CifraJobs { get; set; } = new();
}

public class CifraJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Foreign key to jobs.id, configured in OnModelCreating; the empty default must be replaced
    /// with an existing job's Id before saving.
    /// </summary>
    public string JobId { get; set; } = "";
    public string Status { get; set; } = "pending";
    public int Progress { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? LrcContent { get; set; }
    public string? ChordsJson { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The null! only silences nullable warnings; the reference stays null until EF loads or
    /// attaches the parent.
    /// </summary>
    public Job Job { get; set; } = null!;
}

public class ValvafenDbContext : DbContext
{
    public ValvafenDbContext(DbContextOptions<ValvafenDbContext> options) : base(options) { }

    public DbSet<Job> Jobs => Set<Job>();
    public DbSet<CifraJob> CifraJobs => Set<CifraJob>();

    /// <summary>
    /// On write, a non-UTC value goes through ToUniversalTime, which treats both Local and
    /// Unspecified values as local time. For example, 10:00 local at UTC-3 is stored as 13:00. On
    /// read, SpecifyKind only relabels the stored value as UTC without shifting it.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // SQLite devolve DateTime com DateTimeKind.Unspecified. Esta conversão
        // garante que todo DateTime do modelo é lido e gravado como UTC.
        var utc = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
            v => v.Kind == DateTimeKind.Utc ? v : v.ToUniversalTime(),
            v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

        modelBuilder.Entity<Job>(e =>
        {
            e.ToTable("jobs");
            e.HasKey(j => j.Id);
            e.Property(j => j.Id).HasColumnName("id");
            e.Property(j => j.Status).HasColumnName("status");
            e.Property(j => j.Model).HasColumnName("model");
            e.Property(j => j.Progress).HasColumnName("progress");
            e.Property(j => j.OriginalFilename).HasColumnName("original_filename");
            e.Property(j => j.ErrorCode).HasColumnName("error_code");
            e.Property(j => j.ErrorMessage).HasColumnName("error_message");
            e.Property(j => j.Key).HasColumnName("key");
            e.Property(j => j.EmptyStemsJson).HasColumnName("empty_stems_json");
            // The converter applies only to columns given HasConversion; these are the two on jobs
            // and the two on cifra_jobs.
            e.Property(j => j.CreatedAt).HasColumnName("created_at").HasConversion(utc);
            e.Property(j => j.UpdatedAt).HasColumnName("updated_at").HasConversion(utc);
            e.Property(j => j.Titulo).HasColumnName("titulo");
            e.Property(j => j.Artista).HasColumnName("artista");
            e.Property(j => j.Origem).HasColumnName("origem");
            e.Property(j => j.MixJson).HasColumnName("mix_json");
            e.Property(j => j.LyricsOffsetMs).HasColumnName("lyrics_offset_ms");
            e.Property(j => j.TomManual).HasColumnName("tom_manual");
            e.Property(j => j.GeneroTag).HasColumnName("genero_tag");
            e.Property(j => j.Bpm).HasColumnName("bpm");
            // Indexes status so queries that filter jobs by status can use the index.
            e.HasIndex(j => j.Status);
            // With cascade delete, removing a Job also removes its cifra_jobs rows.
            e.HasMany(j => j.CifraJobs).WithOne(c => c.Job)
             .HasForeignKey(c => c.JobId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<CifraJob>(e =>
        {
            e.ToTable("cifra_jobs");
            e.HasKey(c => c.Id);
            e.Property(c => c.Id).HasColumnName("id");
            e.Property(c => c.JobId).HasColumnName("job_id");
            e.Property(c => c.Status).HasColumnName("status");
            e.Property(c => c.Progress).HasColumnName("progress");
            e.Property(c => c.ErrorCode).HasColumnName("error_code");
            e.Property(c => c.ErrorMessage).HasColumnName("error_message");
            e.Property(c => c.LrcContent).HasColumnName("lrc_content");
            e.Property(c => c.ChordsJson).HasColumnName("chords_json");
            e.Property(c => c.CreatedAt).HasColumnName("created_at").HasConversion(utc);
            e.Property(c => c.UpdatedAt).HasColumnName("updated_at").HasConversion(utc);
            // Indexes job_id so a job's CifraJobs can be found without scanning the table.
            e.HasIndex(c => c.JobId);
        });
    }
}
