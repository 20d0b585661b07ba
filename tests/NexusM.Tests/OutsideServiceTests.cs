/*
 * Tests features that call outside web services: new releases, subtitle search and download, anime
 * metadata, artist portraits and eBook genres. StandInUrl starts one local service app, on first
 * use, and shares it across the class. Conf points every service base URL at that app and inserts
 * each test's extra lines into the Metadata, Subtitles and Library sections. Each test starts its
 * own host with that config, so API keys and folders differ per test while the service address is
 * shared. Scans and database reads go through the LibraryTests helpers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using NexusM.Data;
using NexusM.Models;
using NexusM.Services;
using ServiceStandIn;

namespace NexusM.Tests;

/// <summary>
/// The outside services' jobs, against the stand-in in stubs/ServiceStandIn started on 127.0.0.1.
/// </summary>
public class OutsideServiceTests
{
    /// <summary>
    /// Lazy defers the start to first use, and the static field shares one app across tests;
    /// GetResult blocks because the Lazy factory is synchronous. The app is asked for port 0, and
    /// its first URL becomes the base address.
    /// </summary>
    private static readonly Lazy<string> StandInUrl = new(() =>
    {
        var app = StandIn.Create(["--port", "0"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    /// <summary>NexusM.conf pointing every outside service at the stand-in.</summary>
    private static string Conf(string metadata = "", string subtitles = "", string library = "")
    {
        // Each optional argument is inserted below the URLs of its own section; when left empty,
        // that section has only the URLs.
        var b = StandInUrl.Value;
        return $"""
            [Metadata]
            TmdbApiUrl = {b}/tmdb/3
            JikanApiUrl = {b}/jikan/v4
            DeezerApiUrl = {b}/deezer
            OpenLibraryUrl = {b}/openlibrary
            {metadata}
            [Subtitles]
            OpenSubtitlesApiUrl = {b}/opensubtitles/api/v1
            SubDlApiUrl = {b}/subdl/api/v1
            SubDlDownloadUrl = {b}/subdl-dl
            {subtitles}
            [Library]
            {library}
            """;
    }

    [Fact]
    public async Task NewReleases_ListsTitlesInTheWindowWithProvidersGenresAndTrailer()
    {
        // The key enables the new releases calls; the next test shows the answer without one.
        using var host = TestHost.Start(Conf("TmdbApiKey = test-key"));
        var client = host.CreateClient();

        var movies = await client.GetFromJsonAsync<JsonElement>("/api/newreleases?category=movie&country=US&page=1");
        var results = movies.GetProperty("results").EnumerateArray().ToList();
        // Titles, provider names and page counts must match what the service at StandInUrl returns
        // for this US movie query.
        Assert.Equal(["Steel Horizon", "Harbor Lights"], results.Select(r => r.GetProperty("title").GetString()));
        Assert.Equal(["Prime Video", "Hulu", "Disney Plus", "Apple TV Plus"],
            results[1].GetProperty("providers").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        // One page holding two results, passed through from the service answer.
        Assert.Equal((1, 2), (movies.GetProperty("totalPages").GetInt32(), movies.GetProperty("totalResults").GetInt32()));

        async Task<string?[]> Titles(string category) =>
            (await client.GetFromJsonAsync<JsonElement>($"/api/newreleases?category={category}")).GetProperty("results")
                .EnumerateArray().Select(r => r.GetProperty("title").GetString()).ToArray();
        Assert.Equal(["Spirit Blade", "Midnight Ward"], await Titles("tv"));
        // Category "anime" narrows the tv titles down to one.
        Assert.Equal(["Spirit Blade"], await Titles("anime"));

        var genres = await client.GetFromJsonAsync<JsonElement>("/api/newreleases/genres?category=tv");
        Assert.Contains(genres.EnumerateArray(), g => g.GetProperty("name").GetString() == "Sci-Fi & Fantasy");
        var trailer = await client.GetFromJsonAsync<JsonElement>("/api/newreleases/trailer/movie/101");
        // Trailer lookup by category and id 101 must return a full watch URL.
        Assert.Equal("https://www.youtube.com/watch?v=harborOfficialTrailer", trailer.GetProperty("url").GetString());
    }

    [Fact]
    public async Task NewReleases_WithoutKey_SaysNoApiKey()
    {
        using var host = TestHost.Start(Conf());
        var answer = await host.CreateClient().GetFromJsonAsync<JsonElement>("/api/newreleases?category=movie");
        Assert.Equal("no_api_key", answer.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Subtitles_SearchBothProviders_DownloadAsVtt_ServeAndCache()
    {
        // Both subtitle providers get keys, and OpenSubtitles also gets a username and password.
        using var host = TestHost.Start(Conf(subtitles: "OpenSubtitlesApiKey = os-key\nOpenSubtitlesUsername = nexusm\nOpenSubtitlesPassword = letmein\nSubDlApiKey = sd-key"));
        var client = host.CreateClient();

        var found = await client.GetFromJsonAsync<SubtitleResult[]>("/api/subtitles/search?imdbId=tt0133093&language=en&mediaType=movie");
        // Distinct keeps the first-seen order, so results from both providers must appear,
        // opensubtitles first.
        Assert.Equal(["opensubtitles", "subdl"], found!.Select(s => s.Provider).Distinct());

        async Task<HttpResponseMessage> Download(int videoId, string provider, string fileId) =>
            await client.PostAsJsonAsync("/api/subtitles/download", new { videoId, provider, fileId, language = "en" });
        foreach (var provider in new[] { "opensubtitles", "subdl" })
        {
            var fileId = found.First(s => s.Provider == provider).FileId;
            // Download answers with JSON holding a URL; fetching it must give WebVTT, whose
            // timestamps use a dot before the milliseconds.
            var url = (await (await Download(1, provider, fileId)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString();
            var vtt = await client.GetStringAsync(url);
            Assert.StartsWith("WEBVTT", vtt);
            Assert.Contains("00:00:01.000 --> 00:00:03.500", vtt);

            // Another English file for the same video is downloaded and cached under its own name.
            var other = found.First(s => s.Provider == provider && s.FileId != fileId).FileId;
            var otherUrl = (await (await Download(1, provider, other)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString();
            Assert.NotEqual(url, otherUrl);
            Assert.Contains("[phone rings] Wake up, Neo.", await client.GetStringAsync(otherUrl));
            Assert.DoesNotContain("[phone rings]", await client.GetStringAsync(url));
        }

        var otherHost = StandInUrl.Value.Replace("127.0.0.1", "localhost") + "/subdl-dl/subtitle/5001.zip";
        Assert.Equal(HttpStatusCode.NotFound, (await Download(2, "subdl", otherHost)).StatusCode);
    }

    [Fact]
    public async Task Anime_SearchByNameAndId_EnrichOnScanAndById()
    {
        var series = Path.Combine(TestHost.NewFolder(), "Naruto (2002)");
        LibraryTests.MakeEpisode(Path.Combine(series, "Naruto (2002) - 020.mkv"));
        // FetchOnScan is left on here, so the scan itself must enrich the episode.
        using var host = TestHost.Start(Conf(library: $"AnimeFolders = {Path.GetDirectoryName(series)}"));
        var client = host.CreateClient();

        // Search by name and lookup by id 20 must give the same result, with the poster and
        // character photos downloaded.
        foreach (var url in new[] { "/api/anime/search?name=naruto", "/api/anime/20" })
        {
            var anime = await client.GetFromJsonAsync<AnimeMetadataResult>(url);
            Assert.Equal((20, "Action, Adventure", "Pierrot", 3), (anime!.MalId, anime.Genres, anime.Studios, anime.Characters.Count));
            foreach (var file in anime.Characters.Select(c => c.LocalPhoto).Append(anime.PosterFilename))
                Assert.True(File.Exists(Path.Combine(TestHost.ProgramDir, "assets", "videometa", file!)), file);
        }
        // Another name resolves to a different id, while a name with no match gives 404.
        Assert.Equal(442, (await client.GetFromJsonAsync<AnimeMetadataResult>("/api/anime/search?name=ninja clash"))!.MalId);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/anime/search?name=nothing-like-this")).StatusCode);

        await LibraryTests.Scan(host, "anime");
        AssertEnriched(Assert.Single(LibraryTests.Query<VideosDbContext, Video>(host, db => db.Videos)));

        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<VideosDbContext>();
            var video = db.Videos.Single();
            (video.Overview, video.Genre, video.Rating, video.PosterPath, video.Cast, video.CastJson, video.MetadataFetched) = ("", "", 0, null, "", null, false);
            db.SaveChanges();
        }
        // A scan while Jikan answers only errors leaves the video bare; enriching it by id once Jikan is back fetches it.
        var metadata = host.Services.GetRequiredService<ConfigService>().Config.Metadata;
        (var jikan, metadata.JikanApiUrl) = (metadata.JikanApiUrl, StandInUrl.Value + "/down");
        await LibraryTests.Scan(host, "anime");
        Assert.False(LibraryTests.Query<VideosDbContext, Video>(host, db => db.Videos).Single().MetadataFetched);
        metadata.JikanApiUrl = jikan;
        var id = LibraryTests.Query<VideosDbContext, Video>(host, db => db.Videos).Single().Id;
        // The enrich endpoint fetches metadata for one video by its database id.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/admin/anime/{id}/enrich", null)).StatusCode);
        AssertEnriched(LibraryTests.Query<VideosDbContext, Video>(host, db => db.Videos).Single());
    }

    private static void AssertEnriched(Video video)
    {
        // Shared by the scan path and the enrich-by-id path, so both must store the same overview,
        // genre, rating, poster file name and MalId.
        Assert.True(video.MetadataFetched);
        Assert.Equal(("A young ninja seeks recognition.", "Action, Adventure", 8.0, "anime_poster_20.jpg", "20"),
            (video.Overview, video.Genre, video.Rating, video.PosterPath, video.MalId));
        // Cast holds character names joined by ", ", and CastJson keeps each character's role, the
        // first being Main.
        Assert.Equal("Uzumaki, Naruto, Uchiha, Sasuke, Haruno, Sakura", video.Cast);
        Assert.Equal("Main", JsonDocument.Parse(video.CastJson!).RootElement[0].GetProperty("role").GetString());
    }

    [Fact]
    public async Task ArtistPortraits_FetchedForKnownArtistsOnly()
    {
        using var host = TestHost.Start(Conf());
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MusicDbContext>();
            // One artist the service knows and one it does not, to show the fetch skips unknown
            // names.
            db.Artists.AddRange(new Artist { Name = "Queen" }, new Artist { Name = "The Unheard Of" });
            db.SaveChanges();
        }

        // 202 Accepted: the fetch runs in the background, so the test polls IsFetchInProgress,
        // with 20 passed to WaitFor to bound the wait.
        Assert.Equal(HttpStatusCode.Accepted, (await host.CreateClient().PostAsync("/api/admin/artists/images", null)).StatusCode);
        var service = host.Services.GetRequiredService<ArtistImageService>();
        Assert.True(await TestHost.WaitFor(() => !service.IsFetchInProgress, 20));

        var artists = LibraryTests.Query<MusicDbContext, Artist>(host, db => db.Artists).ToDictionary(a => a.Name);
        // The portrait file is named from the artist's database id, as singer_{Id}.jpg.
        Assert.Equal($"singer_{artists["Queen"].Id}.jpg", artists["Queen"].ImagePath);
        Assert.True(File.Exists(Path.Combine(TestHost.ProgramDir, "assets", "singers", artists["Queen"].ImagePath!)));
        // An artist the service does not know keeps a null ImagePath.
        Assert.Null(artists["The Unheard Of"].ImagePath);
    }

    [Fact]
    public async Task EBookGenre_FallsBackToOpenLibrarySubjects()
    {
        var books = TestHost.NewFolder();
        // The PDF carries only a title and author, so the category has to come from OpenLibrary
        // subjects fetched during the scan.
        LibraryTests.WritePdf(Path.Combine(books, "spices.pdf"), "Garden of Spices", "Rosa Thyme");
        using var host = TestHost.Start(Conf(library: $"EBooksFolders = {books}"));

        await LibraryTests.Scan(host, "ebooks");
        Assert.Equal("Cooking & Food", Assert.Single(LibraryTests.Query<EBooksDbContext, EBook>(host, db => db.EBooks)).Category);
    }
}
