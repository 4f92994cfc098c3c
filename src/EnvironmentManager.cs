using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace ConnectIVRTester;

public static class EnvironmentContext
{
    private static readonly AsyncLocal<string?> FlowEnvironment = new();
    private static string _current = "Production";

    /// <summary>
    /// Not loaded from EnvironmentSettings here; callers must keep the two in step. Inside a flow
    /// given its own environment by <see cref="SetForThisFlow"/>, reads give that one instead.
    /// </summary>
    public static string Current { get => FlowEnvironment.Value ?? _current; set => _current = value; }

    /// <summary>
    /// Gives the calling async flow its own environment, so UI handlers that run during a scheduled
    /// run's awaits keep the user's. Null goes back to the user's environment.
    /// </summary>
    public static void SetForThisFlow(string? environment) => FlowEnvironment.Value = environment;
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
        // An unreadable or invalid file is kept, so a briefly locked or damaged file does not lose
        // the saved environments; this run uses the defaults.
        catch { return new EnvironmentSettings(); }
        // Reached on a missing or empty file; the defaults overwrite whatever file was there.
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
