/*
 * Plain data holders: one describes how a video is to be streamed, the other records one running
 * process with its files, timing and outcome.
 */
using System.Diagnostics;

namespace NexusM.Services
{
    public class SmartStreamResult
    {
        /// <summary>
        /// Type and Mode both default to "direct", while every URL stays null until set.
        /// </summary>
        public string Type { get; set; } = "direct";
        public string Mode { get; set; } = "direct";
        public string StreamUrl { get; set; } = null;
        public string PlaylistUrl { get; set; } = null;
        public string MasterPlaylistUrl { get; set; } = null;
        public string TranscodeId { get; set; } = null;
        public string Reason { get; set; } = null;
        public string Error { get; set; } = null;
        public double Duration { get; set; } = 0;
    }

    public class ActiveTranscode
    {
        public string TranscodeId { get; set; } = "";
        public int VideoId { get; set; }
        public Process Process { get; set; }
        public string InputFile { get; set; } = "";
        public string OutputFolder { get; set; } = "";
        public string PlaylistPath { get; set; } = "";
        public DateTime StartedAt { get; set; }
        /// <summary>
        /// LastActivityAt takes the current UTC time at construction; StartedAt keeps DateTime's
        /// default until assigned.
        /// </summary>
        public DateTime LastActivityAt { get; set; } = DateTime.UtcNow;
        public bool IsCompleted { get; set; } = false;
        /// <summary>
        /// ExitCode starts at -1 until a value is assigned.
        /// </summary>
        public int ExitCode { get; set; } = -1;
        public double Duration { get; set; } = 0;
        public string EncoderUsed { get; set; } = "";
        public string Mode { get; set; } = "";
        public bool WasStopped { get; set; } = false;
        public string LastStats { get; set; }
    }
}
