using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ConnectIVRTester;

public class LogSettings
{
    /// <summary>Where to save the rolling log file. Empty means "use the default".</summary>
    public string? LogFilePath { get; set; }

    /// <summary>True means no log file is written at all.</summary>
    public bool LoggingDisabled { get; set; }

    /// <summary>
    /// Always under the Production environment, whichever environment is current.
    /// </summary>
    public static string DefaultLogFilePath =>
        Path.Combine(AppPaths.LogsDir("Production"), "DialScript-log.txt");

    /// <summary>The path the logger should actually use right now, or null when logging is off.</summary>
    [JsonIgnore]
    public string? EffectiveLogFilePath => LoggingDisabled
        ? null
        : string.IsNullOrWhiteSpace(LogFilePath) ? DefaultLogFilePath : LogFilePath;

    public static string FilePath => Path.Combine(AppPaths.AppDataRoot, "logsettings.json");

    public static LogSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A JSON null yields null and falls back to defaults; unlike EnvironmentManager,
                // defaults are not saved.
                var s = JsonSerializer.Deserialize<LogSettings>(json, opts);
                if (s != null)
                    return s;
            }
        }
        catch { }
        return new LogSettings();
    }

    /// <summary>
    /// Save is not guarded, so I/O errors reach the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json);
    }
}
