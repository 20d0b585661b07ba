using System.Text.Json;
using Microsoft.Extensions.Logging;
using NexusM.Models;

namespace NexusM.Services
{
    /// <summary>
    /// Fetches anime metadata from the Jikan API v4 (free, no auth required).
    /// Serves as an alternative to TMDb for anime series and movies.
    /// Jikan v4 base: https://api.jikan.moe/v4
    /// Rate limit: 350ms between requests.
    /// </summary>
    public class AnimeMetadataService
    {
        private readonly ConfigService _config;
        private readonly ILogger<AnimeMetadataService> _logger;
        private readonly SemaphoreSlim _rateLimiter = new(1, 1);
        private DateTime _lastRequestTime = DateTime.MinValue;
        private const int RateLimitMs = 350;
        private string BaseUrl => _config.Config.Metadata.JikanApiUrl;
        private const string CacheDir = "videometa";

        // Series-level cache (Anime Title → AnimeMetadataResult).
        // Episodes share the same AnimeMetadataResult per series.
        private readonly Dictionary<string, AnimeMetadataResult> _seriesCache
            = new(StringComparer.OrdinalIgnoreCase);

        public AnimeMetadataService(ConfigService config, ILogger<AnimeMetadataService> logger)
        {
            _config = config;
            _logger = logger;
        }

        /// <summary>
        /// Groups all items by series name and fetches ONE anime entry per series.
        /// Episodes/movies in the same series share the same AnimeMetadataResult by reference.
        /// </summary>
        public async Task EnrichAnimeLibraryAsync(
            IEnumerable<(int id, string seriesName, int? year)> items,
            Func<int, AnimeMetadataResult, Task> applyResult)
        {
            // Series names are compared ignoring case, which matches the cache's comparer, so
            // "Naruto" and "naruto" trigger a single search and receive the same result object.
            var grouped = items.GroupBy(i => i.seriesName, StringComparer.OrdinalIgnoreCase);
            foreach (var group in grouped)
            {
                // One awaited lookup per group, in sequence. Each series costs a search plus a
                // characters call, so at least two rate-limited requests (about 700 ms) when not
                // cached.
                var result = await GetOrFetchSeriesAsync(group.Key);
                if (result != null)
                    foreach (var (id, _, _) in group)
                        await applyResult(id, result);
            }
        }

        private async Task<AnimeMetadataResult?> GetOrFetchSeriesAsync(string seriesName)
        {
            if (_seriesCache.TryGetValue(seriesName, out var cached)) return cached;
            var result = await SearchAnimeAsync(seriesName);
            // Only a found series is stored, so a lookup that failed or found nothing is tried again
            // on the next call. The dictionary is not thread-safe, so concurrent enrich calls on one
            // instance can race here.
            if (result != null) _seriesCache[seriesName] = result;
            return result;
        }

