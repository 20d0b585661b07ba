using Microsoft.EntityFrameworkCore;
using NexusM.Data;
using NexusM.Models;
using System.Text.Json;

namespace NexusM.Services;

/// <summary>
/// Fetches artist profile portraits from the Deezer public API (no auth required)
/// and stores them under assets/singers/singer_{id}.jpg.
///
/// We add a 250ms delay between calls (4/s max).
/// On failure: leaves ImagePath null.
/// </summary>
public class ArtistImageService
{
    private readonly HttpClient                         _http;
    private readonly IServiceScopeFactory               _scopeFactory;
    private readonly ConfigService                      _config;
    private readonly ILogger<ArtistImageService>        _logger;
    private readonly string                             _singersDir;

    // Single-flight guard: only one FetchAllMissingAsync batch runs at a time.
    // Moves from 0 to 1 atomically, so two callers at once cannot both start a batch.
    private int _fetchInProgress;

    public bool IsFetchInProgress => _fetchInProgress == 1;

    // Serialises outgoing Deezer requests.
    private readonly SemaphoreSlim _rateLimiter = new SemaphoreSlim(1, 1);

    public ArtistImageService(
        IServiceScopeFactory            scopeFactory,
        ConfigService                   config,
        ILogger<ArtistImageService>     logger)
    {
        _scopeFactory = scopeFactory;
        _config       = config;
        _logger       = logger;
        // Portraits live under the program's base directory, not the working directory.
        _singersDir   = Path.Combine(AppContext.BaseDirectory, "assets", "singers");
        _http         = new HttpClient();
        // This timeout applies to both the search request and the image download.
        _http.Timeout = TimeSpan.FromSeconds(10);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("NexusM/1.0");
    }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Download a portrait for one artist by name and return its relative path,
    /// or null if nothing was found.
    /// Does NOT write to the database — callers are responsible for that.
    /// </summary>
    public async Task<string?> FetchArtistImageAsync(int artistId, string artistName)
    {
        // The file name depends only on the id. A file left from an earlier run counts as found,
        // so the batch can still record its path in the database.
        var fileName = $"singer_{artistId}.jpg";
        var localPath = Path.Combine(_singersDir, fileName);

        // Already saved locally – return without any network call
        if (File.Exists(localPath))
            return fileName;

        // The semaphore is held through the 250ms delay in the finally block, so every network
        // attempt (success, early return or exception) keeps the next caller waiting at least
        // 250ms. A cache hit above skips both the lock and the delay.
        await _rateLimiter.WaitAsync();
        try
        {
            // ── Step 1: Search Deezer for the artist ─────────────────────────
            var searchUrl = $"{_config.Config.Metadata.DeezerApiUrl}/search/artist?q={Uri.EscapeDataString(artistName)}&limit=1";

            string json;
            // Any failure, including the 10s timeout, is logged only at debug level and yields
            // null.
            try { json = await _http.GetStringAsync(searchUrl); }
            catch (Exception ex)
            {
                _logger.LogDebug("Deezer request failed for {Artist}: {Msg}", artistName, ex.Message);
                return null;
            }

            using var doc = JsonDocument.Parse(json);
            // A missing "data" property or an empty result array means no match.
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.GetArrayLength() == 0)
                return null;

            var artistObj = data[0];

            // ── Step 2: Optional name-match guard (avoids wrong-artist images) ─
            if (artistObj.TryGetProperty("name", out var nameEl))
            {
                var deezerName = nameEl.GetString() ?? "";
                // This accepts an exact match or either name containing the other, ignoring case.
                // "Queen" matches "Queen + Adam Lambert". An empty returned name always passes,
                // because any string contains "".
                if (!deezerName.Equals(artistName, StringComparison.OrdinalIgnoreCase) &&
                    !deezerName.Contains(artistName, StringComparison.OrdinalIgnoreCase) &&
                    !artistName.Contains(deezerName, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("Deezer name mismatch for '{Artist}': got '{Returned}'", artistName, deezerName);
                    return null;
                }
            }

            // ── Step 3: Pick the medium-size picture ─
            if (!artistObj.TryGetProperty("picture_medium", out var picEl)) return null;
            var imageUrl = picEl.GetString();
            if (string.IsNullOrEmpty(imageUrl)) return null;

            // ── Step 4: Download image bytes ──────────────────────────────────
            byte[] imageBytes;
            try { imageBytes = await _http.GetByteArrayAsync(imageUrl); }
            catch { return null; }

            // Bodies under 500 bytes are dropped and nothing is written. ImagePath stays empty, so
            // the next batch tries that artist again.
            if (imageBytes.Length < 500) return null; // placeholder?

            Directory.CreateDirectory(_singersDir);
            await File.WriteAllBytesAsync(localPath, imageBytes);

            _logger.LogDebug("Saved portrait for {Artist} → {File}", artistName, fileName);
            return fileName;
        }
        finally
        {
            // Release after 250ms delay regardless, so concurrent requests
            // are serialised to ≤4/s server-wide.
            await Task.Delay(250);
            _rateLimiter.Release();
        }
    }

    /// <summary>
    /// Background batch: fetch portraits for all artists currently missing ImagePath.
    /// Fires and forgets — logs progress, never throws.
    ///
    /// Single-flight: if a batch is already running (_fetchInProgress == 1), this
    /// call returns immediately rather than queuing a second competing pass.
    /// </summary>
    public async Task FetchAllMissingAsync()
    {
        // Single-flight guard — only one batch at a time.
        if (Interlocked.CompareExchange(ref _fetchInProgress, 1, 0) != 0)
        {
            _logger.LogDebug("FetchAllMissingAsync: batch already in progress, skipping duplicate");
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<MusicDbContext>();

            // A null path and an empty path both count as missing.
            var missing = await ctx.Artists
                .Where(a => a.ImagePath == null || a.ImagePath == "")
                .Select(a => new { a.Id, a.Name })
                .ToListAsync();

            _logger.LogInformation("Fetching portraits for {Count} artists without images", missing.Count);

            foreach (var a in missing)
            {
                var path = await FetchArtistImageAsync(a.Id, a.Name);
                if (path is null) continue;

                // Each artist is saved through its own scope and context. An exception from saving
                // is caught by the outer handler and ends the remaining batch.
                using var inner = _scopeFactory.CreateScope();
                var innerCtx = inner.ServiceProvider.GetRequiredService<MusicDbContext>();
                var artist   = await innerCtx.Artists.FindAsync(a.Id);
                // If the artist was deleted while its image was being fetched, the downloaded file
                // is kept but no row is updated.
                if (artist is null) continue;
                artist.ImagePath = path;
                await innerCtx.SaveChangesAsync();
            }

            _logger.LogInformation("Artist portrait fetch complete");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during artist portrait batch fetch");
        }
        finally
        {
            // This resets in finally so that a later call can start a new batch even after an
            // error.
            Interlocked.Exchange(ref _fetchInProgress, 0);
        }
    }
}
