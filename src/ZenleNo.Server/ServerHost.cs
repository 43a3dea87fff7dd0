/*
 * Builds and starts a self-hosted ASP.NET Core web server. CreateBuilder creates the data folder,
 * sets Kestrel's listen address and request size limits, and registers the app's services: a
 * SQLite database context, a job queue that also runs as a hosted service, and localization. Build
 * adds default status providers, builds the app, upgrades the database schema and fixes a single
 * culture. It then sets up the middleware pipeline and maps the API, the app endpoints and the
 * Razor Pages. StartAsync runs these steps in order, with an optional hook on the builder between
 * the two.
 */
using System.Net;
using ZenleNo.Server.Api;
using ZenleNo.Server.App;
using ZenleNo.Server.Audio;
using ZenleNo.Server.Data;
using ZenleNo.Server.Jobs;
using ZenleNo.Server.Network;
using ZenleNo.Server.Python;
using ZenleNo.Server.Security;
using ZenleNo.Server.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace ZenleNo.Server;

/// <summary>
/// Wiring compartido entre la shell de escritorio y el ejecutable autónomo:
/// el builder de autoalojado (servicios, Kestrel, API C#) y la construcción de
/// la aplicación (Razor Pages, controles vivos y localización). Las raíces de
/// contenido se apuntan a <see cref="ServerOptions.ContentRootPath"/>.
/// </summary>
public static class ServerHost
{
    public static WebApplicationBuilder CreateBuilder(ServerOptions options, string[]? args = null)
    {
        // The data folder must exist before the SQLite connection string points at valvafen.db inside
        // it.
        Directory.CreateDirectory(options.DataDirectory);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args ?? [],
            ApplicationName = typeof(ServerHost).Assembly.GetName().Name,
            ContentRootPath = options.ContentRootPath ?? AppContext.BaseDirectory,
            EnvironmentName = options.EnvironmentName,
        });
        builder.Logging.AddFilter("Microsoft.EntityFrameworkCore.Database.Command", LogLevel.Warning);

        // The body limit is the larger of the two upload caps plus 1 MiB (1 << 20). With the
        // defaults that is 500 MiB + 1 MiB = 501 MiB, so a maximal upload still has room for
        // multipart boundaries and other form fields.
        var maxBody = Math.Max(options.MaxUploadBytes, options.MaxResyncUploadBytes) + (1 << 20);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Limits.MaxRequestBodySize = maxBody;
            if (options.BindAddress is "0.0.0.0" or "*" or "")
            {
                kestrel.ListenAnyIP(options.Port);
            }
            else if (options.BindAddress == "localhost")
            {
                kestrel.ListenLocalhost(options.Port);
            }
            else
            {
                kestrel.Listen(IPAddress.Parse(options.BindAddress), options.Port);
            }
        });
        // The multipart limit is raised to the same cap as Kestrel's. Otherwise form parsing would
        // reject bodies above its default of about 128 MB, which is below the resync limit.
        builder.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = maxBody);

        var services = builder.Services;
        services.AddSingleton(options);
        services.AddSingleton<JobStorage>();
        services.AddSingleton<ApiKeyService>();
        services.AddSingleton<LanAddressService>();
        services.AddSingleton<INetworkProfileService, NetworkListManagerProfileService>();
        services.AddSingleton<IPythonRunner, PythonRunner>();
        services.AddSingleton<IAudioDecoder, MediaFoundationAudioDecoder>();
        services.AddDbContext<ValvafenDbContext>(db =>
            db.UseSqlite($"Data Source={Path.Combine(options.DataDirectory, "valvafen.db")}"));
        services.AddScoped<JobService>();
        services.AddSingleton<JobQueue>();
        // The hosted service resolves the existing singleton, so the background loop and every
        // consumer of JobQueue share one instance.
        services.AddHostedService(sp => sp.GetRequiredService<JobQueue>());
        services.ConfigureHttpJsonOptions(json => ApiJson.Configure(json.SerializerOptions));
        services.AddLocalization();
        // Allowing all Unicode ranges stops Razor output from encoding non-ASCII text, such as
        // accented letters, as numeric entities.
        services.Configure<Microsoft.Extensions.WebEncoders.WebEncoderOptions>(web =>
            web.TextEncoderSettings = new System.Text.Encodings.Web.TextEncoderSettings(System.Text.Unicode.UnicodeRanges.All));
        services.AddRazorPages().AddViewLocalization();
        return builder;
    }

    public static WebApplication Build(WebApplicationBuilder builder)
    {
        // Runtime status and update probes depend on the shell (desktop or headless).
        builder.Services.TryAddSingleton<IRuntimeStatusProvider, DefaultRuntimeStatusProvider>();
        // TryAdd registers these defaults only when nothing was registered before, for example by
        // the configure callback in StartAsync.
        builder.Services.TryAddSingleton<IUpdateStatusProvider, DefaultUpdateStatusProvider>();

        var app = builder.Build();
        using (var scope = app.Services.CreateScope())
        {
            // The DbContext is scoped, so it is resolved from a temporary scope. The upgrade runs
            // before the app handles any request, and the names of any added columns are logged.
            var added = SchemaUpgrade.Apply(scope.ServiceProvider.GetRequiredService<ValvafenDbContext>());
            if (added.Count > 0)
            {
                app.Logger.LogInformation("Database upgraded: added {Columns}", string.Join(", ", added));
            }
        }

        // The returned key is discarded; the call runs at startup, before any request reaches
        // ApiKeyMiddleware.
        app.Services.GetRequiredService<ApiKeyService>().GetKey();
        var culture = Idiomas.Resolver(app.Services.GetRequiredService<ServerOptions>().Culture);
        app.UseRequestLocalization(localization =>
        {
            localization.DefaultRequestCulture = new RequestCulture(culture);
            localization.SupportedCultures = [culture];
            localization.SupportedUICultures = [culture];
            // With no providers left, query strings, cookies and Accept-Language headers are
            // ignored, and every request uses the one configured culture.
            localization.RequestCultureProviders.Clear();
        });
        // The error middleware comes first so it wraps everything after it. Static files are
        // served before routing and the loopback and key checks.
        app.UseMiddleware<ApiErrorMiddleware>();
        app.UseStaticFiles();
        app.UseRouting();
        // These two middlewares run after UseRouting, so they can see the selected endpoint's
        // metadata, such as the LoopbackOnlyMetadata added to Razor Pages below.
        app.UseMiddleware<LoopbackOnlyMiddleware>();
        app.UseMiddleware<ApiKeyMiddleware>();
        app.MapValvafenApi();
        app.MapValvafenApp();
        app.MapRazorPages().WithMetadata(LoopbackOnlyMetadata.Instance);
        return app;
    }

    /// <summary>Construye y arranca el host web autoalojado; el llamador controla su ciclo de
    /// vida (p. ej. con el token de cancelación).</summary>
    public static async Task<WebApplication> StartAsync(ServerOptions options,
        Action<WebApplicationBuilder>? configure = null,
        CancellationToken cancellationToken = default)
    {
        var builder = CreateBuilder(options);
        // The hook runs after CreateBuilder's registrations and before Build, so its registrations
        // take precedence over the TryAdd defaults.
        configure?.Invoke(builder);
        var app = Build(builder);
        await app.StartAsync(cancellationToken);
        return app;
    }
}
