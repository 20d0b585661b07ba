/*
 * Startup. NexusM.conf is read before the host is built, so its ports and HTTPS settings shape
 * Kestrel, and that same ConfigService instance is registered for the services. Then come Serilog,
 * three SQLite databases under data/, singletons and hosted background services, Kestrel endpoints
 * and table creation, and finally the controllers are served.
 */
using Microsoft.EntityFrameworkCore;
using NexusM.Data;
using NexusM.Services;
using Serilog;

// EF Core and ASP.NET Core log only Warning and above; everything else uses Serilog's default
// minimum of Information.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
    .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
    .WriteTo.Console().CreateLogger();

var exeDir = AppContext.BaseDirectory;
var configService = new ConfigService();
var cfg = configService.Config;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseSerilog();

// Databases: SQLite files under data/ in the program's folder.
var dataDir = Path.Combine(exeDir, "data");
// SQLite creates a missing database file but not its folder, so data/ must exist before the first
// connection.
Directory.CreateDirectory(dataDir);
builder.Services.AddDbContext<MusicDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(dataDir, "music.db")}"));
builder.Services.AddDbContext<VideosDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(dataDir, "videos.db")}"));
builder.Services.AddDbContext<EBooksDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(dataDir, "ebooks.db")}"));

builder.Services.AddControllers();
builder.Services.AddSingleton(configService);
builder.Services.AddSingleton<FFmpegService>();
builder.Services.AddSingleton<LibraryScannerService>();
builder.Services.AddSingleton<VideoScannerService>();
builder.Services.AddSingleton<MusicVideoScannerService>();
builder.Services.AddSingleton<AudioBookScannerService>();
builder.Services.AddSingleton<PictureScannerService>();
builder.Services.AddSingleton<EBookScannerService>();
builder.Services.AddSingleton<AnimeScannerService>();
builder.Services.AddSingleton<AnimeMetadataService>();
builder.Services.AddSingleton<ArtistImageService>();
builder.Services.AddSingleton<NewReleasesService>();
builder.Services.AddSingleton<SubtitleService>();
builder.Services.AddHostedService<MetricsCollectorService>();
builder.Services.AddHostedService<LibraryScanSchedulerService>();
builder.Services.AddHostedService<DiscoveryService>();
builder.Services.AddHostedService<DlnaService>();

// LoadOrGenerate is called only when HTTPS is enabled; a null result leaves just the HTTP
// listener.
var cert = cfg.Https.Enabled ? HttpsCertHelper.LoadOrGenerate(cfg, exeDir, Log.Logger) : null;
if (cfg.Https.Enabled && cert == null)
    Log.Warning("HTTPS: no certificate available, HTTPS stays off.");

builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenAnyIP(cfg.Server.ServerPort);
    if (cert != null)
        kestrel.ListenAnyIP(cfg.Https.HttpsPort, listen => listen.UseHttps(cert));
});

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds tables and indexes only for a database that has none, so later entity
    // or index changes never reach an existing file.
    scope.ServiceProvider.GetRequiredService<MusicDbContext>().Database.EnsureCreated();
    scope.ServiceProvider.GetRequiredService<VideosDbContext>().Database.EnsureCreated();
    scope.ServiceProvider.GetRequiredService<EBooksDbContext>().Database.EnsureCreated();
}

app.MapControllers();
app.Run();

public partial class Program { }
