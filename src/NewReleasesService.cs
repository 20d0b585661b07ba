/*
 * Serves lists of recent or upcoming movies and TV shows from the TMDB discover API, plus genre
 * lists and trailer links. GetReleasesAsync checks a two-hour in-memory cache keyed on every
 * request argument. On a miss it calls FetchFromTmdbAsync, which fetches two TMDB result pages in
 * parallel through FetchRawPageAsync. It then looks up streaming providers for each item through
 * FetchProvidersAsync, with at most five of those requests at once. The cache dictionary is shared
 * by all callers and is only read or written while _cacheLock is held. GetTrailerAsync and
 * GetGenres do not use the cache.
 */
using System.Text.Json;

namespace NexusM.Services;

public class NewReleasesService
{
    private readonly ConfigService _config;
    private readonly HttpClient _http;
    private readonly ILogger<NewReleasesService> _logger;
    /// <summary>
    /// Read from config on every use, so a changed API URL applies to the next request without
    /// recreating the service.
    /// </summary>
    private string TmdbBase => _config.Config.Metadata.TmdbApiUrl;
    /// <summary>
    /// Prefix joined directly to each poster_path value, which TMDB returns with a leading slash.
    /// </summary>
    private const string TmdbImageBase = "https://image.tmdb.org/t/p/w342";
    /// <summary>
    /// Entries carry an absolute UTC expiry. An expired entry stays in the dictionary until a later
    /// fetch for the same key overwrites it.
    /// </summary>
    private readonly Dictionary<string, (object result, DateTime expires)> _cache = new();
    /// <summary>
    /// One-slot semaphore serialising access to _cache, because Dictionary is not safe for
    /// concurrent readers and writers.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);

    public NewReleasesService(ConfigService config, ILogger<NewReleasesService> logger)
    {
        _config = config;
        _logger = logger;
        // A request slower than 15 seconds throws. GetReleasesAsync logs and rethrows that, while
        // FetchFromTmdbAsync swallows it for the second page and for provider lookups.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.Add("Accept", "application/json");
        _http.DefaultRequestHeaders.Add("User-Agent", "NexusM/2026.05");
    }

    public async Task<object> GetReleasesAsync(string category, string country, string genre, int page, string mode)
    {
        // For example "movie|US||1|upcoming". Results differing in any of the five arguments are
        // cached separately.
        var key = $"{category}|{country}|{genre}|{page}|{mode}";
        await _cacheLock.WaitAsync();
        try
        {
            // An expired hit is treated as a miss and falls through to a new fetch.
            if (_cache.TryGetValue(key, out var cached) && cached.expires > DateTime.UtcNow)
            {
                return cached.result;
            }
        }
        finally { _cacheLock.Release(); }

        // The key is checked only after the cache lookup, so cached results are still served if
        // the key is later removed from config.
        var apiKey = _config.Config.Metadata.TmdbApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // Same shape as a normal result plus a status flag, so callers can render an empty
            // list. This reply is not cached.
            return new { status = "no_api_key", results = Array.Empty<object>(), page = 1, totalPages = 0, totalResults = 0 };
        }

