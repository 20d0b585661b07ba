/*
 * Relays subtitle search and download to SubtitleService and serves the files it saved, one folder
 * per video id.
 */
using Microsoft.AspNetCore.Mvc;
using NexusM.Models;
using NexusM.Services;

namespace NexusM.Controllers;

/// <summary>
/// JSON body of the download POST, bound from the request body by ApiController inference.
/// </summary>
public record SubtitleDownloadDto(int VideoId, string Provider, string FileId, string Language);

[ApiController]
public class SubtitlesController(SubtitleService subtitles) : ControllerBase
{
    [HttpGet("api/subtitles/search")]
    public Task<List<SubtitleResult>> Search(string imdbId = "", string title = "", int? year = null, string language = "en",
        string? mediaType = null, int? season = null, int? episode = null)
        => subtitles.SearchAsync(imdbId, title, year, language, mediaType, season, episode);

    [HttpPost("api/subtitles/download")]
    public async Task<IActionResult> Download(SubtitleDownloadDto request)
    {
        var url = await subtitles.DownloadAsync(request.VideoId, request.Provider, request.FileId, request.Language);
        // DownloadAsync gives a url string or null. Null becomes 404; anything else is returned as
        // {url}.
        return url == null ? NotFound() : Ok(new { url });
    }

    /// <summary>Serves a subtitle that DownloadAsync cached under assets/subtitles.</summary>
    [HttpGet("subtitle/{videoId:int}/{file}")]
    public IActionResult Serve(int videoId, string file)
    {
        // Looks under assets/subtitles/<videoId> beside the program and sends every file as
        // text/vtt, whatever its extension.
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "subtitles", videoId.ToString(), file);
        return System.IO.File.Exists(path) ? PhysicalFile(path, "text/vtt") : NotFound();
    }
}
