/*
 * Stores a per-environment recordings folder as JSON and defines a transcript line with a
 * timestamped display form. Load reads the current environment's file and returns blank settings
 * if the file is missing, unreadable or holds null; Save creates the folder first and then
 * overwrites the file.
 */
using System;
using System.Text.Json;

namespace ConnectIVRTester
{
    // Where to save a copy of the audio captured during a CALL statement.
    public class RecordingSettings
    {
        public string RecordingsFolder { get; set; }

        /// <summary>
        /// Computed on each access, so it follows whatever environment is current when it is read.
        /// </summary>
        public static string FilePath => System.IO.Path.Combine(AppPaths.EnvironmentDir(EnvironmentContext.Current), "recordingsettings.json");

        public static RecordingSettings Load()
        {
            try
            {
                if (System.IO.File.Exists(FilePath))
                {
                    string json = System.IO.File.ReadAllText(FilePath);
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<RecordingSettings>(json,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A JSON literal null deserializes to null, so it is checked rather than
                    // returned.
                    if (loaded != null) return loaded;
                }
            }
            catch { /* fall through to a blank set of settings */ }
            return new RecordingSettings();
        }

        public void Save()
        {
            // Unlike Load, Save lets file-system exceptions reach the caller.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            string json = System.Text.Json.JsonSerializer.Serialize(this,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(FilePath, json);
        }
    }

    public class TranscriptLine
    {
        public string Speaker { get; set; } = string.Empty;
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public string Text { get; set; } = string.Empty;
        public bool IsTester { get; set; }
        public bool IsEstimated { get; set; }

        /// <summary>
        /// Minutes come from TotalMinutes and are not wrapped at 60, so an estimated Start of 3725
        /// seconds shows as "[~62:05] Speaker: Text".
        /// </summary>
        public override string ToString() => $"[{(IsEstimated ? "~" : "")}{(int)Start.TotalMinutes:00}:{Start.Seconds:00}] {Speaker}: {Text}";
    }
}
