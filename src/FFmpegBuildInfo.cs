namespace NexusM.Services;

/// <summary>
/// Completeness-based build detection for FFmpeg builds.
///
/// Build types:
///   Full Build   = libx264 + zimg present
///   Custom Build = Full Build + GPU tone mapping (tonemapx, tonemap_cuda or libplacebo)
///   btbN         = Full Build (fallback)
///   NONE         = missing libx264 or zimg
/// </summary>
public class FFmpegBuildInfo
{
    public bool HasLibx264 { get; set; }
    /// <summary>
    /// Not needed for any build type; without libx265 a build is still Full when libx264 and zimg
    /// are present.
    /// </summary>
    public bool HasLibx265 { get; set; }
    public bool HasLibzimg { get; set; }
    public bool HasNvenc { get; set; }
    public bool HasNvdec { get; set; }
    public bool HasAmf { get; set; }
    public bool HasVaapi { get; set; }
    public bool HasQsv { get; set; }
    public bool HasTonemapx { get; set; }
    public bool HasToneMapCuda { get; set; }
    public bool HasLibplacebo { get; set; }
    /// <summary>
    /// OpenCL and VAAPI tone mapping are recorded but never make a build Custom; only tonemapx,
    /// tonemap_cuda or libplacebo do.
    /// </summary>
    public bool HasOpenClTonemap { get; set; }
    public bool HasVaapiTonemap { get; set; }

    /// <summary>
    /// Full Build: libx264 and zimg are present.
    /// </summary>
    public bool IsFullBuild => HasLibx264 && HasLibzimg;

    /// <summary>
    /// Custom Build: Full Build + GPU tone mapping (tonemapx, tonemap_cuda, libplacebo).
    /// </summary>
    public bool IsCustomBuild => IsFullBuild && (HasTonemapx || HasToneMapCuda || HasLibplacebo);

    /// <summary>
    /// btbN Build: fallback, same check as the Full Build.
    /// </summary>
    public bool IsBtbNFullBuild => IsFullBuild;

    /// <summary>
    /// Empty rather than null until a version is set.
    /// </summary>
    public string Version { get; set; } = "";
}
