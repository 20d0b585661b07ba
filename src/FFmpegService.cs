using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace NexusM.Services;

/// <summary>
/// Runs the ffmpeg and ffprobe programs found on PATH.
/// </summary>
public class FFmpegService
{
    public bool IsAvailable { get; } = IsOnPath("ffmpeg");
    public bool IsProbeAvailable { get; } = IsOnPath("ffprobe");

    /// <summary>ffprobe's JSON description of the file's format and streams, or null.</summary>
    public async Task<JsonDocument?> ProbeAsync(string path)
    {
        var (ok, output) = await RunAsync("ffprobe", "-v", "quiet", "-print_format", "json", "-show_format", "-show_streams", path);
        return ok ? JsonDocument.Parse(output) : null;
    }

    /// <summary>Writes the frame at the given second to output; true when it was written.</summary>
    public async Task<bool> GenerateThumbnailAsync(string input, string output, double seconds)
    {
        var (ok, _) = await RunAsync("ffmpeg", "-v", "error", "-y", "-ss", seconds.ToString(CultureInfo.InvariantCulture),
            "-i", input, "-frames:v", "1", output);
        return ok && File.Exists(output);
    }

    private static async Task<(bool ok, string output)> RunAsync(string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        await stderr;
        return (process.ExitCode == 0, await stdout);
    }

    private static bool IsOnPath(string program) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(dir => File.Exists(Path.Combine(dir, program)) || File.Exists(Path.Combine(dir, program + ".exe")));
}

/// <summary>GPU makers that GpuDetectionResult reports on.</summary>
public enum GpuVendor { None, Nvidia, Intel, Amd }

/// <summary>Hardware encoders found in the FFmpeg binary.</summary>
[Flags]
public enum HwEncoderFlags { None = 0, Nvenc = 1, Qsv = 2, Vaapi = 4, Amf = 8 }
