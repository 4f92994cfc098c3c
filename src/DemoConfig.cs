using System;
using System.IO;

namespace ConnectIVRTester;

/// <summary>
/// Configuration for the demo key gate.
///
/// To point a testing build at a different endpoint without rebuilding, set DIALSCRIPT_API_URL
/// in the environment.
/// </summary>
public static class DemoConfig
{
    public const string DefaultApiBaseUrl = "https://api.product.example";

    public static string ApiBaseUrl
    {
        get
        {
            // A non-blank variable overrides the default; surrounding whitespace is trimmed.
            string env = Environment.GetEnvironmentVariable("DIALSCRIPT_API_URL");
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            return DefaultApiBaseUrl;
        }
    }

    // True only if someone forgot to swap in the real endpoint.
    public static bool ApiUrlLooksUnset => ApiBaseUrl.Contains("REPLACE_WITH");

    private static string KeyFilePath => Path.Combine(AppPaths.AppDataRoot, "demo-key.txt");

    /// <summary>
    /// Read once on first use of the class; later edits to the file are not seen until restart.
    /// </summary>
    private static string? _demoKey = LoadKeyFromDisk();
    public static string? DemoKey => _demoKey;
    public static bool HasKey => !string.IsNullOrWhiteSpace(_demoKey);

    private static string? LoadKeyFromDisk()
    {
        // A missing or unreadable file gives an empty key, so HasKey is false.
        try { return File.Exists(KeyFilePath) ? File.ReadAllText(KeyFilePath).Trim() : string.Empty; }
        catch { return string.Empty; }
    }

    public static void SaveKey(string key)
    {
        // Stored uppercase and trimmed, the same normalisation EnteredKey applies.
        _demoKey = key.Trim().ToUpperInvariant();
        Directory.CreateDirectory(AppPaths.AppDataRoot);
        File.WriteAllText(KeyFilePath, _demoKey);
    }

    public static void ClearKey()
    {
        // Memory is cleared even if deleting the file fails, so the key may reappear on next
        // start.
        _demoKey = string.Empty;
        try { if (File.Exists(KeyFilePath)) File.Delete(KeyFilePath); }
        catch { /* best effort */ }
    }
}
