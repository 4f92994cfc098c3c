using System.IO;
using System.Text.Json;

namespace ConnectIVRTester
{
    public class PlaybackSettings
    {
        // Whether to play back the captured audio as soon as a CALL statement finishes.
        // On by default.
        public bool PlayRecordingWhenFinished { get; set; } = true;

        /// <summary>
        /// This file lives in the app data root rather than an environment folder, so the setting
        /// is shared across all environments.
        /// </summary>
        public static string FilePath => Path.Combine(AppPaths.AppDataRoot, "playbacksettings.json");

        /// <summary>
        /// A missing or bad file falls back to the defaults, which means playback stays on.
        /// </summary>
        public static PlaybackSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);
                    var loaded = JsonSerializer.Deserialize<PlaybackSettings>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (loaded != null) return loaded;
                }
            }
            catch { /* fall through to defaults */ }
            return new PlaybackSettings();
        }

        /// <summary>
        /// Failures are swallowed, so the caller can't tell whether the setting was saved, and the
        /// next Load may return the earlier value.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* not persisted this run */ }
        }
    }
}
