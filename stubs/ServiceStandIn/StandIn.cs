// STAND-IN for the outside services NexusM calls (TMDB, Jikan, Deezer, Open Library,
// OpenSubtitles, SubDL), which these machines can't reach. One small web program listening on
// 127.0.0.1 only: it answers the calls the services make, computed from the request over
// catalog.json beside it (searches match, filters filter, unknown ids get 404).
//
// Start: dotnet run --project stubs/ServiceStandIn -- --port 5190
// Then point NexusM.conf at it, with B = http://127.0.0.1:5190:
//   [Metadata]  TmdbApiUrl = B/tmdb/3, JikanApiUrl = B/jikan/v4, DeezerApiUrl = B/deezer,
//               OpenLibraryUrl = B/openlibrary
//   [Subtitles] OpenSubtitlesApiUrl = B/opensubtitles/api/v1, SubDlApiUrl = B/subdl/api/v1,
//               SubDlDownloadUrl = B/subdl-dl
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ServiceStandIn;

public static class StandIn
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>Builds the stand-in on 127.0.0.1, on the port given by --port (0: any free port).</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "5190"}");
        var app = builder.Build();
        var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))!;
        IEnumerable<JsonNode> List(string name) => catalog[name]!.AsArray().Select(n => n!);

        MapTmdb(app, List);
        MapJikan(app, List);
        MapDeezerAndOpenLibrary(app, List);
        MapSubtitles(app, List);
        return app;
    }

    // ── TMDB: discover, watch providers, videos ──────────────────────────────
    private static void MapTmdb(WebApplication app, Func<string, IEnumerable<JsonNode>> list)
    {
        IEnumerable<JsonNode>? Titles(string kind) => kind switch { "movie" => list("movies"), "tv" => list("tv"), _ => null };
        string Date(JsonNode t) => DateTime.UtcNow.Date.AddDays((int)t["days"]!).ToString("yyyy-MM-dd");
        IResult NoKey() => Results.Json(new { success = false, status_message = "Invalid API key: You must be granted a valid key." }, statusCode: 401);

        app.MapGet("/tmdb/3/discover/{kind}", (string kind, HttpRequest r) =>
        {
            var q = r.Query;
            // Any non-empty api_key passes here. TMDB itself refuses unknown keys with this 401,
            // and its body there also has status_code 7.
            if (string.IsNullOrEmpty(q["api_key"])) return NoKey();
            if (Titles(kind) is not { } titles) return Results.NotFound();
            var dateKey = kind == "movie" ? "primary_release_date" : "first_air_date";
            string? from = q[dateKey + ".gte"], to = q[dateKey + ".lte"], genres = q["with_genres"], origin = q["with_origin_country"];
            var minVotes = int.TryParse(q["vote_count.gte"], out var v) ? v : 0;
            var found = titles
                .Where(t => (from == null || string.CompareOrdinal(Date(t), from) >= 0) && (to == null || string.CompareOrdinal(Date(t), to) <= 0))
                .Where(t => genres == null || genres.Split(',').All(g => t["genre_ids"]!.AsArray().Any(id => id!.ToString() == g)))
                .Where(t => origin == null || (string?)t["origin"] == origin)
                .Where(t => (int)t["vote_count"]! >= minVotes)
                .ToList();
            // Only an ascending date sort is honoured. Any other sort_by, such as
            // vote_average.desc, which TMDB supports, gives popularity descending.
            found = q["sort_by"].ToString().EndsWith("_date.asc")
                ? found.OrderBy(Date).ToList()
                : found.OrderByDescending(t => (double)t["popularity"]!).ToList();
            var page = int.TryParse(q["page"], out var p) ? p : 1;
            var results = found.Skip((page - 1) * 20).Take(20).Select(t => new JsonObject
            {
                ["id"] = (int)t["id"]!,
                [kind == "movie" ? "title" : "name"] = (string?)t["title"],
                [kind == "movie" ? "release_date" : "first_air_date"] = Date(t),
                ["poster_path"] = $"/poster{t["id"]}.jpg",
                ["overview"] = (string?)t["overview"],
                ["vote_average"] = (double)t["vote_average"]!,
                ["vote_count"] = (int)t["vote_count"]!,
                ["genre_ids"] = t["genre_ids"]!.DeepClone(),
            });
            return Results.Json(new { page, results, total_pages = (found.Count + 19) / 20, total_results = found.Count });
        });

        JsonNode? Find(string kind, int id) => Titles(kind)?.FirstOrDefault(t => (int)t["id"]! == id);

        app.MapGet("/tmdb/3/{kind}/{id:int}/watch/providers", (string kind, int id, HttpRequest r) =>
        {
            if (string.IsNullOrEmpty(r.Query["api_key"])) return NoKey();
            if (Find(kind, id) is not { } title) return Results.NotFound();
            var regions = new JsonObject();
            foreach (var (region, offers) in title["providers"]!.AsObject())
                regions[region] = new JsonObject { ["flatrate"] = offers!.DeepClone() };
            return Results.Json(new JsonObject { ["id"] = id, ["results"] = regions });
        });

        app.MapGet("/tmdb/3/{kind}/{id:int}/videos", (string kind, int id, HttpRequest r) =>
        {
            if (string.IsNullOrEmpty(r.Query["api_key"])) return NoKey();
            if (Find(kind, id) is not { } title) return Results.NotFound();
            return Results.Json(new JsonObject { ["id"] = id, ["results"] = title["videos"]!.DeepClone() });
        });
    }

    // ── Jikan: anime search, by id, characters, and the images they name ─────
    private static void MapJikan(WebApplication app, Func<string, IEnumerable<JsonNode>> list)
    {
        JsonNode? Anime(int id) => list("anime").FirstOrDefault(a => (int)a["mal_id"]! == id);
        IEnumerable<JsonNode> Characters(JsonNode anime) => anime["characters"]!.AsArray().Select(c => c!);
        // Only a jpg set is given, with both URLs pointing at this program; Jikan also sends
        // small_image_url and a webp set.
        JsonObject Images(HttpRequest r, string path) =>
            new() { ["jpg"] = new JsonObject { ["image_url"] = $"{r.Scheme}://{r.Host}{path}", ["large_image_url"] = $"{r.Scheme}://{r.Host}{path}" } };
        JsonArray Named(JsonNode names) => new(names.AsArray().Select(n => (JsonNode)new JsonObject { ["name"] = (string?)n }).ToArray());
        JsonObject Entry(HttpRequest r, JsonNode anime)
        {
            var entry = anime.DeepClone().AsObject();
            entry.Remove("characters");
            entry["images"] = Images(r, $"/jikan/images/anime/{anime["mal_id"]}.jpg");
            entry["genres"] = Named(anime["genres"]!);
            entry["studios"] = Named(anime["studios"]!);
            return entry;
        }
        IResult NotFound() => Results.Json(new { status = 404, type = "BadResponseException", message = "Resource does not exist" }, statusCode: 404);

        app.MapGet("/jikan/v4/anime", (HttpRequest r) =>
        {
            string query = r.Query["q"].ToString(), type = r.Query["type"].ToString();
            var limit = int.TryParse(r.Query["limit"], out var l) ? l : 25;
            // An empty or missing q matches nothing here, whereas Jikan then lists anime
            // unfiltered. The reply also lacks Jikan's pagination object.
            var data = list("anime")
                .Where(a => Matches((string?)a["title"], query) || Matches((string?)a["title_english"], query))
                .Where(a => type == "" || (string?)a["type"] == type)
                .Take(limit).Select(a => Entry(r, a));
            return Results.Json(new { data });
        });

        app.MapGet("/jikan/v4/anime/{id:int}", (int id, HttpRequest r) =>
            Anime(id) is { } anime ? Results.Json(new { data = Entry(r, anime) }) : NotFound());

        app.MapGet("/jikan/v4/anime/{id:int}/characters", (int id, HttpRequest r) =>
        {
            if (Anime(id) is not { } anime) return NotFound();
            var data = Characters(anime).Select(c => new JsonObject
            {
                ["character"] = new JsonObject
                {
                    ["mal_id"] = (int)c["id"]!,
                    ["name"] = (string?)c["name"],
                    ["images"] = Images(r, $"/jikan/images/characters/{c["id"]}.jpg"),
                },
                ["role"] = (string?)c["role"],
            });
            return Results.Json(new { data });
        });

        app.MapGet("/jikan/images/{kind}/{id:int}.jpg", (string kind, int id) =>
        {
            var known = kind == "anime" ? Anime(id) != null
                : kind == "characters" && list("anime").SelectMany(Characters).Any(c => (int)c["id"]! == id);
            return known ? Results.File(Jpeg(id), "image/jpeg") : Results.NotFound();
        });
    }

    // ── Deezer artist search and pictures; Open Library title search ─────────
    private static void MapDeezerAndOpenLibrary(WebApplication app, Func<string, IEnumerable<JsonNode>> list)
    {
        app.MapGet("/deezer/search/artist", (HttpRequest r) =>
        {
            var limit = int.TryParse(r.Query["limit"], out var l) ? l : 25;
            var found = list("artists").Where(a => Matches((string?)a["name"], r.Query["q"])).ToList();
            // Only picture_medium is given, where Deezer artists also carry picture,
            // picture_small, picture_big and picture_xl. The reply has no next link either.
            var data = found.Take(limit).Select(a => new
            {
                id = (int)a["id"]!,
                name = (string?)a["name"],
                picture_medium = $"{r.Scheme}://{r.Host}/deezer/images/artist/{a["id"]}.jpg",
                type = "artist",
            });
            return Results.Json(new { data, total = found.Count });
        });

        app.MapGet("/deezer/images/artist/{id:int}.jpg", (int id) =>
            list("artists").Any(a => (int)a["id"]! == id) ? Results.File(Jpeg(id), "image/jpeg") : Results.NotFound());

        app.MapGet("/openlibrary/search.json", (HttpRequest r) =>
        {
            var limit = int.TryParse(r.Query["limit"], out var l) ? l : 100;
            var fields = r.Query["fields"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
            var found = list("books").Where(b => Matches((string?)b["title"], r.Query["title"])).ToList();
            var docs = found.Take(limit).Select(b =>
            {
                var doc = new JsonObject { ["title"] = (string?)b["title"], ["subject_facet"] = b["subjects"]!.DeepClone() };
                foreach (var key in doc.Select(kv => kv.Key).Where(k => fields.Length > 0 && !fields.Contains(k)).ToList())
                    doc.Remove(key);
                return doc;
            });
            return Results.Json(new { numFound = found.Count, start = 0, docs });
        });
    }

    // ── OpenSubtitles and SubDL: login, search, download ─────────────────────
    private static void MapSubtitles(WebApplication app, Func<string, IEnumerable<JsonNode>> list)
    {
        JsonNode? Subtitle(int id) => list("subtitles").FirstOrDefault(s => (int)s["id"]! == id);
        bool InLanguages(JsonNode s, string languages) =>
            languages.Split(',').Contains((string?)s["lang"], StringComparer.OrdinalIgnoreCase);
        IResult NoApiKey() => Results.Json(new { message = "You cannot consume this service" }, statusCode: 403);

        app.MapPost("/opensubtitles/api/v1/login", async (HttpRequest r) =>
        {
            if (string.IsNullOrEmpty(r.Headers["Api-Key"])) return NoApiKey();
            var body = await r.ReadFromJsonAsync<JsonObject>();
            var known = list("opensubtitles_users").Any(u =>
                (string?)u["username"] == (string?)body?["username"] && (string?)u["password"] == (string?)body?["password"]);
            // Any listed username and password pair passes. The token is a random Base64 value,
            // not the JWT OpenSubtitles issues, and the user object of its reply is absent.
            return known
                ? Results.Json(new { token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()), status = 200 })
                : Results.Json(new { message = "Invalid username/password", status = 401 }, statusCode: 401);
        });

        app.MapGet("/opensubtitles/api/v1/subtitles", (HttpRequest r) =>
        {
            if (string.IsNullOrEmpty(r.Headers["Api-Key"])) return NoApiKey();
            var imdb = int.TryParse(r.Query["imdb_id"], out var i) ? i : (int?)null;
            // Without a languages parameter nothing matches, as the only entry compared is the
            // empty string, whereas OpenSubtitles then returns every language. All matches come on
            // one page with total_count only.
            var found = list("subtitles")
                .Where(s => InLanguages(s, r.Query["languages"].ToString()))
                .Where(s => imdb == null || int.Parse(((string)s["imdb_id"]!)[2..]) == imdb)
                .OrderByDescending(s => (int)s["downloads"]!).ToList();
            var data = found.Select(s => new
            {
                id = s["id"]!.ToString(),
                type = "subtitle",
                attributes = new
                {
                    language = (string?)s["lang"],
                    download_count = (int)s["downloads"]!,
                    hearing_impaired = ((string)s["name"]!).Contains(".HI."),
                    files = new[] { new { file_id = (int)s["id"]!, file_name = $"{s["name"]}.srt" } },
                },
            });
            return Results.Json(new { total_count = found.Count, data });
        });

        app.MapPost("/opensubtitles/api/v1/download", async (HttpRequest r) =>
        {
            if (string.IsNullOrEmpty(r.Headers["Api-Key"])) return NoApiKey();
            var body = await r.ReadFromJsonAsync<JsonObject>();
            if (body?["file_id"] is not { } fileId || Subtitle((int)fileId) is not { } sub) return Results.NotFound();
            // remaining stays 99, where OpenSubtitles reports the account's download quota left.
            return Results.Json(new { link = $"{r.Scheme}://{r.Host}/opensubtitles/files/{fileId}.srt", file_name = $"{sub["name"]}.srt", remaining = 99 });
        });

        app.MapGet("/opensubtitles/files/{id:int}.srt", (int id) =>
            Subtitle(id) is { } sub ? Results.Text((string)sub["srt"]!, "application/x-subrip") : Results.NotFound());

        app.MapGet("/subdl/api/v1/subtitles", (HttpRequest r) =>
        {
            var q = r.Query;
            if (string.IsNullOrEmpty(q["api_key"])) return Results.Json(new { status = false, error = "API key is required" });
            string? type = q["type"], imdb = q["imdb_id"], film = q["film_name"], year = q["year"], season = q["season_number"], episode = q["episode_number"];
            if (imdb == null && film == null) return Results.Json(new { status = false, error = "imdb_id or film_name is required" });
            var perPage = int.TryParse(q["subs_per_page"], out var n) ? n : 10;
            var subtitles = list("subtitles")
                .Where(s => InLanguages(s, q["languages"].ToString()))
                .Where(s => type == null || (string?)s["type"] == type)
                .Where(s => imdb != null ? (string?)s["imdb_id"] == imdb : Matches((string?)s["film_name"], film) && (year == null || s["year"]!.ToString() == year))
                .Where(s => (season == null || s["season"]?.ToString() == season) && (episode == null || s["episode"]?.ToString() == episode))
                .Take(perPage)
                .Select(s => new { release_name = (string?)s["name"], name = $"{s["name"]}.zip", lang = (string?)s["lang"], url = $"/subtitle/{s["id"]}.zip" });
            return Results.Json(new { status = true, subtitles });
        });

        // The download address: the ZIP holding the .srt, built on request.
        app.MapGet("/subdl-dl/subtitle/{id:int}.zip", (int id) =>
        {
            if (Subtitle(id) is not { } sub) return Results.NotFound();
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            using (var entry = new StreamWriter(zip.CreateEntry($"{sub["name"]}.srt").Open(), Encoding.UTF8))
                entry.Write((string)sub["srt"]!);
            return Results.File(ms.ToArray(), "application/zip");
        });
    }

    private static bool Matches(string? text, string? query) =>
        !string.IsNullOrEmpty(query) && text != null && text.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>A plain placeholder picture, its colour taken from the id.</summary>
    private static byte[] Jpeg(int id)
    {
        using var image = new Image<Rgb24>(120, 160, new Rgb24((byte)(id * 37), (byte)(id * 91), 160));
        using var ms = new MemoryStream();
        image.SaveAsJpeg(ms);
        return ms.ToArray();
    }
}
