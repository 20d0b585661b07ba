/*
 * EF Core entity classes: Artist and Track for MusicDbContext, Video for VideosDbContext and EBook
 * for EBooksDbContext, each keyed by its int Id by convention. Strings without ? become required
 * columns, so their "" initializers let a new object save without setting them. The ? strings,
 * nullable ints and DateTime? columns can hold NULL.
 */
namespace NexusM.Models;

public class Artist
{
    /// <summary>
    /// Left at 0 on a new object; EF lets SQLite assign the value on insert.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? ImagePath { get; set; }
}

public class Track
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// The artist's name as plain text; no key or navigation ties a Track to an Artist row.
    /// </summary>
    public string Artist { get; set; } = "";
    public string Album { get; set; } = "";
    public string Genre { get; set; } = "";
    public string Codec { get; set; } = "";
    /// <summary>
    /// Null when unknown, whereas Bpm, Bitrate, Rating and PlayCount read 0 when never set.
    /// </summary>
    public int? Year { get; set; }
    public int Bpm { get; set; }
    public int Bitrate { get; set; }
    public double Duration { get; set; }
    public int Rating { get; set; }
    public int PlayCount { get; set; }
    /// <summary>
    /// Not nullable: an object saved without setting it stores DateTime.MinValue.
    /// </summary>
    public DateTime DateAdded { get; set; }
    public DateTime? LastPlayed { get; set; }
    public bool IsFavourite { get; set; }
    public bool HasAlbumArt { get; set; }
}

public class Video
{
    public int Id { get; set; }
    /// <summary>
    /// Unique under VideosDbContext's index, so each file can have only one Video row; the same
    /// holds for EBook.FilePath.
    /// </summary>
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Title { get; set; } = "";
    public int? Year { get; set; }
    public double Duration { get; set; }
    public long SizeBytes { get; set; }
    public string Format { get; set; } = "";
    public string Resolution { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public string Codec { get; set; } = "";
    public string HdrFormat { get; set; } = "";
    public int VideoBitrate { get; set; }
    public string AudioCodec { get; set; } = "";
    public int AudioChannels { get; set; }
    public string AudioLanguages { get; set; } = "";
    public string SubtitleLanguages { get; set; } = "";
    public bool Mp4Compliant { get; set; }
    public bool NeedsOptimization { get; set; }
    public string MediaType { get; set; } = "";
    public string SeriesName { get; set; } = "";
    public int? Season { get; set; }
    public int? Episode { get; set; }
    public string? ThumbnailPath { get; set; }
    public DateTime DateAdded { get; set; }
    public DateTime LastModified { get; set; }
    public bool MetadataFetched { get; set; }
    public bool ManuallyEdited { get; set; }
    public string? TmdbId { get; set; }
    public string? ImdbId { get; set; }
    public string? MalId { get; set; }
    public string? PosterPath { get; set; }
    public string Overview { get; set; } = "";
    public string Genre { get; set; } = "";
    public double Rating { get; set; }
    public string ContentRating { get; set; } = "";
    public string Cast { get; set; } = "";
    public string? CastJson { get; set; }
}

public class EBook
{
    public int Id { get; set; }
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    public string Format { get; set; } = "";
    public long FileSize { get; set; }
    public int PageCount { get; set; }
    public string Category { get; set; } = "";
    public string? CoverImage { get; set; }
    public string? Publisher { get; set; }
    public string? Language { get; set; }
    public string? ISBN { get; set; }
    public string? Description { get; set; }
    public string? Subject { get; set; }
    public DateTime DateAdded { get; set; }
    public DateTime LastModified { get; set; }
}
