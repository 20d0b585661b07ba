/*
 * Tracks scan progress and runs a background loop that wakes every 15 minutes, adds the tick to a
 * running total, and once the configured auto-scan interval in minutes is reached, starts the scan
 * of each media library that has folders configured and is not already scanning. ScanProgress
 * exposes its counters as read-only properties over internal fields, so only code in the same
 * assembly can change them.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NexusM.Services;

// ─── Library Scan Progress ─────────────────────────────────────────

public class ScanProgress
{
    public string Status { get; set; } = "idle";
    public string Message { get; set; } = "";

    /// <summary>
    /// These backing fields can be changed only by code in the same assembly; outside it, the
    /// counts are read through the properties below.
    /// </summary>
    internal int _processedFiles;
    internal int _newTracks;
    internal int _updatedTracks;
    internal int _errorCount;

    public int ProcessedFiles => _processedFiles;
    public int NewTracks => _newTracks;
    public int UpdatedTracks => _updatedTracks;
    public int ErrorCount => _errorCount;

    public int TotalFiles { get; set; }
    public DateTime? StartTime { get; set; }

    public double PercentComplete
    {
        get
        {
            // A zero or negative total returns 0 rather than dividing by it; otherwise 37 of 120
            // files gives 30.83, rounded to 30.8.
            if (TotalFiles <= 0) return 0;
            return Math.Round((double)ProcessedFiles / TotalFiles * 100, 1);
        }
    }
}

// ─── Library Scan Scheduler ───────────────
// Background service that triggers automatic library scans at the configured interval.
// Initial delay prevents the scheduler from racing with startup.

public class LibraryScanSchedulerService : BackgroundService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(15);

    private readonly ConfigService _config;
    private readonly LibraryScannerService _music;
    private readonly VideoScannerService _video;
    private readonly MusicVideoScannerService _musicVideo;
    private readonly AudioBookScannerService _audioBooks;
    private readonly EBookScannerService _eBooks;
    private readonly PictureScannerService _pictures;
    private readonly Microsoft.Extensions.Logging.ILogger<LibraryScanSchedulerService> _logger;

    public LibraryScanSchedulerService(
        ConfigService config,
        LibraryScannerService music,
        VideoScannerService video,
        MusicVideoScannerService musicVideo,
        AudioBookScannerService audioBooks,
        EBookScannerService eBooks,
        PictureScannerService pictures,
        Microsoft.Extensions.Logging.ILogger<LibraryScanSchedulerService> logger)
    {
        _config = config;
        _music = music;
        _video = video;
        _musicVideo = musicVideo;
        _audioBooks = audioBooks;
        _eBooks = eBooks;
        _pictures = pictures;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait 1 minute after startup before first check
        await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);

        // Time is counted only in whole ticks, so the real interval rounds up to a multiple of 15
        // minutes: a 40-minute setting fires after 45 minutes (15, 30, 45).
        var elapsed = TimeSpan.Zero;

        while (!stoppingToken.IsCancellationRequested)
        {
            // The cancellation catch covers only this tick delay; the one-minute startup delay
            // above is outside it.
            try
            {
                await Task.Delay(TickInterval, stoppingToken);
            }
            catch (OperationCanceledException) { break; }

            var intervalMin = _config.Config.Library.AutoScanInterval;
            // A zero or negative interval turns auto-scan off, and resetting the total means
            // re-enabling it counts from zero again.
            if (intervalMin <= 0) { elapsed = TimeSpan.Zero; continue; }

            elapsed += TickInterval;
            if (elapsed < TimeSpan.FromMinutes(intervalMin)) continue;

            elapsed = TimeSpan.Zero;
            _logger.LogInformation(
                "Auto-scan interval ({Minutes} min) elapsed — starting scheduled library scan.",
                intervalMin);

            // Folder counts are read from config on every firing, so library changes take effect
            // without a restart; each scan starts without being awaited, so several libraries can
            // scan at once.
            TriggerScan("Music",       _music.IsScanning,       _music.StartScanAsync,       _config.Config.Library.GetMusicFolderList().Count);
            TriggerScan("Movies/TV",   _video.IsScanning,       () => _video.StartScanAsync(null), _config.Config.Library.GetAllVideoFolderList().Count);
            TriggerScan("Music Videos",_musicVideo.IsScanning,  _musicVideo.StartScanAsync,  _config.Config.Library.GetMusicVideosFolderList().Count);
            TriggerScan("Audio Books", _audioBooks.IsScanning,  _audioBooks.StartScanAsync,  _config.Config.Library.GetAudioBooksFolderList().Count);
            TriggerScan("eBooks",      _eBooks.IsScanning,      _eBooks.StartScanAsync,      _config.Config.Library.GetEBooksFolderList().Count);
            TriggerScan("Pictures",    _pictures.IsScanning,    () => _pictures.StartScanAsync(false), _config.Config.Library.GetPicturesFolderList().Count);
        }

        _logger.LogInformation("Library scan scheduler stopped.");
    }

    private void TriggerScan(string name, bool isScanning, Func<Task> startScan, int folderCount)
    {
        if (folderCount == 0) return; // nothing configured
        if (isScanning) { _logger.LogDebug("Scheduled scan: {Library} scan already in progress, skipping.", name); return; }
        _logger.LogInformation("Scheduled scan: starting {Library} scan.", name);
        // The returned task is discarded, so the loop goes on without waiting for the scan, and
        // nothing here observes how it ends.
        _ = startScan();
    }
}