        try
        {
            // The lock is not held during the network call, so two concurrent misses for one key
            // both fetch, and the later write wins.
            var result = await FetchFromTmdbAsync(category, country, genre, page, mode, apiKey);
            await _cacheLock.WaitAsync();
            try { _cache[key] = (result, DateTime.UtcNow.AddHours(2)); }
            finally { _cacheLock.Release(); }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("TMDB new-releases fetch failed [{Category}/{Country}]: {Message}", category, country, ex.Message);
            // Rethrown so the caller sees the failure. Nothing is cached for a failed fetch.
            throw;
        }
    }

    public List<object> GetGenres(string category)
    {
        // Any category other than "tv" gets the movie list, including "anime", even though
        // FetchRawPageAsync queries TV discover for anime.
        return category == "tv" ? _tvGenres : _movieGenres;
    }

    // ── Fetch one raw TMDB page (no provider resolution) ─────────────
    private record RawItem(int Id, string Title, string? Poster, string? ReleaseDate, string? Year,
        string Overview, double Rating, int Votes, int[] GenreIds, string MediaType);

    private record ProviderDef(int Id, string Name, int Priority);

    /// <summary>
    /// Builds one discover query from the filters, runs it, and maps the results to RawItem. Items
    /// with no id or no title are dropped. The page totals come from the response.
    /// </summary>
    private async Task<(List<RawItem> Items, int TotalPages, int TotalResults)> FetchRawPageAsync(
        string category, string country, string genre, int tmdbPage, string mode, string apiKey)
    {
        // Dates are computed in UTC. Normal mode covers the last 90 days up to today; upcoming
        // mode covers today up to 90 days ahead.
        var today = DateTime.UtcNow.Date;
        var dateFrom = today.AddDays(-90).ToString("yyyy-MM-dd");
        var todayDate = today.ToString("yyyy-MM-dd");
        var futureDate = today.AddDays(90).ToString("yyyy-MM-dd");

        var isUpcoming = mode == "upcoming";
        // Anime is queried as TV; documentary, cartoon and any other category use the movie
        // endpoint.
        bool isTV = category is "tv" or "anime";
        var endpoint = isTV ? "discover/tv" : "discover/movie";
        var mediaType = isTV ? "tv" : "movie";

        // Unknown codes, "ALL" and empty values fall back to en-US. The lookup ignores case, so
        // "fr" gives fr-FR.
        var lang = !string.IsNullOrWhiteSpace(country) && country != "ALL" && _countryLang.TryGetValue(country, out var mapped)
            ? mapped : "en-US";

        // vote_count.gte drops titles with fewer than five votes, which applies to upcoming titles
        // too.
        var p = new Dictionary<string, string>
        {
            ["api_key"] = apiKey,
            ["language"] = lang,
            ["page"] = tmdbPage.ToString(),
            ["include_adult"] = "false",
            ["vote_count.gte"] = "5"
        };

        // Upcoming results are sorted by date ascending, so the nearest releases come first. Past
        // results are sorted by popularity.
        if (isUpcoming)
        {
            if (isTV)
            {
                p["first_air_date.gte"] = todayDate;
                p["first_air_date.lte"] = futureDate;
                p["sort_by"] = "first_air_date.asc";
            }
            else
            {
                p["primary_release_date.gte"] = todayDate;
                p["primary_release_date.lte"] = futureDate;
                p["sort_by"] = "primary_release_date.asc";
            }
        }
        else
        {
            if (isTV)
            {
                p["first_air_date.gte"] = dateFrom;
                p["first_air_date.lte"] = todayDate;
                p["sort_by"] = "popularity.desc";
            }
            else
            {
                p["primary_release_date.gte"] = dateFrom;
                p["primary_release_date.lte"] = todayDate;
                p["sort_by"] = "popularity.desc";
            }
        }

        if (!string.IsNullOrWhiteSpace(country) && country != "ALL")
        {
            p["watch_region"] = country;
        }

        switch (category)
        {
            // Anime drops any watch_region added above and restricts to Japanese-origin titles
            // instead.
            case "anime":
                p["with_genres"] = "16";
                p["with_origin_country"] = "JP";
                p.Remove("watch_region");
                break;
            case "documentary":
                p["with_genres"] = "99";
                break;
            case "cartoon":
                p["with_genres"] = "16";
                break;
            default:
                // The caller's genre is only used for categories without a fixed genre, so it is
                // ignored for anime, documentary and cartoon.
                if (!string.IsNullOrWhiteSpace(genre))
                    p["with_genres"] = genre;
                break;
        }

        // Keys and values are percent-escaped one by one, so a genre list such as "28,12" cannot
        // break the query string.
        var qs = string.Join("&", p.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        var url = $"{TmdbBase}/{endpoint}?{qs}";

        // GetStringAsync throws on a non-success HTTP status, which fails the whole page.
        var json = await _http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var items = new List<RawItem>();
        if (root.TryGetProperty("results", out var results))
        {
            foreach (var item in results.EnumerateArray())
            {
                int id = item.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
                if (id == 0) continue;

                // Movies carry "title" and TV shows carry "name", so one parse handles both
                // endpoints.
                string? title = item.TryGetProperty("title", out var titleEl) ? titleEl.GetString()
                    : item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(title)) continue;

                // Likewise, movies use release_date and TV uses first_air_date.
                string? releaseDate = item.TryGetProperty("release_date", out var rdEl) ? rdEl.GetString()
                    : item.TryGetProperty("first_air_date", out var fdEl) ? fdEl.GetString() : null;

                string? poster = null;
                // A JSON null poster_path is skipped, leaving poster null rather than a bare
                // prefix.
                if (item.TryGetProperty("poster_path", out var posterEl) && posterEl.ValueKind == JsonValueKind.String)
                    poster = TmdbImageBase + posterEl.GetString();

                string overview = item.TryGetProperty("overview", out var ovEl) ? ovEl.GetString() ?? "" : "";
                // Rounded to one decimal, so 7.456 becomes 7.5.
                double rating = item.TryGetProperty("vote_average", out var ratingEl) ? Math.Round(ratingEl.GetDouble(), 1) : 0;
                int votes = item.TryGetProperty("vote_count", out var votesEl) ? votesEl.GetInt32() : 0;
                // Year is the first four characters of the date string. It is null when the date
                // is missing or shorter than that.
                string? year = releaseDate?.Length >= 4 ? releaseDate[..4] : null;

                int[] genreIds = item.TryGetProperty("genre_ids", out var gidEl)
                    ? gidEl.EnumerateArray().Select(x => x.GetInt32()).ToArray()
                    : Array.Empty<int>();

                items.Add(new RawItem(id, title, poster, releaseDate, year, overview, rating, votes, genreIds, mediaType));
            }
        }

        // Missing totals become 0, which later yields zero total pages.
        int apiTotalPages = root.TryGetProperty("total_pages", out var tpEl) ? tpEl.GetInt32() : 0;
        int apiTotalResults = root.TryGetProperty("total_results", out var trEl) ? trEl.GetInt32() : 0;
        return (items, apiTotalPages, apiTotalResults);
    }

    // ── Main fetch: 2 TMDB pages = 1 Nexus-M page ─────────
    private async Task<object> FetchFromTmdbAsync(string category, string country, string genre, int page, string mode, string apiKey)
    {
        // Each page here covers two TMDB pages: page 1 maps to TMDB pages 1 and 2, and page 3 maps
        // to 5 and 6.
        var tmdbPage1 = (page - 1) * 2 + 1;
        var tmdbPage2 = (page - 1) * 2 + 2;

        // Both tasks start before either is awaited, so the two requests run concurrently.
        var task1 = FetchRawPageAsync(category, country, genre, tmdbPage1, mode, apiKey);
        var task2 = FetchRawPageAsync(category, country, genre, tmdbPage2, mode, apiKey);

        // A failure on the first page propagates to GetReleasesAsync. Only the first page's totals
        // are used.
        var (raw1, tmdbTotalPages, totalResults) = await task1;

        List<RawItem> raw2;
        // A failed second page leaves an empty list, so the page shows only the first page's
        // items.
        try { (raw2, _, _) = await task2; }
        catch { raw2 = new List<RawItem>(); }

        var rawItems = raw1.Concat(raw2).ToList();

        // Provider resolution — throttled to 5 concurrent requests
        var providerSem = new SemaphoreSlim(5, 5);
        var providerMap = new System.Collections.Concurrent.ConcurrentDictionary<int, List<ProviderDef>>();
        // Provider data is listed per region, so "ALL" or an empty country falls back to US
        // listings. Region keys are upper case, so "us" finds the "US" listings.
        var providerCountry = country is null or "" or "ALL" ? "US" : country.ToUpperInvariant();

        // One provider request per item, up to five at a time. A failed lookup records an empty
        // provider list instead of failing the page.
        await Task.WhenAll(rawItems.Select(async ri =>
        {
            await providerSem.WaitAsync();
            try
            {
                var providers = await FetchProvidersAsync(ri.Id, ri.MediaType, providerCountry, apiKey);
                providerMap[ri.Id] = providers;
            }
            catch
            {
                providerMap[ri.Id] = new List<ProviderDef>();
            }
            finally
            {
                providerSem.Release();
            }
        }));

        // Items keep TMDB order, first page then second. tmdbId repeats id in the output.
        var results = rawItems.Select(ri => (object)new
        {
            id = ri.Id,
            title = ri.Title,
            poster = ri.Poster,
            releaseDate = ri.ReleaseDate,
            year = ri.Year,
            overview = ri.Overview,
            rating = ri.Rating,
            votes = ri.Votes,
            genreIds = ri.GenreIds,
            mediaType = ri.MediaType,
            tmdbId = ri.Id,
            providers = providerMap.TryGetValue(ri.Id, out var prov) ? prov : new List<ProviderDef>()
        }).ToList();

        // TMDB caps at 500 pages; each Nexus-M page covers 2 TMDB pages
        tmdbTotalPages = Math.Min(tmdbTotalPages, 500);
        // For example, 7 TMDB pages give ceil(3.5) = 4 pages, and 1200 is capped to 500, giving
        // 250.
        int nexusTotalPages = (int)Math.Ceiling(tmdbTotalPages / 2.0);

        // totalResults is passed through from the first page and is not capped like the page
        // count.
        return new { results, page, totalPages = nexusTotalPages, totalResults };
    }

    /// <summary>
    /// Returns up to four subscription ("flatrate") providers for the given region. Entries without
    /// an id or name are dropped. The rest are ordered by display_priority, where a missing
    /// priority counts as 999 and sorts last.
    /// </summary>
    private async Task<List<ProviderDef>> FetchProvidersAsync(int id, string mediaType, string country, string apiKey)
    {
        var url = $"{TmdbBase}/{mediaType}/{id}/watch/providers?api_key={apiKey}";
        var json = await _http.GetStringAsync(url);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // A missing results object, region or flatrate list each yields an empty list rather than
        // an error.
        if (!root.TryGetProperty("results", out var results)) return new List<ProviderDef>();
        if (!results.TryGetProperty(country, out var countryData)) return new List<ProviderDef>();
        if (!countryData.TryGetProperty("flatrate", out var flatrate)) return new List<ProviderDef>();

        return flatrate.EnumerateArray()
            .Select(p =>
            {
                int pid = p.TryGetProperty("provider_id", out var pidEl) ? pidEl.GetInt32() : 0;
                string name = p.TryGetProperty("provider_name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                int priority = p.TryGetProperty("display_priority", out var prioEl) ? prioEl.GetInt32() : 999;
                return new ProviderDef(pid, name, priority);
            })
            .Where(p => p.Id > 0 && !string.IsNullOrEmpty(p.Name))
            .OrderBy(p => p.Priority)
            .Take(4)
            .ToList();
    }

    /// <summary>
    /// Finds a YouTube trailer link for a title. Invalid input or any failure returns a null url
    /// instead of throwing.
    /// </summary>
    public async Task<object> GetTrailerAsync(string mediaType, int id)
    {
        var apiKey = _config.Config.Metadata.TmdbApiKey;
        // Returns early without a request when no key is configured or the id is not positive.
        if (string.IsNullOrWhiteSpace(apiKey) || id <= 0) return new { url = (string?)null };

        var url = $"{TmdbBase}/{mediaType}/{id}/videos?api_key={apiKey}&language=en-US";
        try
        {
            var json = await _http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("results", out var results)) return new { url = (string?)null };

            // prefer official trailer, else any trailer, else first teaser, else first video
            string? key = null, teaser = null, any = null;
            foreach (var v in results.EnumerateArray())
            {
                var site = v.TryGetProperty("site", out var s) ? s.GetString() : null;
                var type = v.TryGetProperty("type", out var t) ? t.GetString() : null;
                var vkey = v.TryGetProperty("key", out var k) ? k.GetString() : null;
                var official = v.TryGetProperty("official", out var o) && o.GetBoolean();
                // Only YouTube entries with a non-empty key count toward any of the choices.
                if (site != "YouTube" || string.IsNullOrEmpty(vkey)) continue;
                any ??= vkey;
                if (type == "Teaser" && teaser == null) teaser = vkey;
                // A later trailer overwrites an earlier one, so without an official trailer the
                // last trailer listed wins. The first official trailer stops the scan.
                if (type == "Trailer") { key = vkey; if (official) break; }
            }
            key ??= teaser ?? any;
            return new { url = key != null ? "https://www.youtube.com/watch?v=" + key : null };
        }
        catch (Exception ex)
        {
            // Unlike GetReleasesAsync, failures here are logged and turned into a null url.
            _logger.LogWarning("TMDB trailer fetch failed [{MediaType}/{Id}]: {Message}", mediaType, id, ex.Message);
            return new { url = (string?)null };
        }
    }

    /// <summary>
    /// Shared static lists returned as-is by GetGenres, so every caller receives the same
    /// instances.
    /// </summary>
    private static readonly List<object> _movieGenres = new()
    {
        new { id = 28, name = "Action" }, new { id = 12, name = "Adventure" }, new { id = 16, name = "Animation" },
        new { id = 35, name = "Comedy" }, new { id = 80, name = "Crime" }, new { id = 18, name = "Drama" },
        new { id = 14, name = "Fantasy" }, new { id = 27, name = "Horror" }, new { id = 9648, name = "Mystery" },
        new { id = 10749, name = "Romance" }, new { id = 878, name = "Science Fiction" }, new { id = 53, name = "Thriller" }
    };

    private static readonly List<object> _tvGenres = new()
    {
        new { id = 10759, name = "Action & Adventure" }, new { id = 35, name = "Comedy" }, new { id = 80, name = "Crime" },
        new { id = 18, name = "Drama" }, new { id = 10751, name = "Family" }, new { id = 9648, name = "Mystery" },
        new { id = 10749, name = "Romance" }, new { id = 10765, name = "Sci-Fi & Fantasy" }, new { id = 53, name = "Thriller" }
    };

    /// <summary>
    /// Case-insensitive keys let lower-case country codes still find a language.
    /// </summary>
    private static readonly Dictionary<string, string> _countryLang = new(StringComparer.OrdinalIgnoreCase)
    {
        ["US"] = "en-US", ["GB"] = "en-GB", ["AU"] = "en-AU", ["IE"] = "en-IE", ["CA"] = "en-CA",
        ["FR"] = "fr-FR", ["BE"] = "fr-BE", ["CH"] = "de-CH", ["DE"] = "de-DE", ["AT"] = "de-AT",
        ["ES"] = "es-ES", ["IT"] = "it-IT", ["NL"] = "nl-NL", ["SE"] = "sv-SE", ["NO"] = "nb-NO",
        ["DK"] = "da-DK", ["FI"] = "fi-FI", ["PT"] = "pt-PT", ["PL"] = "pl-PL", ["JP"] = "ja-JP"
    };
}
