/*
 * Exposes NewReleasesService with defaults of movie, ALL countries, no genre, page 1 and released
 * mode. Only the releases call is guarded: any exception there becomes 502 with its message, while
 * genre and trailer errors get the framework's default handling.
 */
using Microsoft.AspNetCore.Mvc;
using NexusM.Services;

namespace NexusM.Controllers;

[ApiController]
[Route("api/newreleases")]
public class NewReleasesController(NewReleasesService releases) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetReleases(string category = "movie", string country = "ALL", string genre = "",
        int page = 1, string mode = "released")
    {
        try { return Ok(await releases.GetReleasesAsync(category, country, genre, page, mode)); }
        catch (Exception ex) { return StatusCode(StatusCodes.Status502BadGateway, new { error = ex.Message }); }
    }

    [HttpGet("genres")]
    public List<object> GetGenres(string category = "movie") => releases.GetGenres(category);

    [HttpGet("trailer/{mediaType}/{id:int}")]
    public Task<object> GetTrailer(string mediaType, int id) => releases.GetTrailerAsync(mediaType, id);
}
