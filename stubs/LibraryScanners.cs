// STAND-IN: the music, movie/TV, music video, audio book and picture scanners are not part of
// this code. These plain stand-ins let LibraryScanSchedulerService run: each scan only logs the
// folders it was asked for and scans nothing.
using NexusM.Models;

namespace NexusM.Services;

public abstract class LibraryScannerStandIn(ConfigService config, ILogger logger, string library,
    Func<LibraryConfig, List<string>> folders)
{
    public bool IsScanning => false;

    protected Task LogScan()
    {
        logger.LogInformation("{Library} scan asked for folders: {Folders} (stand-in, nothing scanned)",
            library, string.Join(", ", folders(config.Config.Library)));
        return Task.CompletedTask;
    }
}

public class LibraryScannerService(ConfigService config, ILogger<LibraryScannerService> logger)
    : LibraryScannerStandIn(config, logger, "Music", l => l.GetMusicFolderList())
{
    public Task StartScanAsync() => LogScan();
}

public class VideoScannerService(ConfigService config, ILogger<VideoScannerService> logger)
    : LibraryScannerStandIn(config, logger, "Movies/TV", l => l.GetAllVideoFolderList())
{
    public Task StartScanAsync(string? folder) => LogScan();
}

public class MusicVideoScannerService(ConfigService config, ILogger<MusicVideoScannerService> logger)
    : LibraryScannerStandIn(config, logger, "Music Videos", l => l.GetMusicVideosFolderList())
{
    public Task StartScanAsync() => LogScan();
}

public class AudioBookScannerService(ConfigService config, ILogger<AudioBookScannerService> logger)
    : LibraryScannerStandIn(config, logger, "Audio Books", l => l.GetAudioBooksFolderList())
{
    public Task StartScanAsync() => LogScan();
}

public class PictureScannerService(ConfigService config, ILogger<PictureScannerService> logger)
    : LibraryScannerStandIn(config, logger, "Pictures", l => l.GetPicturesFolderList())
{
    public Task StartScanAsync(bool fullRescan) => LogScan();
}
