/*
 * Integration tests that start the app through TestHost with INI-style config text, build sample
 * media in fresh folders, and drive scans, playlist previews and the certificate endpoint over
 * HTTP. Scan starts a scan with a POST, then polls the matching GET until a new startTime reports
 * completed. Tests read rows back through Query, which opens its own scope so each read sees what
 * the app committed. Sample files are made on the fly: WriteZip packs entries, WriteEpub and
 * WritePdf add book metadata, Png supplies page and cover images, and MakeEpisode runs ffmpeg.
 * Scan, Query, MakeEpisode and WritePdf are internal so OutsideServiceTests reuses them.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NexusM.Data;
using NexusM.Models;
using NexusM.Services;
using PdfSharpCore.Pdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NexusM.Tests;

public class LibraryTests
{
    [Fact]
    public async Task EBookScan_AddsOneRowPerBook_WithGenreAndCover_AndNoneOnRescan()
    {
        // One file per format (EPUB, PDF, CBZ, CBR), so the dictionary keyed by Format below has
        // exactly one row for each.
        var books = TestHost.NewFolder();
        WriteEpub(Path.Combine(books, "rome.epub"), "The History of Rome", "Livia Stone");
        WritePdf(Path.Combine(books, "python.pdf"), "Learning Python", "Guido Writer");
        WriteZip(Path.Combine(books, "hero.cbz"), ("p1.png", Png()), ("p2.png", Png()));
        // The .cbr file holds zip content just like the .cbz one; both are expected to give two
        // pages and the comics category.
        WriteZip(Path.Combine(books, "villain.cbr"), ("p1.png", Png()), ("p2.png", Png()));
        // The config names the temporary folder under [Library] EBooksFolders, so only these four
        // files are scanned.
        using var host = TestHost.Start($"[Library]\nEBooksFolders = {books}");

        var progress = await Scan(host, "ebooks");
        Assert.Equal(4, progress.GetProperty("newBooks").GetInt32());
        // ToDictionary throws on a repeated Format, so this line also checks that no book was
        // stored twice.
        var rows = Query<EBooksDbContext, EBook>(host, db => db.EBooks).ToDictionary(b => b.Format);
        // No file carries a genre, so the expected Category values must come from the scan itself.
        Assert.Equal(("The History of Rome", "Livia Stone", "History"), (rows["EPUB"].Title, rows["EPUB"].Author, rows["EPUB"].Category));
        Assert.Equal(("Learning Python", "Guido Writer", 2, "Information Technology"),
            (rows["PDF"].Title, rows["PDF"].Author, rows["PDF"].PageCount, rows["PDF"].Category));
        foreach (var comic in new[] { rows["CBZ"], rows["CBR"] })
            Assert.Equal((2, "Comics & Manga"), (comic.PageCount, comic.Category));
        foreach (var book in rows.Values)
            Assert.True(File.Exists(Path.Combine(TestHost.ProgramDir, "assets", "ebookcovers", book.CoverImage!)), book.Format);

        // A second scan over unchanged files must report no new books and leave the row count at
        // four.
        progress = await Scan(host, "ebooks");
        Assert.Equal(0, progress.GetProperty("newBooks").GetInt32());
        Assert.Equal(4, Query<EBooksDbContext, EBook>(host, db => db.EBooks).Count);
    }

    [Fact]
    public async Task EBookScan_WithNoFolders_CompletesWithMessage()
    {
        // An empty config sets no library folders, and the scan still has to finish with status
        // completed and explain why.
        using var host = TestHost.Start("");
        var progress = await Scan(host, "ebooks");
        Assert.Equal("No eBooks folders configured", progress.GetProperty("message").GetString());
    }

    [Fact]
    public async Task AnimeScan_AddsTheEpisodeWithProbeDataAndThumbnail()
    {
        // The year sits in the folder name and the episode in the file name, so "(2002)" and "020"
        // must give Year 2002 and Episode 20.
        var series = Path.Combine(TestHost.NewFolder(), "Naruto (2002)");
        // MakeEpisode renders 12 seconds of 320x240 h264 video, which is where the expected codec,
        // resolution and duration come from.
        MakeEpisode(Path.Combine(series, "Naruto (2002) - 020.mkv"));
        // FetchOnScan = false keeps this scan from fetching metadata, so only probe data and the
        // thumbnail fill the row.
        using var host = TestHost.Start($"[Library]\nAnimeFolders = {Path.GetDirectoryName(series)}\n[Metadata]\nFetchOnScan = false");

        await Scan(host, "anime");
        var video = Assert.Single(Query<VideosDbContext, Video>(host, db => db.Videos));
        Assert.Equal(("anime", "Naruto", 20, 2002, "h264", "320x240"),
            (video.MediaType, video.SeriesName, video.Episode, video.Year, video.Codec, video.Resolution));
        // Duration is checked against a range around 12 seconds because the probed length need not
        // be exact.
        Assert.InRange(video.Duration, 11.5, 12.5);
        Assert.True(File.Exists(Path.Combine(TestHost.ProgramDir, "assets", "videothumbs", video.ThumbnailPath!)));

        // The same file, unchanged on disk, stored as a movie by another scanner becomes anime again.
        using (var scope = host.Services.CreateScope())
        {
            // A separate scope commits the change before the next scan reads the row.
            var db = scope.ServiceProvider.GetRequiredService<VideosDbContext>();
            var row = db.Videos.Single();
            (row.MediaType, row.TmdbId, row.MetadataFetched) = ("movie", "77", true);
            db.SaveChanges();
        }
        await Scan(host, "anime");
        video = Assert.Single(Query<VideosDbContext, Video>(host, db => db.Videos));
        // The rescan must reclaim the row as anime and clear the TmdbId and MetadataFetched values
        // set above.
        Assert.Equal(("anime", null, false), (video.MediaType, video.TmdbId, video.MetadataFetched));
    }

    [Theory]
    [InlineData("/a/[SubsPlease] Naruto (2002) - 020 [1080p].mkv", "Naruto", null, 20, 2002)]
    [InlineData("/a/One Piece - 1071.mkv", "One Piece", null, 1071, null)]
    [InlineData("/a/Bleach S01E05.mkv", "Bleach", 1, 5, null)]
    [InlineData("/a/Bleach EP12.mkv", "Bleach", null, 12, null)]
    [InlineData("/a/One Piece 1071.mkv", "One Piece", null, 1071, null)]
    [InlineData("/a/Attack on Titan (2013)/Season 2/S02E03.mkv", "Attack on Titan", 2, 3, null)]
    public void ParseAnimeFilename_ReadsSeriesSeasonEpisodeAndYear(string path, string series, int? season, int? episode, int? year)
    {
        // The file name and the full path are both passed; the last case has only S02E03 in the
        // name, so the series comes from a parent folder, and Year is expected to be null even
        // though that folder holds "(2013)".
        var info = AnimeScannerService.ParseAnimeFilename(Path.GetFileName(path), path);
        Assert.Equal((series, season, episode, year), (info.SeriesName, info.Season, info.Episode, info.Year));
    }

    [Fact]
    public async Task SmartPlaylistPreview_SelectsAndOrdersTracksByRules()
    {
        using var host = TestHost.Start("");
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MusicDbContext>();
            // Echo has no artist, genre or year, and Bravo is the only track with LastPlayed set,
            // which the rules below rely on.
            db.Tracks.AddRange(
                new Track { Title = "Alpha", Artist = "Queen", Genre = "Rock", Year = 1975 },
                new Track { Title = "Bravo", Artist = "Queen", Genre = "Pop", Year = 1980, LastPlayed = DateTime.UtcNow },
                new Track { Title = "Charlie", Artist = "Abba", Genre = "Pop", Year = 1976 },
                new Track { Title = "Delta", Artist = "Muse", Genre = "Rock", Year = 2001 },
                new Track { Title = "Echo" });
            db.SaveChanges();
        }
        var client = host.CreateClient();
        // Posts a playlist definition that is never saved; the rules travel as a JSON string in
        // rulesJson, and only the titles of the returned tracks are kept, in response order.
        async Task<string[]> Preview(string matchMode, object[] rules, string sortField, string sortDirection, int limit)
        {
            var playlist = new { id = 7, name = "p", description = (string?)null, matchMode, rulesJson = JsonSerializer.Serialize(rules), sortField, sortDirection, limit };
            var tracks = await (await client.PostAsJsonAsync("/api/smartplaylists/preview", playlist)).Content.ReadFromJsonAsync<Track[]>();
            return tracks!.Select(t => t.Title).ToArray();
        }

        object[] between1970And1990NeverPlayed =
            [new { field = "year", @operator = "between", value = "1970", value2 = "1990" }, new { field = "last_played", @operator = "never", value = "" }];
        // Worked example: years 1970 to 1990 match Alpha 1975, Bravo 1980 and Charlie 1976; "never
        // played" drops Bravo; year desc gives Charlie then Alpha. Limit 0 applies no cap, while
        // limit 1 keeps only the first.
        Assert.Equal(["Charlie", "Alpha"], await Preview("all", between1970And1990NeverPlayed, "year", "desc", 0));
        Assert.Equal(["Charlie"], await Preview("all", between1970And1990NeverPlayed, "year", "desc", 1));
        object[] rockOrAbba = [new { field = "genre", @operator = "is", value = "rock" }, new { field = "artist", @operator = "is", value = "Abba" }];
        // Mode "any" joins the rules with OR: "rock" matches "Rock", so the genre test ignores
        // case; Alpha and Delta match by genre, Charlie by artist, sorted by title.
        Assert.Equal(["Alpha", "Charlie", "Delta"], await Preview("any", rockOrAbba, "title", "asc", 0));
        object[] notANumber = [new { field = "year", @operator = "gt", value = "recent" }];
        // A non-numeric value for "gt" must leave the rule with no effect, so all five tracks come
        // back.
        Assert.Equal(["Alpha", "Bravo", "Charlie", "Delta", "Echo"], await Preview("all", notANumber, "title", "asc", 0));
        // A track without tags has empty text: it never contains a value, so it passes not_contains.
        object[] notRock = [new { field = "genre", @operator = "not_contains", value = "rock" }];
        Assert.Equal(["Bravo", "Charlie", "Echo"], await Preview("all", notRock, "title", "asc", 0));
        // A random sort fixes only which tracks are returned, so the titles are compared after
        // sorting them.
        Assert.Equal(["Bravo", "Charlie", "Echo"], (await Preview("all", notRock, "random", "asc", 0)).Order());
    }

    [Fact]
    public async Task CertificateExport_ReturnsThePublicCertificate_Or404WithoutOne()
    {
        using (var host = TestHost.Start("[Https]\nEnabled = true"))
        {
            // With HTTPS enabled the app has a certificate, and the endpoint returns its DER
            // bytes, loaded here to check the Subject.
            var der = await host.CreateClient().GetByteArrayAsync("/api/admin/https/certificate");
            Assert.Equal("CN=NexusM, O=NexusM Media Server", X509CertificateLoader.LoadCertificate(der).Subject);
        }
        using (var host = TestHost.Start(""))
            Assert.Equal(HttpStatusCode.NotFound, (await host.CreateClient().GetAsync("/api/admin/https/certificate")).StatusCode);
    }

    // ── helpers ──

    /// <summary>Starts a scan over HTTP and returns its progress once it has ended.</summary>
    internal static async Task<JsonElement> Scan(WebApplicationFactory<Program> host, string library)
    {
        var client = host.CreateClient();
        // The startTime seen before the POST lets the poll tell this run apart from an earlier
        // completed one; without it a rescan would return the previous run's progress at once.
        var before = (await client.GetFromJsonAsync<JsonElement>($"/api/admin/scan/{library}")).GetProperty("startTime").ToString();
        // 202 Accepted means the scan runs in the background, hence the polling below.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsync($"/api/admin/scan/{library}", null)).StatusCode);
        JsonElement progress = default;
        Assert.True(await TestHost.WaitFor(() =>
        {
            // WaitFor takes a synchronous predicate, so the request is blocked on with Result; the
            // 60 passed to WaitFor bounds the wait, and a false result fails the test.
            progress = client.GetFromJsonAsync<JsonElement>($"/api/admin/scan/{library}").Result;
            return progress.GetProperty("startTime").ToString() != before && progress.GetProperty("status").GetString() == "completed";
        }, 60));
        return progress;
    }

    internal static List<T> Query<TContext, T>(WebApplicationFactory<Program> host, Func<TContext, IQueryable<T>> set) where TContext : DbContext where T : class
    {
        using var scope = host.Services.CreateScope();
        // AsNoTracking in a fresh scope reads what is in the database rather than entities cached
        // in some other context; ToList runs the query before the scope and its context are
        // disposed.
        return set(scope.ServiceProvider.GetRequiredService<TContext>()).AsNoTracking().ToList();
    }

    internal static void MakeEpisode(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // lavfi testsrc generates frames with no input file: 12 seconds at 10 frames per second
        // and 320x240, encoded with libx264, with logging limited to errors.
        var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=duration=12:size=320x240:rate=10",
            "-c:v", "libx264", "-preset", "ultrafast", path])!;
        ffmpeg.WaitForExit();
        // A non-zero exit fails here rather than as a confusing scan result later.
        Assert.Equal(0, ffmpeg.ExitCode);
    }

    private static byte[] Png()
    {
        // A solid 60x90 image is enough to serve as a comic page or an EPUB cover.
        using var image = new Image<Rgb24>(60, 90, Color.SteelBlue);
        using var ms = new MemoryStream();
        image.SaveAsPng(ms);
        return ms.ToArray();
    }

    private static void WriteZip(string path, params (string name, byte[] data)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            // EPUB requires the mimetype entry to be stored uncompressed; every other entry is
            // compressed.
            using var s = zip.CreateEntry(name, name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
            s.Write(data);
        }
    }

    internal static void WritePdf(string path, string title, string author)
    {
        // Title and Author go into the PDF document info, which is where the test expects the scan
        // to read them; the two blank pages give PageCount 2.
        var doc = new PdfDocument();
        doc.Info.Title = title;
        doc.Info.Author = author;
        doc.AddPage();
        doc.AddPage();
        doc.Save(path);
    }

    private static void WriteEpub(string path, string title, string author)
    {
        byte[] Text(string s) => System.Text.Encoding.UTF8.GetBytes(s);
        // Entries are written in order, so mimetype comes first as EPUB requires; container.xml
        // points at content.opf, which holds title and creator and marks cover.png as the cover
        // image.
        WriteZip(path,
            ("mimetype", Text("application/epub+zip")),
            ("META-INF/container.xml", Text("""
                <?xml version="1.0"?>
                <container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container">
                  <rootfiles><rootfile full-path="content.opf" media-type="application/oebps-package+xml"/></rootfiles>
                </container>
                """)),
            ("content.opf", Text($"""
                <?xml version="1.0"?>
                <package xmlns="http://www.idpf.org/2007/opf" version="3.0" unique-identifier="id">
                  <metadata xmlns:dc="http://purl.org/dc/elements/1.1/">
                    <dc:identifier id="id">book-1</dc:identifier><dc:title>{title}</dc:title>
                    <dc:creator>{author}</dc:creator><dc:language>en</dc:language>
                  </metadata>
                  <manifest>
                    <item id="nav" href="nav.xhtml" media-type="application/xhtml+xml" properties="nav"/>
                    <item id="cover" href="cover.png" media-type="image/png" properties="cover-image"/>
                  </manifest>
                  <spine><itemref idref="nav"/></spine>
                </package>
                """)),
            ("nav.xhtml", Text("""
                <?xml version="1.0"?>
                <html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops"><head><title>t</title></head>
                <body><nav epub:type="toc"><ol><li><a href="nav.xhtml">Start</a></li></ol></nav></body></html>
                """)),
            ("cover.png", Png()));
    }
}
