/*
 * Samples machine and process load every 15 seconds in a hosted background service and keeps a
 * rolling three-hour history in a JSON file. ExecuteAsync first seeds baseline readings of
 * cumulative counters for system CPU, process CPU and network bytes. After that, each tick turns
 * the change since the previous reading into a rate and adds RAM figures. AppendAndPruneAsync then
 * rereads the whole file, appends the point, trims old entries and replaces the file through a
 * temporary copy. The metadata classes at the top are plain holders of media details and are not
 * touched by the collector.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NexusM.Services
{
    // ── Metadata result types (internal to BackgroundTasks) ──────────────────
    internal class MetadataResult
    {
        /// <summary>
        /// The text fields start as empty strings and the lists start empty, so readers need no
        /// null checks for them; the ID, URL, filename and collection members stay null until
        /// assigned.
        /// </summary>
        public string Overview { get; set; } = "";
        public string Genre { get; set; } = "";
        public string Director { get; set; } = "";
        public string Cast { get; set; } = "";
        public string ContentRating { get; set; } = "";
        public string TmdbId { get; set; }
        public string TvMazeId { get; set; }
        public string ImdbId { get; set; }
        public double Rating { get; set; }
        public List<CastMember> CastDetails { get; set; } = new();
        public List<DirectorMember> DirectorDetails { get; set; } = new();
        /// <summary>
        /// Writers reuse the DirectorMember shape of name, photo and ID.
        /// </summary>
        public List<DirectorMember> WriterDetails { get; set; } = new();
        public List<StudioEntry> StudioDetails { get; set; } = new();
        public string PosterUrl { get; set; }
        public string PosterFilename { get; set; }
        public string BackdropUrl { get; set; }
        public string BackdropFilename { get; set; }
        public int? CollectionId { get; set; }
        public string CollectionName { get; set; }
        public string CollectionPosterUrl { get; set; }
        public string CollectionPosterFilename { get; set; }
        public int? CollectionTotalCount { get; set; }
    }

    internal class CastMember
    {
        public string Name { get; set; } = "";
        public string Character { get; set; } = "";
        public string PhotoUrl { get; set; }
        public int? TmdbId { get; set; }
        /// <summary>
        /// Each new cast member defaults to "Acting" as its department and to a billing order of
        /// 999 until these are set.
        /// </summary>
        public string KnownForDepartment { get; set; } = "Acting";
        public double? Popularity { get; set; }
        public int BillingOrder { get; set; } = 999;
    }

    internal class DirectorMember
    {
        public string Name { get; set; } = "";
        public string PhotoUrl { get; set; }
        public int? TmdbId { get; set; }
    }

    internal class StudioEntry
    {
        public string Name { get; set; } = "";
        public string LogoUrl { get; set; }
        public int? TmdbId { get; set; }
        /// <summary>
        /// The logo extension is ".png" unless it is set otherwise.
        /// </summary>
        public string LogoExt { get; set; } = ".png";
    }

    // ── Metrics Collector ─────────────────────────────────────────────────────
    public class MetricsCollectorService : BackgroundService
    {
        private readonly ILogger<MetricsCollectorService> _logger;

        /// <summary>
        /// These are relative paths, so they resolve against the process working directory; the
        /// temporary file sits in the same folder as the final file.
        /// </summary>
        private static readonly string MetricsDir = Path.Combine("assets", "metrics");
        private static readonly string MetricsPath = Path.Combine(MetricsDir, "metrics.json");
        private static readonly string MetricsTmp = Path.Combine(MetricsDir, "metrics.tmp");

        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);
        /// <summary>
        /// At 15 seconds apart, 720 points cover exactly 10,800 seconds, so the count cap and the
        /// age cut agree when samples arrive on schedule.
        /// </summary>
        private const int MaxPoints = 720;
        private const int ThreeHoursSec = 10_800;

        /// <summary>
        /// Baselines of cumulative counters. Every sample subtracts them and then overwrites them,
        /// so they must be seeded before the first sample is taken.
        /// </summary>
        private long _prevCpuTotal, _prevCpuIdle;
        private long _prevWinKernel, _prevWinUser, _prevWinIdle;

        // Per-process CPU delta tracking
        private readonly Process _self = Process.GetCurrentProcess();
        private long _prevProcCpuTicks;
        private DateTime _prevProcSampleTime;

        // Network delta tracking
        private long _prevNetBytesSent, _prevNetBytesRecv;
        private DateTime _prevNetSampleTime;

        /// <summary>
        /// Points are written compact with camelCase names such as "ts", "ramUsed" and "netTxMbps",
        /// and null values are left out.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
            new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                    WriteIndented = false };

        // MemoryStatusEx for Windows
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// GetSystemTimes reports kernel time including idle time, which is why the Windows CPU
        /// sample subtracts idle from kernel plus user.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetSystemTimes(out FILETIME lpIdleTime, out FILETIME lpKernelTime, out FILETIME lpUserTime);

        [StructLayout(LayoutKind.Sequential)]
        private struct FILETIME { public int dwLowDateTime; public int dwHighDateTime; }

        public MetricsCollectorService(ILogger<MetricsCollectorService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Baselines are read before the first delay, so the first stored point measures a full
        /// interval rather than the whole time since boot. Only cancellation ends the loop; any
        /// other sampling error is logged and the next tick runs as usual.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Directory.CreateDirectory(MetricsDir);

            // Capture initial CPU tick for delta calculation
            if (OperatingSystem.IsLinux())
                ReadLinuxCpuRaw(out _prevCpuTotal, out _prevCpuIdle);
            else if (OperatingSystem.IsWindows())
                ReadWindowsCpuRaw(out _prevWinKernel, out _prevWinUser, out _prevWinIdle);

            _self.Refresh();
            _prevProcCpuTicks = _self.TotalProcessorTime.Ticks;
            _prevProcSampleTime = DateTime.UtcNow;

            ReadNetworkRaw(out _prevNetBytesSent, out _prevNetBytesRecv);
            _prevNetSampleTime = DateTime.UtcNow;

            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { return; }

            while (!stoppingToken.IsCancellationRequested)
            {
                // Sampling and file errors are caught here so a single bad tick does not stop the
                // service.
                try
                {
                    float cpu = SampleCpu();
                    var (ramUsed, ramTotal) = SampleRam();
                    float procCpu = SampleProcessCpu();
                    int procRamMb = SampleProcessRamMb();
                    var (netTx, netRx) = SampleNetwork();
                    await AppendAndPruneAsync(DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        cpu, ramUsed, ramTotal, procCpu, procRamMb, netTx, netRx);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "MetricsCollector: error sampling metrics.");
                }

                try { await Task.Delay(Interval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Each call reads, changes and rewrites the whole history. It relies on points being in
        /// timestamp order, which holds because new points are always appended at the end.
        /// </summary>
        private static async Task AppendAndPruneAsync(
            long ts, float cpu, int ramUsed, int ramTotal,
            float procCpu, int procRamMb, float netTx, float netRx)
        {
            var list = new List<MetricPoint>();

            if (File.Exists(MetricsPath))
            {
                // If the file is unreadable or not valid JSON, the history restarts as an empty
                // list and the next write replaces the old file.
                try
                {
                    var raw = await File.ReadAllTextAsync(MetricsPath);
                    list = System.Text.Json.JsonSerializer.Deserialize<List<MetricPoint>>(raw, JsonOpts) ?? new();
                }
                catch { list = new List<MetricPoint>(); }
            }

            list.Add(new MetricPoint(ts, MathF.Round(cpu, 1), ramUsed, ramTotal,
                MathF.Round(procCpu, 1), procRamMb, MathF.Round(netTx, 3), MathF.Round(netRx, 3)));

            // With ts = 20,000 the cutoff is 9,200, so leading points stamped 9,199 or earlier are
            // removed. The scan stops at the first point that is not too old.
            long cutoff = ts - ThreeHoursSec;
            int cutIdx = 0;
            while (cutIdx < list.Count && list[cutIdx].Ts < cutoff) cutIdx++;
            if (cutIdx > 0) list.RemoveRange(0, cutIdx);

            // If more than 720 points remain, the oldest are dropped: 725 points lose the first 5.
            if (list.Count > MaxPoints)
                list.RemoveRange(0, list.Count - MaxPoints);

            string json = System.Text.Json.JsonSerializer.Serialize(list, JsonOpts);
            // Writing the temporary file first and then moving it over the target replaces
            // metrics.json in one step instead of rewriting it in place.
            await File.WriteAllTextAsync(MetricsTmp, json);
            File.Move(MetricsTmp, MetricsPath, overwrite: true);
        }

        private float SampleCpu()
        {
            if (OperatingSystem.IsLinux()) return SampleLinuxCpu();
            if (OperatingSystem.IsWindows()) return SampleWindowsCpu();
            // On any platform other than Linux or Windows, system CPU is always reported as 0.
            return 0f;
        }

        private float SampleLinuxCpu()
        {
            ReadLinuxCpuRaw(out long total, out long idle);
            long deltaTotal = total - _prevCpuTotal;
            long deltaIdle = idle - _prevCpuIdle;
            _prevCpuTotal = total;
            _prevCpuIdle = idle;
            // Example: with deltaTotal = 400 and deltaIdle = 300, the result is (400 − 300) / 400
            // × 100 = 25%. A zero or negative delta, such as after a failed read returned zeros,
            // gives 0 and stores the zeros as the new baseline.
            return deltaTotal <= 0 ? 0f : Math.Clamp(((float)(deltaTotal - deltaIdle) / deltaTotal) * 100f, 0f, 100f);
        }

        /// <summary>
        /// This reads the aggregate "cpu " line of /proc/stat. Fields after idle count only when
        /// present, and iowait counts as idle. On any parse or read error both outputs stay 0.
        /// </summary>
        private static void ReadLinuxCpuRaw(out long total, out long idle)
        {
            total = 0; idle = 0;
            try
            {
                var line = File.ReadLines("/proc/stat").FirstOrDefault(l => l.StartsWith("cpu "));
                if (line == null) return;
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 5) return;
                long user = long.Parse(parts[1]), nice = long.Parse(parts[2]),
                     system_ = long.Parse(parts[3]), idl = long.Parse(parts[4]),
                     iowait = parts.Length > 5 ? long.Parse(parts[5]) : 0,
                     irq = parts.Length > 6 ? long.Parse(parts[6]) : 0,
                     softirq = parts.Length > 7 ? long.Parse(parts[7]) : 0,
                     steal = parts.Length > 8 ? long.Parse(parts[8]) : 0;
                total = user + nice + system_ + idl + iowait + irq + softirq + steal;
                idle = idl + iowait;
            }
            catch { }
        }

        private float SampleWindowsCpu()
        {
            ReadWindowsCpuRaw(out long k, out long u, out long i);
            long dk = k - _prevWinKernel, du = u - _prevWinUser, di = i - _prevWinIdle;
            _prevWinKernel = k; _prevWinUser = u; _prevWinIdle = i;
            // Example: dk = 60, du = 40 and di = 50 give used = 50 and total = 100, which is 50%.
            long used = dk + du - di, total = dk + du;
            return total <= 0 ? 0f : Math.Clamp(((float)used / total) * 100f, 0f, 100f);
        }

        private static void ReadWindowsCpuRaw(out long kernel, out long user, out long idle)
        {
            kernel = 0; user = 0; idle = 0;
            if (!OperatingSystem.IsWindows()) return;
            if (!GetSystemTimes(out FILETIME idleFt, out FILETIME kernelFt, out FILETIME userFt)) return;
            idle = FileTimeToLong(idleFt); kernel = FileTimeToLong(kernelFt); user = FileTimeToLong(userFt);
        }

        /// <summary>
        /// The low half is cast to uint so a negative int does not sign-extend and overwrite the
        /// high 32 bits.
        /// </summary>
        private static long FileTimeToLong(FILETIME ft) => ((long)ft.dwHighDateTime << 32) | (uint)ft.dwLowDateTime;

        /// <summary>CPU usage of the current process as a 0-100% of all cores.</summary>
        private float SampleProcessCpu()
        {
            var now = DateTime.UtcNow;
            _self.Refresh();
            long currentTicks = _self.TotalProcessorTime.Ticks;
            double elapsed = (now - _prevProcSampleTime).TotalSeconds;
            double deltaCpu = (currentTicks - _prevProcCpuTicks) / (double)TimeSpan.TicksPerSecond;
            _prevProcCpuTicks = currentTicks;
            _prevProcSampleTime = now;
            if (elapsed <= 0) return 0f;
            // Example: 3 s of CPU time over 15 s elapsed on 4 cores gives 3 / 15 / 4 × 100 = 5%.
            // The value is clamped to the range 0 to 100.
            return Math.Clamp((float)(deltaCpu / elapsed / Environment.ProcessorCount * 100.0), 0f, 100f);
        }

        /// <summary>Working set of the current process in MB.</summary>
        private int SampleProcessRamMb()
        {
            _self.Refresh();
            // Integer division truncates, so 150,000,000 bytes becomes 143 MB.
            return (int)(_self.WorkingSet64 / 1_048_576);
        }

        private static (int used, int total) SampleRam()
        {
            if (OperatingSystem.IsLinux()) return ReadLinuxMemInfo();
            if (OperatingSystem.IsWindows()) return ReadWindowsMemory();
            // Fallback: use GC total available memory
            var gcInfo = GC.GetGCMemoryInfo();
            long totalBytes = gcInfo.TotalAvailableMemoryBytes;
            return (0, (int)(totalBytes / 1_048_576));
        }

        private static (int used, int total) ReadLinuxMemInfo()
        {
            long memTotal = 0, memAvailable = 0;
            try
            {
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    if (line.StartsWith("MemTotal:")) memTotal = ParseMemInfoKb(line);
                    else if (line.StartsWith("MemAvailable:")) memAvailable = ParseMemInfoKb(line);
                    // The loop stops once both values are found. A value that is missing stays 0,
                    // so a missing MemAvailable makes used equal to total.
                    if (memTotal > 0 && memAvailable > 0) break;
                }
            }
            catch { }
            return ((int)((memTotal - memAvailable) / 1024), (int)(memTotal / 1024));
        }

        private static long ParseMemInfoKb(string line)
        {
            var parts = line.Split(':', StringSplitOptions.TrimEntries);
            if (parts.Length < 2) return 0;
            // A line such as "MemTotal:  16303836 kB" yields 16303836. A value that cannot be
            // parsed yields 0.
            if (!long.TryParse(parts[1].Replace("kB", "").Trim(), out long kb)) return 0;
            return kb;
        }

        private static (int used, int total) ReadWindowsMemory()
        {
            // GlobalMemoryStatusEx requires dwLength to be set to the struct size before the call.
            // On failure, both values are reported as 0.
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (!GlobalMemoryStatusEx(ref m)) return (0, 0);
            int totalMb = (int)(m.ullTotalPhys / 1_048_576),
                availMb = (int)(m.ullAvailPhys / 1_048_576);
            return (totalMb - availMb, totalMb);
        }

        /// <summary>Current network throughput in MB/s (tx, rx) from adapter IP statistics.</summary>
        private (float tx, float rx) SampleNetwork()
        {
            var now = DateTime.UtcNow;
            ReadNetworkRaw(out long sent, out long recv);
            double elapsed = (now - _prevNetSampleTime).TotalSeconds;
            float txMbps = 0f, rxMbps = 0f;
            if (elapsed > 0)
            {
                // Example: 15,728,640 bytes sent over 15 s gives 1.0 MB/s. Math.Max turns a
                // negative delta, such as after an interface drops out of the sum, into 0.
                txMbps = Math.Max(0f, (float)((sent - _prevNetBytesSent) / elapsed / (1024.0 * 1024.0)));
                rxMbps = Math.Max(0f, (float)((recv - _prevNetBytesRecv) / elapsed / (1024.0 * 1024.0)));
            }
            _prevNetBytesSent = sent;
            _prevNetBytesRecv = recv;
            _prevNetSampleTime = now;
            return (MathF.Round(txMbps, 3), MathF.Round(rxMbps, 3));
        }

        /// <summary>
        /// This sums counters over all interfaces that are up and not loopback. Any exception
        /// leaves both totals at 0.
        /// </summary>
        private static void ReadNetworkRaw(out long bytesSent, out long bytesRecv)
        {
            bytesSent = 0; bytesRecv = 0;
            try
            {
                foreach (var iface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (iface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    if (iface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    var stats = iface.GetIPStatistics();
                    bytesSent += stats.BytesSent;
                    bytesRecv += stats.BytesReceived;
                }
            }
            catch { }
        }

        /// <summary>
        /// One stored history entry, serialized with camelCase property names; Ts is a Unix time in
        /// seconds.
        /// </summary>
        private sealed record MetricPoint(
            long Ts, float Cpu, int RamUsed, int RamTotal,
            float ProcCpu, int ProcRamMb, float NetTxMbps, float NetRxMbps);
    }
}
