/*
 * Searches two online subtitle providers, OpenSubtitles and SubDL, and downloads a chosen
 * subtitle, converting it from SRT to WebVTT and caching it on disk per video. SearchAsync queries
 * each provider that has an API key configured and merges the results, each carrying a provider
 * tag and a provider-specific file id. DownloadAsync later takes that same pair, fetches the text
 * through the matching provider method, converts it and returns a "/subtitle/..." path naming the
 * cached file. OpenSubtitles calls share a login token cached in instance fields, and all requests
 * go through the one HttpClient the service owns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using NexusM.Models;
using SharpCompress.Archives;

namespace NexusM.Services
{
    public class SubtitleService
    {
        private readonly ConfigService _config;
        private readonly ILogger<SubtitleService> _logger;
        private readonly HttpClient _http;
        private readonly string _cacheDir;

        // Token JWT OpenSubtitles en cache
        private string? _osToken = null;
        /// <summary>
        /// Together with _osToken, this decides in GetOsTokenAsync whether the cached token can be
        /// reused; it is set to 23 hours after each successful login.
        /// </summary>
        private DateTime _osTokenExpiry = DateTime.MinValue;

        public SubtitleService(ConfigService config, ILogger<SubtitleService> logger)
        {
            _config = config;
            _logger = logger;
            // The client lives as long as the service, and its 30-second timeout applies to every
            // provider call, including archive downloads; a timeout surfaces as an exception
            // rather than a null result.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("NexusM/1.0");
            // Cached VTT files land under the application's base directory in
            // assets/subtitles/{videoId}/, and the path DownloadAsync returns mirrors that layout.
            _cacheDir = Path.Combine(AppContext.BaseDirectory, "assets", "subtitles");
            Directory.CreateDirectory(_cacheDir);
        }

        // ══════════════════════════════════════════════════════════════════
        // PUBLIC: Search — tries configured providers, returns up to 10 results
        // ══════════════════════════════════════════════════════════════════
        public async Task<List<SubtitleResult>> SearchAsync(string imdbId, string title, int? year, string language, string? mediaType = null, int? season = null, int? episode = null)
        {
            // OpenSubtitles adds at most 5 results and SubDL at most 8, in that order, so the cap
            // of 10 below trims only SubDL. For example, 5 + 8 = 13 keeps all 5 OpenSubtitles
            // entries and the first 5 SubDL ones. With neither API key set, an empty list is
            // returned.
            var results = new List<SubtitleResult>();
            var cfg = _config.Config.Subtitles;

            // OpenSubtitles
            if (!string.IsNullOrEmpty(cfg.OpenSubtitlesApiKey))
            {
                // Each provider has its own try block, so a network error, timeout or unexpected
                // JSON from one is logged and the other provider's results still come back.
                try
                {
                    var osResults = await SearchOpenSubtitlesAsync(imdbId, language);
                    results.AddRange(osResults);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "OpenSubtitles search failed (imdb={ImdbId})", imdbId);
                }
            }

            // SubDL
            if (!string.IsNullOrEmpty(cfg.SubDlApiKey))
            {
                try
                {
                    var sdResults = await SearchSubDlAsync(imdbId, title, year, language, mediaType, season, episode);
                    results.AddRange(sdResults);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "SubDL search failed (imdb={ImdbId})", imdbId);
                }
            }

            // Cap to 10 total
            return results.Take(10).ToList();
        }

        // ══════════════════════════════════════════════════════════════════
        // PUBLIC: Download and convert subtitle to VTT, cache locally
        // Returns served URL path e.g. "/subtitle/{videoId}/{lang}_{os|sdl}_{fileId}.vtt"
        // ══════════════════════════════════════════════════════════════════
        public async Task<string?> DownloadAsync(int videoId, string provider, string fileId, string language)
        {
            // Cache directory per video
            var dir = Path.Combine(_cacheDir, videoId.ToString());
            // CreateDirectory does nothing when the folder already exists, so repeated downloads
            // for the same video are fine.
            Directory.CreateDirectory(dir);

            // Characters other than letters, digits and hyphens are stripped so the language fits
            // in a file name and a URL path: "pt-BR" stays "pt-BR", while "en_US" becomes "enUS".
            var safeLang = Regex.Replace(language, @"[^a-zA-Z0-9\-]", "");
            // Any provider string other than "opensubtitles" gets the "sdl" tag in the file name.
            var tag      = provider == "opensubtitles" ? "os" : "sdl";
            // The file id keeps the same characters as the language, so each chosen file gets its
            // own name; for example "/subtitle/123-456.zip" becomes "subtitle123-456zip".
            var safeId   = Regex.Replace(fileId, @"[^a-zA-Z0-9\-]", "");
            var vttPath  = Path.Combine(dir, $"{safeLang}_{tag}_{safeId}.vtt");

            // The cache key is language, provider and fileId, so only a repeated download of the
            // same file returns the file already cached.
            if (File.Exists(vttPath))
            {
                _logger.LogDebug("Returning cached subtitle: {Path}", vttPath);
                return $"/subtitle/{videoId}/{safeLang}_{tag}_{safeId}.vtt";
            }

            string? srtContent = null;

            // A provider string matching neither branch leaves srtContent null, so the method logs
            // and returns null without writing anything.
            if (provider == "opensubtitles")
            {
                // Exceptions thrown by the provider download methods, such as a failed link fetch
                // or malformed JSON, are not caught here and reach the caller.
                srtContent = await DownloadOpenSubtitlesAsync(fileId);
            }
            else if (provider == "subdl")
            {
                srtContent = await DownloadSubDlAsync(fileId);
            }

            if (srtContent == null)
            {
                _logger.LogWarning("Subtitle download returned no content ({Provider}/{FileId})", provider, fileId);
                return null;
            }

            // Conversion only normalises line endings to "\n", turns the comma before milliseconds
            // into a dot ("00:01:02,345" becomes "00:01:02.345") and prepends the WEBVTT header
            // after trimming leading whitespace. Numeric cue lines stay in place, where WebVTT
            // reads them as cue identifiers. A file is written only after content arrives, so a
            // failed download leaves no cache entry and the next call tries again.
            var vttContent = ConvertSrtToVtt(srtContent);
            await File.WriteAllTextAsync(vttPath, vttContent, Encoding.UTF8);

            _logger.LogInformation("Subtitle cached: {Path}", vttPath);
            return $"/subtitle/{videoId}/{safeLang}_{tag}_{safeId}.vtt";
        }

        // ══════════════════════════════════════════════════════════════════
        // ══════════════════════════════════════════════════════════════════
        // OpenSubtitles — login (JWT cached) + search
        // ══════════════════════════════════════════════════════════════════
        private async Task<string?> GetOsTokenAsync()
        {
            // Without both a username and a password, no login is attempted, and callers send
            // requests with the Api-Key header alone.
            var cfg = _config.Config.Subtitles;
            if (string.IsNullOrEmpty(cfg.OpenSubtitlesUsername) || string.IsNullOrEmpty(cfg.OpenSubtitlesPassword))
                return null;
            // A token is reused until its expiry; the first call with credentials finds _osToken
            // null and logs in.
            if (_osToken != null && DateTime.UtcNow < _osTokenExpiry)
                return _osToken;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{cfg.OpenSubtitlesApiUrl}/login");
                req.Headers.Add("Api-Key", cfg.OpenSubtitlesApiKey);
                // The login request posts the credentials as a JSON body, alongside the same
                // Api-Key header used by search and download.
                req.Content = JsonContent.Create(new { username = cfg.OpenSubtitlesUsername, password = cfg.OpenSubtitlesPassword });
                var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                {
                    _logger.LogWarning("OpenSubtitles login failed: HTTP {Status}", (int)resp.StatusCode);
                    return null;
                }
                var json = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // If the response has no "token" property, GetProperty throws and the catch below
                // returns null. A JSON null here leaves _osToken null, so the next call logs in
                // again.
                _osToken = doc.RootElement.GetProperty("token").GetString();
                _osTokenExpiry = DateTime.UtcNow.AddHours(23);
                return _osToken;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "OpenSubtitles login error");
                // Login failures return null instead of throwing, so search and download still
                // proceed, just without a Bearer header.
                return null;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        private async Task<List<SubtitleResult>> SearchOpenSubtitlesAsync(string imdbId, string language)
        {
            var cfg     = _config.Config.Subtitles;
            var results = new List<SubtitleResult>();
            var token   = await GetOsTokenAsync();

            // Results come sorted by download count, highest first, so the Take(5) below keeps the
            // most downloaded entries.
            var queryParams = new List<string>
            {
                $"languages={language}",
                "order_by=download_count",
                "order_direction=desc"
            };

            if (!string.IsNullOrEmpty(imdbId))
            {
                // An id such as "tt1234567" is sent as "1234567", and an id without the prefix
                // passes unchanged. An empty imdbId leaves the query filtered by language alone.
                var idDigits = imdbId.StartsWith("tt", StringComparison.OrdinalIgnoreCase)
                    ? imdbId[2..]
                    : imdbId;
                queryParams.Add($"imdb_id={idDigits}");
            }

            var url = $"{cfg.OpenSubtitlesApiUrl}/subtitles?{string.Join("&", queryParams)}";

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("Api-Key", cfg.OpenSubtitlesApiKey);
            if (token != null)
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _http.SendAsync(req);
            // A non-success status yields an empty list rather than an exception, so SearchAsync
            // still returns the other provider's results.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("OpenSubtitles search returned HTTP {Status}", (int)response.StatusCode);
                return results;
            }

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("data", out var data)) return results;

            // Only the first five entries, and from each only its first file, become results,
            // which bounds this provider at five.
            foreach (var item in data.EnumerateArray().Take(5))
            {
                if (!item.TryGetProperty("attributes", out var attrs)) continue;
                if (!attrs.TryGetProperty("files", out var filesEl)) continue;
                if (filesEl.ValueKind != JsonValueKind.Array || filesEl.GetArrayLength() == 0) continue;

                foreach (var file in filesEl.EnumerateArray().Take(1))
                {
                    // The integer file_id is kept as its decimal string, which
                    // DownloadOpenSubtitlesAsync parses back; a missing id gives "" and the entry
                    // is skipped.
                    var fileId = file.TryGetProperty("file_id", out var fid) ? fid.GetInt32().ToString() : "";

                    if (string.IsNullOrEmpty(fileId)) continue;

                    // Language falls back to the requested code, a missing download_count gives 0,
                    // and a missing hearing_impaired flag gives false.
                    results.Add(new SubtitleResult
                    {
                        Provider  = "opensubtitles",
                        FileId    = fileId,
                        FileName  = file.TryGetProperty("file_name", out var fn) ? fn.GetString() ?? "" : "",
                        Language  = attrs.TryGetProperty("language", out var lang) ? lang.GetString() ?? "" : language,
                        Downloads = attrs.TryGetProperty("download_count", out var dc) ? dc.GetInt32() : 0,
                        HearingImpaired = attrs.TryGetProperty("hearing_impaired", out var hi) && hi.GetBoolean()
                    });
                }
            }

            return results;
        }

        // OpenSubtitles download
        // ══════════════════════════════════════════════════════════════════
        private async Task<string?> DownloadOpenSubtitlesAsync(string fileId)
        {
            var cfg   = _config.Config.Subtitles;
            var token = await GetOsTokenAsync();
            // The file id must parse as an int because the download body sends it as a JSON
            // number; any other value returns null before a request is made.
            if (!int.TryParse(fileId, out var fileIdInt))
            {
                _logger.LogWarning("Invalid OpenSubtitles file_id: {FileId}", fileId);
                return null;
            }

            // Downloading takes two requests: this POST returns JSON with a "link", and a plain
            // GET of that link returns the subtitle text.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{cfg.OpenSubtitlesApiUrl}/download");
            req.Headers.Add("Api-Key", cfg.OpenSubtitlesApiKey);
            if (token != null)
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Content = JsonContent.Create(new { file_id = fileIdInt });

            var response = await _http.SendAsync(req);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("OpenSubtitles download-token request failed: HTTP {Status}", (int)response.StatusCode);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("link", out var linkEl)) return null;
            var link = linkEl.GetString();
            if (string.IsNullOrEmpty(link)) return null;

            // This second request carries neither the Api-Key nor the token.
            // EnsureSuccessStatusCode throws on an error status, and the exception passes through
            // DownloadAsync.
            var subResponse = await _http.GetAsync(link);
            subResponse.EnsureSuccessStatusCode();
            return await subResponse.Content.ReadAsStringAsync();
        }

        // ══════════════════════════════════════════════════════════════════
        // SubDL implementation
        // ══════════════════════════════════════════════════════════════════
        private async Task<List<SubtitleResult>> SearchSubDlAsync(string imdbId, string? title, int? year, string language, string? mediaType = null, int? season = null, int? episode = null)
        {
            var cfg     = _config.Config.Subtitles;
            var results = new List<SubtitleResult>();

            // SubDL language codes are uppercase ISO 639-1 (EN, FR, ES, DE, IT, PT, etc.)
            // partial codes like "en-gb" → take the first part
            var langCode = language.ToUpperInvariant();
            if (langCode.Contains('-')) langCode = langCode[..langCode.IndexOf('-')];

            // The API key is the first query parameter; logUrl below skips exactly the first item
            // so the key stays out of the log, which relies on it remaining first.
            var queryParams = new List<string>
            {
                $"api_key={cfg.SubDlApiKey}",
                $"languages={langCode}",
                "subs_per_page=10"
            };

            // type= is REQUIRED by SubDL to disambiguate titles with same name (e.g. Star Wars episodes)
            if (!string.IsNullOrEmpty(mediaType))
                queryParams.Add($"type={mediaType}");

            // An IMDb id takes precedence and is sent unchanged, "tt" prefix included, unlike the
            // OpenSubtitles query. Title and year are used only without an id, with the title
            // percent-escaped.
            if (!string.IsNullOrEmpty(imdbId))
                queryParams.Add($"imdb_id={imdbId}");
            else if (!string.IsNullOrEmpty(title))
            {
                queryParams.Add($"film_name={Uri.EscapeDataString(title)}");
                if (year.HasValue) queryParams.Add($"year={year}");
            }
            else
            {
                _logger.LogWarning("SubDL search skipped: no IMDB ID or title available");
                return results;
            }

            // Season/episode restrict results to the exact episode being played
            if (mediaType == "tv" && season.HasValue)
            {
                // Season and episode are added only when mediaType is exactly "tv"; an episode
                // without a season is ignored.
                queryParams.Add($"season_number={season}");
                if (episode.HasValue) queryParams.Add($"episode_number={episode}");
            }

            var url = $"{cfg.SubDlApiUrl}/subtitles?{string.Join("&", queryParams)}";
            var logUrl = $"{cfg.SubDlApiUrl}/subtitles?{string.Join("&", queryParams.Skip(1))}";
            _logger.LogDebug("SubDL request: {Url}", logUrl);
            var response = await _http.GetAsync(url);
            // The body is read before the status check so that an error response can be logged in
            // full.
            var json     = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("SubDL search returned HTTP {Status}: {Body}", (int)response.StatusCode, json);
                return results;
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // SubDL returns { "status": true/0/1/"false", "error": ..., "subtitles": [...] }
            // If status is false/0 → API error, concurrent limit reached, etc.
            if (root.TryGetProperty("status", out var statusEl))
            {
                // True, any nonzero integer, "1" or "true" count as success; false, 0, "0" and
                // "false" count as failure; null or any other kind passes. A response with no
                // status property is also treated as success.
                bool ok = statusEl.ValueKind switch
                {
                    JsonValueKind.True   => true,
                    JsonValueKind.False  => false,
                    JsonValueKind.Number => statusEl.GetInt32() != 0,
                    JsonValueKind.String => statusEl.GetString() != "0" && statusEl.GetString() != "false",
                    _                    => true
                };
                if (!ok)
                {
                    var errMsg = root.TryGetProperty("error", out var errEl) ? errEl.GetString() : "unknown";
                    _logger.LogWarning("SubDL API error: {Error}", errMsg);
                    return results;
                }
            }

            if (!root.TryGetProperty("subtitles", out var subs) || subs.ValueKind != JsonValueKind.Array)
            {
                // Only the first 500 characters of the body are logged, so a large or HTML
                // response does not flood the log.
                _logger.LogWarning("SubDL: no 'subtitles' array in response. Body: {Body}", json[..Math.Min(500, json.Length)]);
                return results;
            }

            // At most eight entries are read, although subs_per_page asked for ten.
            foreach (var item in subs.EnumerateArray().Take(8))
            {
                // The "url" value becomes the file id: a relative archive path that
                // DownloadSubDlAsync resolves against the configured download address.
                var fileId = item.TryGetProperty("url", out var urlEl) && urlEl.ValueKind == JsonValueKind.String
                    ? urlEl.GetString() ?? ""
                    : "";

                // Fallback: build URL from sd_id if url is missing
                if (string.IsNullOrEmpty(fileId) &&
                    item.TryGetProperty("sd_id", out var sdIdEl) &&
                    sdIdEl.ValueKind == JsonValueKind.Number)
                {
                    // For example, an sd_id of 123 becomes "/subtitle/123.zip".
                    fileId = $"/subtitle/{sdIdEl.GetInt64()}.zip";
                }

                if (string.IsNullOrEmpty(fileId)) continue;

                var name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                // Hearing impairment is inferred from the release name by the whole words SDH, HI
                // or CC in any case. "Movie.2020.SDH.srt" matches because dots are word
                // boundaries, while "HIT" does not.
                var hi   = Regex.IsMatch(name, @"\b(SDH|HI|CC)\b", RegexOptions.IgnoreCase);

                // Downloads stays 0 because no count is read from SubDL.
                results.Add(new SubtitleResult
                {
                    Provider        = "subdl",
                    FileId          = fileId,
                    FileName        = name,
                    Language        = item.TryGetProperty("lang", out var lang) ? lang.GetString() ?? "" : language,
                    Downloads       = 0,
                    HearingImpaired = hi
                });
            }

            _logger.LogDebug("SubDL returned {Count} subtitles for lang={Lang}", results.Count, langCode);
            return results;
        }

        // SubDL download — file_id is a path like "/subtitle/123-456.zip"
        // ══════════════════════════════════════════════════════════════════
        private async Task<string?> DownloadSubDlAsync(string fileUrl)
        {
            // file_url is relative: "/subtitle/123-456.zip"   → prepend base
            // If it already starts with "http" (legacy sessions), use as-is
            var subDlDownload = new Uri(_config.Config.Subtitles.SubDlDownloadUrl);
            // A relative "/subtitle/123-456.zip" is appended to the configured address after
            // trimming its trailing slash. A value beginning with "http" is taken whole and must
            // still pass the host check below.
            var candidate = fileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? fileUrl
                : subDlDownload.AbsoluteUri.TrimEnd('/') + fileUrl;

            // Only absolute http or https URLs on the configured SubDL download address (its host,
            // its port where not the default, and its user info, normally none) are fetched; any
            // other value from the caller returns null before a request is sent.
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out var fullUri) ||
                (fullUri.Scheme != Uri.UriSchemeHttps && fullUri.Scheme != Uri.UriSchemeHttp) ||
                !string.Equals(fullUri.Authority, subDlDownload.Authority, StringComparison.OrdinalIgnoreCase) ||
                fullUri.UserInfo != subDlDownload.UserInfo)
            {
                _logger.LogWarning("Invalid SubDL file url: {FileId}", fileUrl);
                return null;
            }

            var fullUrl = fullUri.AbsoluteUri;

            var response = await _http.GetAsync(fullUrl);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("SubDL download failed: HTTP {Status} — {Url}", (int)response.StatusCode, fullUrl);
                return null;
            }

            // The whole archive is held in memory before it is opened.
            var bytes = await response.Content.ReadAsByteArrayAsync();

            // SubDL delivers subtitles as ZIP archives — use SharpCompress to extract first .srt
            using var stream  = new MemoryStream(bytes);
            using var archive = ArchiveFactory.OpenArchive(stream);
            // The first .srt entry in archive order is returned. Entries in other formats are
            // ignored, and an archive without any .srt falls through to the warning and null.
            foreach (var entry in archive.Entries)
            {
                if (!entry.IsDirectory && entry.Key != null &&
                    entry.Key.EndsWith(".srt", StringComparison.OrdinalIgnoreCase))
                {
                    using var entryStream = entry.OpenEntryStream();
                    // The text is decoded as UTF-8 unless a byte order mark at the start of the
                    // entry names another encoding.
                    using var reader = new StreamReader(entryStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    return await reader.ReadToEndAsync();
                }
            }

            _logger.LogWarning("No .srt file found in SubDL zip: {Url}", fullUrl);
            return null;
        }

        // ══════════════════════════════════════════════════════════════════
        // SRT → VTT conversion (handles edge cases)
        // ══════════════════════════════════════════════════════════════════
        private static string ConvertSrtToVtt(string srt)
        {
            // Normalize line endings
            srt = srt.Replace("\r\n", "\n").Replace("\r", "\n");

            // Replace SRT timestamp format (00:00:00,000 → 00:00:00.000)
            var vtt = Regex.Replace(srt, @"(\d{2}:\d{2}:\d{2}),(\d{3})", "$1.$2");

            // Add WEBVTT header
            return "WEBVTT\n\n" + vtt.TrimStart();
        }
    }
}
