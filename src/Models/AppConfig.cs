/*
 * Plain settings objects that ConfigService fills by reflection. A [Section] header is looked up
 * as a property name on AppConfig, and each key as a property of that section class, so renaming a
 * property here renames the key it reads. Anything the file leaves out keeps the initializer
 * shown. Values are converted with the invariant culture, so an int or bool key that does not
 * parse makes startup throw.
 */
namespace NexusM.Models;

/// <summary>
/// Settings read from NexusM.conf: one property per [Section], one per Key inside it.
/// </summary>
public class AppConfig
{
    public ServerConfig Server { get; set; } = new();
    public HttpsConfig Https { get; set; } = new();
    public LibraryConfig Library { get; set; } = new();
    public MetadataConfig Metadata { get; set; } = new();
    public SubtitlesConfig Subtitles { get; set; } = new();
    public DlnaConfig Dlna { get; set; } = new();
}

public class ServerConfig
{
    /// <summary>
    /// HTTP port; Program opens it on every address whether or not HTTPS is on.
    /// </summary>
    public int ServerPort { get; set; } = 8182;
}

public class HttpsConfig
{
    /// <summary>
    /// Parsed as a .NET bool, so only true or false in any letter case works. HTTPS listens on
    /// HttpsPort only when this is true and a certificate was obtained at startup.
    /// </summary>
    public bool Enabled { get; set; }
    public int HttpsPort { get; set; } = 8443;
    public string CertPath { get; set; } = "";
    public string CertPassword { get; set; } = "";
}

/// <summary>
/// Folder and extension lists are comma-separated; extensions in the dotted form ".mkv".
/// </summary>
public class LibraryConfig
{
    public string MusicFolders { get; set; } = "";
    public string MoviesFolders { get; set; } = "";
    public string TvShowsFolders { get; set; } = "";
    public string MusicVideosFolders { get; set; } = "";
    public string AudioBooksFolders { get; set; } = "";
    public string EBooksFolders { get; set; } = "";
    public string PicturesFolders { get; set; } = "";
    public string AnimeFolders { get; set; } = "";
    public string VideoExtensions { get; set; } = ".mp4,.mkv,.avi,.mov,.m4v,.wmv,.webm,.ts";
    public string EBookExtensions { get; set; } = ".epub,.pdf,.cbz,.cbr";
    /// <summary>Minutes between scheduled scans; 0 turns them off.</summary>
    public int AutoScanInterval { get; set; }
    public int ScanThreads { get; set; } = 2;

    public List<string> GetMusicFolderList() => Split(MusicFolders);
    /// <summary>
    /// Movies folders come first, then TV folders, with duplicates kept: "/a,/b" and "/b" give [/a,
    /// /b, /b].
    /// </summary>
    public List<string> GetAllVideoFolderList() => Split(MoviesFolders).Concat(Split(TvShowsFolders)).ToList();
    public List<string> GetMusicVideosFolderList() => Split(MusicVideosFolders);
    public List<string> GetAudioBooksFolderList() => Split(AudioBooksFolders);
    public List<string> GetEBooksFolderList() => Split(EBooksFolders);
    public List<string> GetPicturesFolderList() => Split(PicturesFolders);
    public List<string> GetAnimeFolderList() => Split(AnimeFolders);
    public List<string> GetVideoExtensionList() => Split(VideoExtensions);
    public List<string> GetEBookExtensionList() => Split(EBookExtensions);

    /// <summary>
    /// Trims each entry and drops empty ones, so " /m1 , ,/m2," gives [/m1, /m2] and "" gives an
    /// empty list. A path that itself contains a comma cannot be written.
    /// </summary>
    private static List<string> Split(string list) =>
        list.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
}

public class MetadataConfig
{
    public bool FetchOnScan { get; set; } = true;
    public string TmdbApiKey { get; set; } = "";
    public string TmdbApiUrl { get; set; } = "https://api.themoviedb.org/3";
    public string JikanApiUrl { get; set; } = "https://api.jikan.moe/v4";
    public string DeezerApiUrl { get; set; } = "https://api.deezer.com";
    public string OpenLibraryUrl { get; set; } = "https://openlibrary.org";
}

public class SubtitlesConfig
{
    public string OpenSubtitlesApiKey { get; set; } = "";
    public string OpenSubtitlesUsername { get; set; } = "";
    public string OpenSubtitlesPassword { get; set; } = "";
    public string SubDlApiKey { get; set; } = "";
    public string OpenSubtitlesApiUrl { get; set; } = "https://api.opensubtitles.com/api/v1";
    public string SubDlApiUrl { get; set; } = "https://api.subdl.com/api/v1";
    public string SubDlDownloadUrl { get; set; } = "https://dl.subdl.com";
}

public class DlnaConfig
{
    public bool Enabled { get; set; }
}
