using System.IO;
using System.Text.Json;

namespace ConnectIVRTester
{
    // Persisted settings for the transcription service. Stored in the app data root rather than
    // per environment like scripts, batches and the registry.
    public class TranscriptionSettings
    {
        public bool Enabled { get; set; } = true;

        // Whisper model name recognized by Whisper.net - "base.en" by default.
        public string ModelName { get; set; } = "base.en";

        // Write a plain-text transcript file.
        public bool SaveTranscriptFile { get; set; } = true;

        /// <summary>
        /// Stored in the app data root, so the settings are shared by all environments.
        /// </summary>
        public static string FilePath => Path.Combine(AppPaths.AppDataRoot, "transcriptionsettings.json");

        public static TranscriptionSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var settings = JsonSerializer.Deserialize<TranscriptionSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (settings != null) return settings;
                }
            }
            catch { }
            return new TranscriptionSettings();
        }

        /// <summary>
        /// Failures are swallowed, so a failed save leaves the previous file and the caller is
        /// never told.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }
}
