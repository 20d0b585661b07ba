/*
 * Data shapes for service replies. SubtitleResult is what SubtitlesController's search returns.
 * The two progress classes extend ScanProgress with per-scan counters. AnimeMetadataResult, with
 * AnimeCharacterEntry, is what AnimeController returns, and the Jikan classes mirror Jikan's
 * snake_case JSON for deserializing.
 */
using System.Text.Json.Serialization;
using NexusM.Services;

namespace NexusM.Models;

public class SubtitleResult
{
    public string Provider { get; set; } = "";
    public string FileId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Language { get; set; } = "";
    public int Downloads { get; set; }
    public bool HearingImpaired { get; set; }
}

// ─── Scan progress of the anime and eBook scanners, counted as in ScanProgress ───

public class AnimeScanProgress : ScanProgress
{
    /// <summary>
    /// Counters are internal fields behind read-only properties, so code in this assembly can
    /// update the field, including by ref as Interlocked needs. The JSON from AdminController's
    /// progress endpoints carries only NewVideos and UpdatedVideos, since System.Text.Json skips
    /// fields by default.
    /// </summary>
    internal int _newVideos;
    internal int _updatedVideos;

    public int NewVideos => _newVideos;
    public int UpdatedVideos => _updatedVideos;
}

public class EBookScanProgress : ScanProgress
{
    internal int _newBooks;
    internal int _updatedBooks;

    public int NewBooks => _newBooks;
    public int UpdatedBooks => _updatedBooks;
}

// ─── Anime metadata (Jikan) ───

public class AnimeMetadataResult
{
    public int MalId { get; set; }
    public string? Title { get; set; }
    public string? TitleEnglish { get; set; }
    public string? Synopsis { get; set; }
    public double? Score { get; set; }
    public int? Year { get; set; }
    public string? Season { get; set; }
    /// <summary>
    /// Single strings, unlike the genre and studio lists in JikanAnimeEntry.
    /// </summary>
    public string Genres { get; set; } = "";
    public string Studios { get; set; } = "";
    public string? Status { get; set; }
    public string? AgeRating { get; set; }
    public string? PosterUrl { get; set; }
    public string? PosterFilename { get; set; }
    public List<AnimeCharacterEntry> Characters { get; set; } = new();
}

public class AnimeCharacterEntry
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string? PhotoUrl { get; set; }
    public string? LocalPhoto { get; set; }
}

public class JikanResponse<T>
{
    [JsonPropertyName("data")] public T? Data { get; set; }
}

public class JikanAnimeEntry
{
    /// <summary>
    /// The snake_case names must be given explicitly; without the attribute the serializer matches
    /// on MalId, never reads mal_id and leaves 0.
    /// </summary>
    [JsonPropertyName("mal_id")] public int MalId { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("title_english")] public string? TitleEnglish { get; set; }
    [JsonPropertyName("synopsis")] public string? Synopsis { get; set; }
    [JsonPropertyName("score")] public double? Score { get; set; }
    [JsonPropertyName("year")] public int? Year { get; set; }
    [JsonPropertyName("season")] public string? Season { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    /// <summary>
    /// Jikan's rating is the audience age rating text; the numeric score comes in score.
    /// </summary>
    [JsonPropertyName("rating")] public string? Rating { get; set; }
    [JsonPropertyName("images")] public JikanImages? Images { get; set; }
    [JsonPropertyName("genres")] public List<JikanGenre>? Genres { get; set; }
    [JsonPropertyName("studios")] public List<JikanStudio>? Studios { get; set; }
}

public class JikanImages
{
    [JsonPropertyName("jpg")] public JikanImageUrls? Jpg { get; set; }
}

public class JikanImageUrls
{
    [JsonPropertyName("image_url")] public string? ImageUrl { get; set; }
    [JsonPropertyName("large_image_url")] public string? LargeImageUrl { get; set; }
}

public class JikanGenre
{
    [JsonPropertyName("name")] public string? Name { get; set; }
}

public class JikanStudio
{
    [JsonPropertyName("name")] public string? Name { get; set; }
}

public class JikanCharacterEntry
{
    [JsonPropertyName("character")] public JikanCharacter? Character { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
}

public class JikanCharacter
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("images")] public JikanImages? Images { get; set; }
}
