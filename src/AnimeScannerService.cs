using Microsoft.EntityFrameworkCore;
using NexusM.Data;
using NexusM.Models;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace NexusM.Services;

/// <summary>
/// Background scan service for the anime/manga vertical.
///
/// Responsibilities (deliberately kept separate from MovieScannerService):
///   1. Walk every folder in Library.AnimeFolders recursively.
///   2. Extract per-video metadata (duration, codec, resolution, audio codec,
///      channels, sizes) via ffprobe.
///   3. Parse naming patterns into (seriesName, season, episode):
///        * MyAnimeList_Backlog/Downloads/Naruto (2002)/Naruto (2002) - 020.mp4
///        * MyAnimeList_Backlog/Downloads/Naruto (2002)/Season 1/Naruto - S01E20.mkv
///        * MyAnimeList_Backlog/Downloads/One Piece/One Piece - 1071.mp4
///   4. Generate a thumbnail.
///   5. Enrich library: for every anime entry not yet enriched (MetadataFetched == false,
///      ManuallyEdited == false), query Jikan and store results in the DB.
/// </summary>
public class AnimeScannerService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ConfigService _configService;
    private readonly FFmpegService _ffmpegService;
    private readonly AnimeMetadataService _animeMetadata;
    private readonly ILogger<AnimeScannerService> _logger;

    private int _scanningFlag;
    public bool IsScanning => _scanningFlag == 1;

    private AnimeScanProgress _currentProgress = new();
    public AnimeScanProgress CurrentProgress => _currentProgress;

    private readonly ConcurrentDictionary<string, byte> _processingPaths = new(StringComparer.OrdinalIgnoreCase);

    public AnimeScannerService(
        IServiceProvider serviceProvider,
        ConfigService configService,
        FFmpegService ffmpegService,
        AnimeMetadataService animeMetadata,
        ILogger<AnimeScannerService> logger)
    {
        _serviceProvider = serviceProvider;
        _configService = configService;
        _ffmpegService = ffmpegService;
        _animeMetadata = animeMetadata;
        _logger = logger;
    }

    /// <summary>
    /// Starts an anime scan. Returns immediately; check CurrentProgress for status.
    /// </summary>
    public Task StartScanAsync()
    {
        // Only one scan may run at a time. The flag moves from 0 to 1 atomically, so a second
        // caller sees 1 and returns without starting anything.
        if (Interlocked.CompareExchange(ref _scanningFlag, 1, 0) != 0)
        {
            _logger.LogWarning("Anime scan already in progress, ignoring request.");
            return Task.CompletedTask;
        }

        try
        {
            return Task.Run(async () =>
            {
                await ScanAnimeAsync();
                // _scanningFlag cleared inside ScanAnimeAsync's finally block
            });
        }
        catch
        {
            // If Task.Run throws before the scan task exists, no finally in ScanAnimeAsync will
            // run, so the flag is cleared here or every later scan would be refused.
            Interlocked.Exchange(ref _scanningFlag, 0);
            throw;
        }
    }

    private async Task ScanAnimeAsync()
    {
        // Each scan replaces the progress object, so readers see fresh counters and never a mix of
        // values from the previous run.
        _currentProgress = new AnimeScanProgress { Status = "scanning", StartTime = DateTime.UtcNow };

        var animeFolders = _configService.Config.Library.GetAnimeFolderList();
        var extensions = _configService.Config.Library.GetVideoExtensionList()
            .Select(e => e.ToLowerInvariant())
            .ToHashSet();

        if (animeFolders.Count == 0)
        {
            _logger.LogWarning("No anime folders configured. Edit NexusM.conf [Library] AnimeFolders.");
            _currentProgress.Status = "completed";
            _currentProgress.Message = "No anime folders configured";
            // This return comes before the try/finally below, so the flag has to be cleared here
            // as well or IsScanning would stay true forever.
            Interlocked.Exchange(ref _scanningFlag, 0);
            return;
        }

        _logger.LogInformation("Starting anime scan. Folders: {Count}", animeFolders.Count);

        try
        {
            // ─── Phase 1: Enumerate files ────────────────────────────────
            var allFiles = new List<string>();
            foreach (var folder in animeFolders)
            {
                if (!Directory.Exists(folder))
                {
                    _logger.LogWarning("Anime folder not found: {Folder}", folder);
                    continue;
                }
                try
                {
                    // Extensions are compared in lower case and in the dotted form returned by
                    // Path.GetExtension, for example ".mkv", so configured entries must match that
                    // form.
                    var files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                        .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
                    allFiles.AddRange(files);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error enumerating anime folder: {Folder}", folder);
                }
            }

            // Overlapping folder settings can contain the same file more than
            // once, so deduplicate by full path.
            allFiles = allFiles
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            _currentProgress.TotalFiles = allFiles.Count;
            _logger.LogInformation("Found {Count} anime files to process", allFiles.Count);

            // ─── Phase 2: Process files (parallel, bounded) ─────────────
            // Concurrency is bounded by Library.ScanThreads.
            var maxThreads = Math.Max(1, _configService.Config.Library.ScanThreads);
            var scanThrottle = new SemaphoreSlim(maxThreads);

            // A task is created for every file at once. The semaphore caps how many run
            // ProcessAnimeFileAsync together at maxThreads, and the rest wait in WaitAsync.
            await Task.WhenAll(allFiles.Select(async filePath =>
            {
                await scanThrottle.WaitAsync();
                try
                {
                    await ProcessAnimeFileAsync(filePath);
                    // ProcessAnimeFileAsync catches its own exceptions, so this counts every file,
                    // including unchanged, skipped and failed ones. Progress can therefore reach
                    // TotalFiles even when there are errors.
                    Interlocked.Increment(ref _currentProgress._processedFiles);
                }
                finally { scanThrottle.Release(); }
            }));

            // ─── Phase 3: Jikan enrichment ───────────────────────────────
            if (_configService.Config.Metadata.FetchOnScan)
            {
                _currentProgress.Message = "Fetching anime metadata from Jikan (MyAnimeList)...";
                _logger.LogInformation("Starting Jikan metadata enrichment...");
                // Clear cache for a full library scan so re-matches benefit from fresh fetch.
                _animeMetadata.ClearCache();
                await EnrichAnimeLibraryAsync();
            }

            _currentProgress.Status = "completed";
            _currentProgress.Message = $"Anime scan complete. {_currentProgress.NewVideos} new, {_currentProgress.UpdatedVideos} updated, {_currentProgress.ErrorCount} errors.";
            _logger.LogInformation(_currentProgress.Message);
        }
        catch (Exception ex)
        {
            _currentProgress.Status = "failed";
            _currentProgress.Message = ex.Message;
            _logger.LogError(ex, "Anime scan failed");
        }
        finally
        {
            Interlocked.Exchange(ref _scanningFlag, 0);
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  SINGLE-FILE PROCESSING
    // ══════════════════════════════════════════════════════════════════════════

    private async Task ProcessAnimeFileAsync(string filePath)
    {
        try
        {
            filePath = Path.GetFullPath(filePath);
            // If another task already holds this path, the file is skipped instead of being probed
            // and saved twice.
            if (!_processingPaths.TryAdd(filePath, 0))
                return;

            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<VideosDbContext>();

            var fileInfo = new FileInfo(filePath);
            var normalizedPath = filePath.ToLowerInvariant();

            // Both sides are lower-cased, so a stored path that differs only in letter case still
            // finds the existing row.
            var existing = await db.Videos.FirstOrDefaultAsync(v => v.FilePath.ToLower() == normalizedPath);

            // Check if file is unchanged and already stored as anime
            if (existing != null && existing.LastModified == fileInfo.LastWriteTimeUtc && existing.MediaType == "anime")
            {
                var thumbBase = Path.Combine(AppContext.BaseDirectory, "assets", "videothumbs");
                // Even an unchanged file gets its thumbnail regenerated when the database has no
                // name for it or the file is gone from assets/videothumbs.
                var needsThumb = string.IsNullOrEmpty(existing.ThumbnailPath) ||
                                 !File.Exists(Path.Combine(thumbBase, existing.ThumbnailPath!));
                if (needsThumb)
                {
                    var thumb = await GenerateThumbnailAsync(filePath, existing.Id, existing.Duration);
                    if (thumb != null)
                    {
                        existing.ThumbnailPath = thumb;
                        db.Videos.Update(existing);
                        await db.SaveChangesAsync();
                    }
                }
                return; // unchanged
            }

            // Parse filename → (seriesName, season, episode, title, year)
            var parsed = ParseAnimeFilename(fileInfo.Name, filePath);

            // ffprobe metadata
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            // The format is the upper-case extension without its dot, so ".mkv" becomes "MKV".
            var format = ext.TrimStart('.').ToUpperInvariant();
            double duration = 0;
            string resolution = "";
            string codec = "";
            string audioCodec = "";
            string hdrFormat = "";
            int width = 0, height = 0;
            int videoBitrate = 0;
            // These defaults are stored when ffprobe is unavailable or the probe fails: duration
            // 0, stereo audio, and MP4-compliant with no optimization needed.
            int audioChannels = 2;
            bool mp4Compliant = true;
            bool needsOptimization = false;
            string audioLanguages = "";
            string subtitleLanguages = "";

            if (_ffmpegService.IsProbeAvailable)
            {
                var probe = await ProbeVideoMetadataAsync(filePath);
                if (probe != null)
                {
                    duration = probe.Duration;
                    resolution = probe.Resolution;
                    codec = probe.Codec;
                    width = probe.Width;
                    height = probe.Height;
                    videoBitrate = probe.Bitrate;
                    audioCodec = probe.AudioCodec;
                    audioChannels = probe.AudioChannels;
                    audioLanguages = probe.AudioLanguages;
                    subtitleLanguages = probe.SubtitleLanguages;
                    mp4Compliant = probe.Mp4Compliant;
                    needsOptimization = probe.NeedsOptimization;
                    hdrFormat = probe.HdrFormat;
                }
            }

            if (existing != null)
            {
                // Update existing entry
                existing.FileName = fileInfo.Name;
                existing.Duration = duration;
                existing.SizeBytes = fileInfo.Length;
                existing.Format = format;
                existing.Resolution = resolution;
                existing.Width = width;
                existing.Height = height;
                existing.Codec = codec;
                existing.HdrFormat = hdrFormat;
                existing.VideoBitrate = videoBitrate;
                existing.AudioCodec = audioCodec;
                existing.AudioChannels = audioChannels;
                existing.AudioLanguages = audioLanguages;
                existing.SubtitleLanguages = subtitleLanguages;
                existing.Mp4Compliant = mp4Compliant;
                existing.NeedsOptimization = needsOptimization;
                existing.LastModified = fileInfo.LastWriteTimeUtc;
                // If it was previously a movie (MediaType changed to anime), reset enrichment
                if (existing.MediaType != "anime")
                {
                    existing.MediaType = "anime";
                    existing.MetadataFetched = false; // force re-enrichment under anime track
                    existing.TmdbId = null;
                    existing.ImdbId = null;
                    existing.PosterPath = null;
                    existing.Overview = "";
                    existing.CastJson = null;
                    existing.Cast = "";
                    existing.ManuallyEdited = false;
                }
                else
                {
                    existing.MediaType = "anime";
                }
                // Re-apply parsed title only if not manually edited
                if (!existing.ManuallyEdited)
                {
                    existing.Title = parsed.Title;
                    existing.SeriesName = parsed.SeriesName;
                    existing.Season = parsed.Season;
                    existing.Episode = parsed.Episode;
                    existing.Year = parsed.Year;
                }
                if (string.IsNullOrEmpty(existing.ThumbnailPath))
                {
                    var thumb = await GenerateThumbnailAsync(filePath, existing.Id, duration);
                    if (thumb != null) existing.ThumbnailPath = thumb;
                }
                db.Videos.Update(existing);
                await db.SaveChangesAsync();
                Interlocked.Increment(ref _currentProgress._updatedVideos);
            }
            else
            {
                // Insert new entry
                var video = new Video
                {
                    FilePath = filePath,
                    FileName = fileInfo.Name,
                    Title = parsed.Title,
                    Year = parsed.Year,
                    Duration = duration,
                    SizeBytes = fileInfo.Length,
                    Format = format,
                    Resolution = resolution,
                    Width = width,
                    Height = height,
                    Codec = codec,
                    HdrFormat = hdrFormat,
                    VideoBitrate = videoBitrate,
                    AudioCodec = audioCodec,
                    AudioChannels = audioChannels,
                    AudioLanguages = audioLanguages,
                    SubtitleLanguages = subtitleLanguages,
                    MediaType = "anime",
                    SeriesName = parsed.SeriesName,
                    Season = parsed.Season,
                    Episode = parsed.Episode,
                    Mp4Compliant = mp4Compliant,
                    NeedsOptimization = needsOptimization,
                    DateAdded = DateTime.UtcNow,
                    LastModified = fileInfo.LastWriteTimeUtc
                };
                db.Videos.Add(video);
                // The insert comes first because the thumbnail file name is built from video.Id,
                // which is only known after the save.
                try
                {
                    await db.SaveChangesAsync();
                }
                catch (DbUpdateException ex) when (ex.InnerException is Microsoft.Data.Sqlite.SqliteException { SqliteExtendedErrorCode: 2067 })
                {
                    // Duplicate FilePath (UNIQUE violation) — another concurrent scan already inserted
                    // this file. Any other failure reaches the outer catch and counts as an error.
                    _logger.LogDebug("Skipping duplicate anime file: {File}", filePath);
                    return;
                }

                // The thumbnail needs a second save. A failed thumbnail still leaves the row
                // inserted and counted as new.
                var thumb = await GenerateThumbnailAsync(filePath, video.Id, duration);
                if (thumb != null) { video.ThumbnailPath = thumb; db.Videos.Update(video); await db.SaveChangesAsync(); }

                Interlocked.Increment(ref _currentProgress._newVideos);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing anime file: {File}", filePath);
            Interlocked.Increment(ref _currentProgress._errorCount);
        }
        finally
        {
            _processingPaths.TryRemove(filePath, out _);
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  JIKAN ENRICHMENT
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Finds all anime library entries that have not yet been enriched (MetadataFetched == false,
    /// ManuallyEdited == false) and passes them to the Jikan metadata service.
    /// </summary>
    private async Task EnrichAnimeLibraryAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<VideosDbContext>();

        // Grab all anime entries that haven't been enriched yet
        var unfetched = await db.Videos
            .Where(v => v.MediaType == "anime" && !v.MetadataFetched && !v.ManuallyEdited)
            .Select(v => new { v.Id, v.SeriesName, v.Episode })
            .ToListAsync();

        _logger.LogInformation("Jikan enrichment: {Count} anime episodes to enrich", unfetched.Count);

        await _animeMetadata.EnrichAnimeLibraryAsync(
            unfetched.Select(u => (u.Id, u.SeriesName, u.Episode)),
            async (videoId, result) =>
            {
                // Each callback opens a fresh scope and DbContext, so writes for one video do not
                // share tracked state with the query scope.
                using var innerScope = _serviceProvider.CreateScope();
                var innerDb = innerScope.ServiceProvider.GetRequiredService<VideosDbContext>();
                var video = await innerDb.Videos.FindAsync(videoId);
                if (video == null) return;

                ApplyJikanResult(video, result);
                innerDb.Videos.Update(video);
                await innerDb.SaveChangesAsync();
            });
    }

    /// <summary>
    /// Public entry-point for single-video enrichment (used by the review-queue endpoint).
    /// Resets MetadataFetched and calls Jikan for just this video.
    /// </summary>
    public async Task EnrichSingleAsync(int videoId)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<VideosDbContext>();
        var video = await db.Videos.FindAsync(videoId);
        // Ids that are missing or not anime are ignored without any error.
        if (video == null || video.MediaType != "anime") return;

        // Force a fresh fetch (reset flag so the enricher doesn't skip it)
        video.MetadataFetched = false;
        await db.SaveChangesAsync();

        _logger.LogInformation("Jikan: enriching single anime video id={Id} series='{Series}'",
            video.Id, video.SeriesName);

        // Use the full enricher path
        await _animeMetadata.EnrichAnimeLibraryAsync(
            new[] { (video.Id, video.SeriesName, video.Episode) },
            async (vid, result) =>
            {
                using var innerScope = _serviceProvider.CreateScope();
                var innerDb = innerScope.ServiceProvider.GetRequiredService<VideosDbContext>();
                var v = await innerDb.Videos.FindAsync(vid);
                if (v == null) return;
                ApplyJikanResult(v, result);
                innerDb.Videos.Update(v);
                await innerDb.SaveChangesAsync();
            });
    }

    /// <summary>
    /// Maps a Jikan AnimeMetadataResult onto a Video entity.
    /// </summary>
    private static void ApplyJikanResult(Video video, AnimeMetadataResult result)
    {
        // MalId and MetadataFetched are set even for manually edited rows. This marks them as
        // processed while leaving their descriptive fields untouched.
        video.MalId = result.MalId.ToString();
        video.MetadataFetched = true;

        if (!video.ManuallyEdited)
        {
            if (!string.IsNullOrEmpty(result.Synopsis))   video.Overview      = result.Synopsis;
            if (!string.IsNullOrEmpty(result.Genres))     video.Genre         = result.Genres;
            if (result.Score.HasValue)                    video.Rating        = result.Score.Value;
            if (!string.IsNullOrEmpty(result.AgeRating))  video.ContentRating = result.AgeRating;
            // A year already parsed from the file name wins over the catalogue's year.
            if (result.Year.HasValue && !video.Year.HasValue) video.Year      = result.Year;
            if (!string.IsNullOrEmpty(result.PosterFilename)) video.PosterPath = result.PosterFilename;

            // An empty character list leaves the existing Cast and CastJson as they were.
            if (result.Characters.Count > 0)
            {
                var charData = result.Characters.Select(c => new
                {
                    name  = c.Name,
                    role  = c.Role,
                    photo = c.LocalPhoto ?? ""
                });
                video.CastJson = System.Text.Json.JsonSerializer.Serialize(charData);
                video.Cast     = string.Join(", ", result.Characters.Select(c => c.Name));
            }
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  THUMBNAIL
    // ══════════════════════════════════════════════════════════════════════════

    public async Task<string?> GenerateThumbnailAsync(string filePath, int videoId, double duration)
    {
        if (!_ffmpegService.IsAvailable) return null;

        try
        {
            var thumbDir = Path.Combine(AppContext.BaseDirectory, "assets", "videothumbs");
            Directory.CreateDirectory(thumbDir);

            var thumbFilename = $"vthumb_{videoId}.jpg";
            var thumbPath = Path.Combine(thumbDir, thumbFilename);
            // An existing thumbnail file is reused without re-rendering. This is why the name
            // depends only on the video id.
            if (System.IO.File.Exists(thumbPath)) return thumbFilename;

            // The frame is taken 30% into the video, so a 1200 s episode seeks to 360 s. When the
            // duration is 10 s or less, including an unknown 0, it seeks to 5 s.
            var seekTime = duration > 10 ? duration * 0.3 : 5.0;
            var success = await _ffmpegService.GenerateThumbnailAsync(filePath, thumbPath, seekTime);
            return success ? thumbFilename : null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Failed to generate thumbnail for anime {Id}: {Error}", videoId, ex.Message);
            return null;
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  FILENAME PARSING
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Parses Anime/Manga filename patterns into structured components.
    ///
    /// Patterns handled:
    ///   [Group] Title (Year) - NN.ext          → Group prefix, series = Title, EP = NN
    ///   Title (Year) - NN.ext                  → series = Title, EP = NN
    ///   Title - NN.ext                         → series = Title, EP = NN
    ///   Title S01E05.mkv                       → series = Title, season = 1, EP = 5
    ///   Title 01.mkv                           → series = Title, EP = 01 (bare number)
    ///   One Piece 1071.mkv                     → series = One Piece, EP = 1071
    ///
    /// Folder convention (structured library):
    ///   {Anime|Manga}/MyAnimeList/{AnimeTitle (Year)}/...
    ///   {Anime|Manga}/MyAnimeList/{AnimeTitle (Year)}/Season N/...
    /// </summary>
    internal static ParsedAnimeInfo ParseAnimeFilename(string fileName, string filePath)
    {
        var nameNoExt = Path.GetFileNameWithoutExtension(fileName);
        var info = new ParsedAnimeInfo { MediaType = "anime" };

        // 1. Strip release group prefix  [HorribleSubs], [SubsPlease], [Erai-raws], etc.
        var stripped = Regex.Replace(nameNoExt, @"^\[[^\]]*\]\s*", "");

        // 2. Extract year from (Year) or [Year] in name  — but NOT from video-spec tokens
        //    like 1080p / 720p / 2160p (which the naive 19xx/20xx pattern could match)
        var yearMatch = Regex.Match(stripped, @"[\(\[]?((?:19|20)\d{2})[\)\]]?(?![pPiI\d])");
        if (yearMatch.Success && int.TryParse(yearMatch.Groups[1].Value, out var yr))
        {
            // Years later than next year are discarded as unlikely to be release years.
            if (yr <= DateTime.Now.Year + 1)
                info.Year = yr;
        }

        // 3. S##E## inline pattern: "One Piece S01E05.mkv"
        var seMatch = Regex.Match(stripped, @"[Ss](\d{1,2})[Ee](\d{1,3})");
        if (seMatch.Success)
        {
            info.Season = int.Parse(seMatch.Groups[1].Value);
            info.Episode = int.Parse(seMatch.Groups[2].Value);
            var seriesRaw = stripped[..seMatch.Index].Trim(' ', '-', '_', '.');
            info.SeriesName = CleanAnimeTitle(seriesRaw);
            // D2 pads to at least two digits, so episode 5 becomes "05" while 120 stays "120".
            info.Title = $"{info.SeriesName} S{info.Season:D2}E{info.Episode:D2}";

            // Fall back to the folder name when the filename has no series part
            if (string.IsNullOrEmpty(info.SeriesName))
                info.SeriesName = GetParentFolderName(filePath);
            return info;
        }

        // 4. "Title - NN" pattern (very common for fansub files) — a dash followed by the
        //    episode number. Also matches optional "v2" suffixes like "Naruto - 02v2.mkv".
        //    Matches: "Naruto (2002) - 020.mp4", "One Piece - 1071.mkv", "Name - 12 [Dual.DVD].mkv"
        var dashEpMatch = Regex.Match(stripped, @"\s+-\s+(\d{1,4})(?:v\d)?\s*[\[\(]");
        if (!dashEpMatch.Success)
        {
            // Also match at end of name (no bracket following)
            dashEpMatch = Regex.Match(stripped, @"\s+-\s+(\d{1,4})(?:v\d)?(?:\s*$|\s+)");
        }
        // "One Piece - 1071" gives episode 1071. An optional "v2" suffix after the number is
        // matched but not stored.
        if (dashEpMatch.Success && int.TryParse(dashEpMatch.Groups[1].Value, out var ep))
        {
            info.Episode = ep;
            var seriesRaw = stripped[..dashEpMatch.Index].Trim();
            info.SeriesName = CleanAnimeTitle(seriesRaw);
            info.Title = $"{info.SeriesName} - {info.Episode:D2}";
            if (string.IsNullOrEmpty(info.SeriesName))
                info.SeriesName = GetParentFolderName(filePath);
            return info;
        }

        // 5. "Title EP##" or "Title Episode ##" pattern
        var epInlineMatch = Regex.Match(stripped, @"(?:EP|Episode)\s*(\d{1,4})", RegexOptions.IgnoreCase);
        if (epInlineMatch.Success && int.TryParse(epInlineMatch.Groups[1].Value, out var epInline))
        {
            info.Episode = epInline;
            var seriesRaw = stripped[..epInlineMatch.Index].Trim(' ', '-', '_', '.');
            info.SeriesName = CleanAnimeTitle(seriesRaw);
            info.Title = $"{info.SeriesName} EP{info.Episode:D2}";
            if (string.IsNullOrEmpty(info.SeriesName))
                info.SeriesName = GetParentFolderName(filePath);
            return info;
        }

        // 6. Bare episode number at end: "Title 01", "One Piece 1071" — no bracket group
        //    Matches "Name 01.ext" and "Name 01 [suffix].ext" — we strip extension first (nameNoExt)
        //    but "Name 01 [suffix]" still has the suffix. Allow partial matches where only
        //    "end of string" follows (catches [720p] after bracket-stripped names).
        var bareEpMatch = Regex.Match(stripped, @"(?:^|\s)(\d{1,4})(?:v\d)?\s*(?:[\[\(]|$)");
        // The limit of 1500 keeps four-digit year tokens such as 2012 from being read as episodes,
        // while "One Piece 1071" still gives 1071.
        if (bareEpMatch.Success && int.TryParse(bareEpMatch.Groups[1].Value, out var bareEp)
            // Ignore if it looks like a year (already handled)
            && bareEp < 1500)
        {
            info.Episode = bareEp;
            var seriesRaw = stripped[..bareEpMatch.Index].Trim(' ', '-', '_', '.');
            info.SeriesName = CleanAnimeTitle(seriesRaw);
            info.Title = $"{info.SeriesName} - {info.Episode:D2}";
            if (string.IsNullOrEmpty(info.SeriesName))
                info.SeriesName = GetParentFolderName(filePath);
            // When neither the file name nor the folder supplies a series, the code falls through
            // to step 7, which keeps the bare episode out of the title.
            if (!string.IsNullOrEmpty(info.SeriesName))
                return info;
        }

        // 7. Fallback: derive from folder structure
        info.SeriesName = GetParentFolderName(filePath);
        info.Title = CleanAnimeTitle(stripped);
        return info;
    }

    /// <summary>
    /// Reads the immediate parent folder name, or two levels up if the parent
    /// is a "Season N" folder.
    /// </summary>
    private static string GetParentFolderName(string filePath)
    {
        var parentDir = Path.GetFileName(Path.GetDirectoryName(filePath) ?? "");
        // In "Show (2002)/Season 1/x.mkv" the parent is "Season 1", so the grandparent gives the
        // series "Show".
        if (Regex.IsMatch(parentDir, @"^Season\s*\d", RegexOptions.IgnoreCase))
        {
            var grandParent = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(filePath) ?? "") ?? "");
            return CleanAnimeTitle(grandParent);
        }
        return CleanAnimeTitle(parentDir);
    }

    /// <summary>Removes release tags, encoding markers, codec strings from raw folder/file name.</summary>
    private static string CleanAnimeTitle(string raw)
    {
        // Null, empty and whitespace-only input all return an empty string, and callers treat that
        // as the signal to fall back to the folder name.
        if (string.IsNullOrWhiteSpace(raw)) return "";

        // Remove bracketed content
        var cleaned = Regex.Replace(raw, @"\[[^\]]*\]", " ");
        cleaned = Regex.Replace(cleaned, @"\([^\)]*\)", " ");
        // Remove quality/codec tokens
        cleaned = cleaned.Replace('.', ' ').Replace('_', ' ');
        cleaned = Regex.Replace(cleaned,
            @"\b(720p|1080p|2160p|4K|UHD|WEBRip|BluRay|WEB-DL|HEVC|x264|x265|AAC|AC3|FLAC|DTS|10bit|Hi10P|HDR)\b",
            " ",
            RegexOptions.IgnoreCase);
        // Remove year tokens (already captured elsewhere)
        cleaned = Regex.Replace(cleaned, @"[\(\[]?\s*(?:19|20)\d{2}\s*[\)\]]?", " ");
        // Collapse spaces
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ");
        cleaned = cleaned.Trim(' ', '-', '_', '.');

        // If there are no lowercase letters, title-case it
        if (cleaned.Length > 1 && !cleaned.Any(char.IsLower))
            cleaned = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(cleaned.ToLowerInvariant());

        return cleaned;
    }

    private async Task<AnimeProbeResult?> ProbeVideoMetadataAsync(string filePath)
    {
        try
        {
            var metadata = await _ffmpegService.ProbeAsync(filePath);
            if (metadata == null) return null;

            var result = new AnimeProbeResult();
            var root = metadata.RootElement;

            if (root.TryGetProperty("format", out var format))
            {
                if (format.TryGetProperty("duration", out var dur) &&
                    double.TryParse(dur.GetString(), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var d))
                    result.Duration = d;
            }

            if (!root.TryGetProperty("streams", out var streams))
                return result;

            foreach (var stream in streams.EnumerateArray())
            {
                if (stream.TryGetProperty("codec_type", out var ct))
                {
                    var ctype = ct.GetString();
                    // Only the first video stream and the first audio stream are read. Later
                    // streams are ignored.
                    if (ctype == "video" && result.Codec == "")
                    {
                        result.Codec = stream.TryGetProperty("codec_name", out var cn) ? cn.GetString() ?? "" : "";
                        if (stream.TryGetProperty("width", out var w)) result.Width = w.GetInt32();
                        if (stream.TryGetProperty("height", out var h)) result.Height = h.GetInt32();
                        result.Resolution = $"{result.Width}x{result.Height}";
                        // ffprobe reports the bit rate in bits per second as a string, so 5000000
                        // becomes 5000 kbps. A value that does not parse leaves the bitrate at 0.
                        if (stream.TryGetProperty("bit_rate", out var br) && int.TryParse(br.GetString(), out var bv))
                            result.Bitrate = bv / 1000;
                        // HDR detection
                        var colorTransfer = stream.TryGetProperty("color_trc", out var ctrc) ? ctrc.GetString() ?? "" : "";
                        var colorPrimaries = stream.TryGetProperty("color_primaries", out var cp) ? cp.GetString() ?? "" : "";
                        // HDR is inferred from the transfer function alone: PQ (smpte2084) means
                        // HDR10 and arib-std-b67 means HLG. Any other value leaves the format
                        // empty.
                        if (colorTransfer.Contains("smpte2084", StringComparison.OrdinalIgnoreCase))
                            result.HdrFormat = "HDR10";
                        else if (colorTransfer.Contains("arib-std-b67", StringComparison.OrdinalIgnoreCase))
                            result.HdrFormat = "HLG";
                    }
                    else if (ctype == "audio" && result.AudioCodec == "")
                    {
                        result.AudioCodec = stream.TryGetProperty("codec_name", out var ac) ? ac.GetString() ?? "" : "";
                        if (stream.TryGetProperty("channels", out var ch)) result.AudioChannels = ch.GetInt32();
                    }
                }
            }

            // MP4 compliance is decided by the container extension; non-MP4 files
            // and surround audio need optimization.
            var formatExt = Path.GetExtension(filePath).ToLowerInvariant();
            result.Mp4Compliant = formatExt is ".mp4" or ".m4v";
            // An .mkv file, or an .mp4 with 6-channel audio, is flagged as needing optimization. A
            // stereo .mp4 or .m4v is not.
            result.NeedsOptimization = !result.Mp4Compliant || result.AudioChannels > 2;

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Probe failed for {File}: {Error}", filePath, ex.Message);
            return null;
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  HELPER — nested class for parsed filename
    // ══════════════════════════════════════════════════════════════════════════

    internal class ParsedAnimeInfo
    {
        public int? Year { get; set; }
        public int? Season { get; set; }
        public int? Episode { get; set; }
        public string Title { get; set; } = "";
        public string MediaType { get; set; } = "anime";
        public string SeriesName { get; set; } = "";
    }

    // Probe result for a single file
    private class AnimeProbeResult
    {
        public double Duration { get; set; }
        public string Resolution { get; set; } = "";
        public string Codec { get; set; } = "";
        public string AudioCodec { get; set; } = "";
        public int AudioChannels { get; set; } = 2;
        public int Width { get; set; }
        public int Height { get; set; }
        public int Bitrate { get; set; }
        public string AudioLanguages { get; set; } = "";
        public string SubtitleLanguages { get; set; } = "";
        public bool Mp4Compliant { get; set; } = true;
        public string HdrFormat { get; set; } = "";
        public bool NeedsOptimization { get; set; }
    }
}
