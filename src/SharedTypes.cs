namespace NexusM.Services;

// ─── Types shared across multiple service files ─────────────────────

public class GpuEntry
{
    public string Name { get; set; } = "";
    public GpuVendor Vendor { get; set; }
    public string Status { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    /// <summary>Hardware encoder this GPU offers: "nvenc", "qsv", "vaapi", or "none".</summary>
    public string EncoderType { get; set; } = "none";
}

public class VendorInfo
{
    public string Name { get; set; } = "";
    public bool SupportsHwEncoder { get; set; }
}

/// <summary>
/// Defaults describe a machine with no usable GPU: an empty list and "software" as the recommended
/// encoder.
/// </summary>
public class GpuDetectionResult
{
    public VendorInfo? Nvidia { get; set; }
    public VendorInfo? Intel { get; set; }
    public VendorInfo? Amd { get; set; }
    public List<GpuEntry> DetectedGPUs { get; set; } = new();
    public string RecommendedEncoder { get; set; } = "software";
}

/// <summary>
/// Live FFmpeg capabilities detected from the running binary.
/// </summary>
public class FFmpegCapabilities
{
    public HwEncoderFlags HwEncoders { get; set; }

    /// <summary>CUVID hardware decoder present.</summary>
    public bool SupportsCuvidDecode { get; set; }

    /// <summary>tonemap_cuda filter available (NVIDIA HDR→SDR on GPU).</summary>
    public bool SupportsToneMapCuda { get; set; }

    /// <summary>tonemapx filter available.</summary>
    public bool SupportsTonemapx { get; set; }

    /// <summary>tonemap_opencl available (cross-vendor HDR→SDR).</summary>
    public bool SupportsTonemapOpenCL { get; set; }

    /// <summary>AV1 hardware encode support.</summary>
    public bool SupportsAv1Nvenc { get; set; }
    public bool SupportsAv1Qsv { get; set; }
    public bool SupportsAv1Amf { get; set; }

    /// <summary>Encoder selected based on live detection: "nvenc" | "qsv" | "vaapi" | "amf" | "software".</summary>
    public string ActiveEncoder { get; set; } = "software";
}

/// <summary>
/// Resolved encoder arguments.
/// </summary>
public class EncoderSettings
{
    /// <summary>
    /// The defaults form a complete software libx264 profile using CRF quality, with HwAccel and
    /// HwAccelDevice left null.
    /// </summary>
    public string Name { get; set; } = "libx264";
    public string Type { get; set; } = "Software (CPU)";
    public string Encoder { get; set; } = "libx264";
    public string Preset { get; set; } = "veryfast";
    public bool UsesCRF { get; set; } = true;
    public string? HwAccel { get; set; }
    public string? HwAccelDevice { get; set; }
    public string PixelFormat { get; set; } = "yuv420p";
}
