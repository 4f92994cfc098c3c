/*
 * Result holders for recording lookups and downloads: one lists recordings by Sid and status, the
 * other carries downloaded bytes, each with a Success flag and optional error.
 */
using System.Collections.Generic;

namespace ConnectIVRTester
{
    public class TwilioRecordingInfo
    {
        public string Sid { get; set; } = string.Empty;
        public string? Status { get; set; }
    }

    public class TwilioRecordingsResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public List<TwilioRecordingInfo> Recordings { get; set; } = new();
    }

    public class TwilioDownloadResult
    {
        public bool Success { get; set; }
        public byte[]? Data { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
