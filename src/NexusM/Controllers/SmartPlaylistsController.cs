using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NexusM.Data;
using NexusM.Models;
using NexusM.Services;

namespace NexusM.Controllers;

[ApiController]
[Route("api/smartplaylists")]
public class SmartPlaylistsController(MusicDbContext db) : ControllerBase
{
    /// <summary>The tracks a playlist object from the frontend selects.</summary>
    [HttpPost("preview")]
    public async Task<List<Track>> Preview(Dictionary<string, JsonElement> playlist)
    {
        // ParseDef runs Convert.ToInt32 on id and limit, which a JsonElement does not support, so
        // it gets plain numbers and strings.
        var raw = playlist.ToDictionary(kv => kv.Key,
            kv => kv.Value.ValueKind == JsonValueKind.Number ? (object)kv.Value.GetInt32() : kv.Value.ToString());
        var def = SmartPlaylistEngine.ParseDef(raw);
        return await SmartPlaylistEngine.Apply(db.Tracks, def).ToListAsync();
    }
}
