using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ConnectIVRTester;

public static class EnvironmentContext
{
    /// <summary>
    /// Not loaded from EnvironmentSettings here; callers must keep the two in step.
    /// </summary>
    public static string Current { get; set; } = "Production";
}

public class EnvironmentSettings
{
    public List<string> Environments { get; set; } = new() { "Production", "Development", "Integration" };
    public string CurrentEnvironment { get; set; } = "Production";
}

public static class EnvironmentManager
{
    private static string FilePath => Path.Combine(AppPaths.AppDataRoot, "environments.json");

    public static EnvironmentSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var s = JsonSerializer.Deserialize<EnvironmentSettings>(json, opts);
                // An empty environment list counts as unusable and falls through to the defaults.
                if (s != null && s.Environments.Count > 0)
                    return s;
            }
        }
        catch { }
        // Reached on a missing, unreadable, invalid or empty file; the defaults overwrite whatever
        // file was there.
        var defaults = new EnvironmentSettings();
        // Save can throw here, outside the try, so Load is not exception-free.
        Save(defaults);
        return defaults;
    }

    public static void Save(EnvironmentSettings settings)
    {
        Directory.CreateDirectory(AppPaths.AppDataRoot);
        string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json);
    }
}
