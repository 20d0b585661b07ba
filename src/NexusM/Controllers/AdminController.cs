/*
 * Admin endpoints under api/admin. The scan and artist-image POSTs start their task without
 * awaiting it and answer 202 at once, so scan progress is read from the matching GET. An exception
 * in those tasks never reaches the caller.
 */
using Microsoft.AspNetCore.Mvc;
using NexusM.Models;
using NexusM.Services;

namespace NexusM.Controllers;

/// <summary>
/// Admin tasks: library scans, anime enrichment, artist portraits and the HTTPS certificate export.
/// </summary>
[ApiController]
[Route("api/admin")]
public class AdminController(EBookScannerService eBooks, AnimeScannerService anime, ArtistImageService artistImages,
    ConfigService config) : ControllerBase
{
    [HttpPost("scan/ebooks")]
    public IActionResult StartEBooksScan()
    {
        _ = eBooks.StartScanAsync();
        return Accepted();
    }

    [HttpGet("scan/ebooks")]
    public EBookScanProgress EBooksScanProgress() => eBooks.CurrentProgress;

    [HttpPost("scan/anime")]
    public IActionResult StartAnimeScan()
    {
        _ = anime.StartScanAsync();
        return Accepted();
    }

    [HttpGet("scan/anime")]
    public AnimeScanProgress AnimeScanProgress() => anime.CurrentProgress;

    [HttpPost("anime/{id:int}/enrich")]
    public async Task<IActionResult> EnrichAnime(int id)
    {
        // Awaited, unlike the scans, so the reply comes after enrichment ends and an exception
        // surfaces as an error response.
        await anime.EnrichSingleAsync(id);
        return Ok();
    }

    [HttpPost("artists/images")]
    public IActionResult FetchArtistImages()
    {
        _ = artistImages.FetchAllMissingAsync();
        return Accepted();
    }

    [HttpGet("https/certificate")]
    public IActionResult ExportCertificate()
    {
        var cfg = config.Config;
        var der = HttpsCertHelper.ExportPublicCert(
            HttpsCertHelper.ResolveCertPath(cfg, AppContext.BaseDirectory), HttpsCertHelper.ResolveCertPassword(cfg));
        // No certificate bytes give 404; otherwise the DER data downloads as nexusm.cer.
        return der == null ? NotFound() : File(der, "application/pkix-cert", "nexusm.cer");
    }
}
