/*
 * Read-only anime lookups passed straight to AnimeMetadataService. A null result from either the
 * name search or the malId lookup becomes 404; anything else is 200 with the result as JSON.
 */
using Microsoft.AspNetCore.Mvc;
using NexusM.Services;

namespace NexusM.Controllers;

[ApiController]
[Route("api/anime")]
public class AnimeController(AnimeMetadataService animeMetadata) : ControllerBase
{
    [HttpGet("search")]
    public async Task<IActionResult> Search(string name)
    {
        var result = await animeMetadata.SearchAnimeAsync(name);
        return result == null ? NotFound() : Ok(result);
    }

    [HttpGet("{malId:int}")]
    public async Task<IActionResult> GetById(int malId)
    {
        var result = await animeMetadata.GetAnimeByIdAsync(malId);
        return result == null ? NotFound() : Ok(result);
    }
}