        /// <summary>
        /// Search for anime by name. Returns the best match metadata or null.
        /// Endpoint: GET /anime?q={query}&limit=5
        /// </summary>
        public async Task<AnimeMetadataResult?> SearchAnimeAsync(string name)
        {
            try
            {
                var encodedName = Uri.EscapeDataString(name);
                var url = $"{BaseUrl}/anime?q={encodedName}&limit=5";
                var json = await FetchJsonAsync(url);
                if (json == null) return null;

                var response = JsonSerializer.Deserialize<JikanResponse<List<JikanAnimeEntry>>>(json);
                // Only the first of up to five hits is used, so the best match is whatever the API
                // ranks first, series and films alike.
                var entry = response?.Data?.FirstOrDefault();
                if (entry == null) return null;

                return await BuildResultAsync(entry);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Jikan search failed for '{Name}': {Error}", name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Get anime by MAL ID directly.
        /// Endpoint: GET /anime/{id}
        /// </summary>
        public async Task<AnimeMetadataResult?> GetAnimeByIdAsync(int malId)
        {
            try
            {
                var url = $"{BaseUrl}/anime/{malId}";
                var json = await FetchJsonAsync(url);
                if (json == null) return null;

                var response = JsonSerializer.Deserialize<JikanResponse<JikanAnimeEntry>>(json);
                if (response?.Data == null) return null;

                return await BuildResultAsync(response.Data);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Jikan fetch by ID {Id} failed: {Error}", malId, ex.Message);
                return null;
            }
        }

        private async Task<AnimeMetadataResult> BuildResultAsync(JikanAnimeEntry entry)
        {
            var result = new AnimeMetadataResult
            {
                MalId    = entry.MalId,
                Title    = entry.TitleEnglish ?? entry.Title,
                TitleEnglish = entry.TitleEnglish,
                Synopsis = entry.Synopsis,
                Score    = entry.Score,
                Year     = entry.Year,
                Season   = entry.Season,
                Genres   = string.Join(", ", entry.Genres?.Select(g => g.Name ?? "") ?? new List<string>()),
                Studios  = string.Join(", ", entry.Studios?.Select(s => s.Name ?? "") ?? new List<string>()),
                Status   = entry.Status,
                AgeRating = entry.Rating,
            };

            var posterUrl = entry.Images?.Jpg?.LargeImageUrl ?? entry.Images?.Jpg?.ImageUrl;
            if (!string.IsNullOrEmpty(posterUrl))
            {
                result.PosterUrl = posterUrl;
                // The filename depends only on MalId, so a poster already cached under that name
                // is never downloaded again, even if the URL changes.
                result.PosterFilename = $"anime_poster_{entry.MalId}.jpg";
            }

            // Fetch characters/voice actors (best-effort, 1 extra API call)
            try
            {
                var charsUrl  = $"{BaseUrl}/anime/{entry.MalId}/characters";
                var charsJson = await FetchJsonAsync(charsUrl);
                if (charsJson != null)
                {
                    var chars = JsonSerializer.Deserialize<JikanResponse<List<JikanCharacterEntry>>>(charsJson);
                    // At most ten characters are kept, in the order the API returns them.
                    foreach (var c in chars?.Data?.Take(10) ?? new List<JikanCharacterEntry>())
                    {
                        result.Characters.Add(new AnimeCharacterEntry
                        {
                            Name     = c.Character?.Name ?? "",
                            Role     = c.Role ?? "",
                            PhotoUrl = c.Character?.Images?.Jpg?.ImageUrl,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Could not fetch characters for MAL {Id}: {Error}", entry.MalId, ex.Message);
            }

            // Pre-cache poster and character photos
            await CacheAnimeImagesAsync(result);

            return result;
        }

        private async Task CacheAnimeImagesAsync(AnimeMetadataResult result)
        {
            var cacheDir = Path.Combine(AppContext.BaseDirectory, "assets", CacheDir);
            Directory.CreateDirectory(cacheDir);

            // Poster
            if (!string.IsNullOrEmpty(result.PosterUrl) && !string.IsNullOrEmpty(result.PosterFilename))
            {
                var dest = Path.Combine(cacheDir, result.PosterFilename);
                if (!File.Exists(dest))
                    await DownloadFileAsync(result.PosterUrl, dest);
            }

            // Character photos
            foreach (var c in result.Characters)
            {
                if (string.IsNullOrEmpty(c.PhotoUrl)) continue;
                // The photo URL is hashed to get a stable filename that is safe on any file
                // system. MD5 serves only as a name here. The same URL always maps to the same
                // file, so repeats are skipped.
                var filename = $"anime_char_{Md5Hash(c.PhotoUrl)}.jpg";
                var dest     = Path.Combine(cacheDir, filename);
                if (!File.Exists(dest))
                    await DownloadFileAsync(c.PhotoUrl, dest);
                // LocalPhoto is set even when the download failed, because DownloadFileAsync
                // swallows errors. The file it names may therefore not exist.
                c.LocalPhoto = filename;
            }
        }

        private async Task<string?> FetchJsonAsync(string url)
        {
            // The semaphore serialises every Jikan call across all callers of this instance, so
            // the spacing check below sees a consistent _lastRequestTime.
            await _rateLimiter.WaitAsync();
            try
            {
                // Rate limit: at least RateLimitMs between requests
                var elapsed = (DateTime.UtcNow - _lastRequestTime).TotalMilliseconds;
                if (elapsed < RateLimitMs)
                    await Task.Delay(RateLimitMs - (int)elapsed);

                // A new client is created per request, and its headers are set fresh each time.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("NexusM/1.0");
                client.DefaultRequestHeaders.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                var response = await client.GetAsync(url);
                // The timestamp is only updated after a response comes back. A request that throws
                // (timeout or network error) leaves it unchanged, and the exception reaches the
                // caller's catch.
                _lastRequestTime = DateTime.UtcNow;

                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    _logger.LogWarning("Jikan rate limit hit, waiting 1s...");
                    // The wait happens while the semaphore is still held, so every queued request
                    // also backs off. The request itself is not retried and the caller sees null.
                    await Task.Delay(1000);
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogDebug("Jikan returned {Code} for {Url}", (int)response.StatusCode, url);
                    return null;
                }

                return await response.Content.ReadAsStringAsync();
            }
            finally
            {
                _rateLimiter.Release();
            }
        }

        private async Task DownloadFileAsync(string url, string destPath)
        {
            try
            {
                using var http  = new HttpClient();
                http.Timeout    = TimeSpan.FromSeconds(20);
                var bytes       = await http.GetByteArrayAsync(url);
                // If the download throws before this line, no partial file is written, so a later
                // run retries it.
                await File.WriteAllBytesAsync(destPath, bytes);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Failed to download {Url}: {Error}", url, ex.Message);
            }
        }

        private static string Md5Hash(string input)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var bytes = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Forgets every cached series, so the next lookups fetch fresh results.
        /// </summary>
        public void ClearCache() { _seriesCache.Clear(); }
    }
}
