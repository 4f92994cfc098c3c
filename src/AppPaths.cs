/*
 * Resolves the per-user data folder once, moving an older folder to the new name on first use, and
 * builds each environment's subfolder paths under that root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ConnectIVRTester;

public static class AppPaths
{
    public const string AppFolderName = "DialScript";
    private const string LegacyAppFolderName = "CallFlowBench";

    public static string AppDataRoot { get; } = ResolveAppDataRoot();

    private static string ResolveAppDataRoot()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string newRoot = Path.Combine(appData, AppFolderName);
        string legacyRoot = Path.Combine(appData, LegacyAppFolderName);

        // The move is tried only when the new folder is missing and the old one exists; otherwise
        // the new root is used as is.
        if (Directory.Exists(newRoot) || !Directory.Exists(legacyRoot))
            return newRoot;

        // First run on the renamed app: carry the user's data over from the old location.
        try
        {
            Directory.Move(legacyRoot, newRoot);
        }
        catch
        {
            return legacyRoot; // could not move it; keep using the old location
        }

        // After the move, saved JSON settings may still hold the old folder's path, so those paths
        // are pointed at the new folder.
        RewriteSavedPaths(newRoot, legacyRoot, newRoot);
        return newRoot;
    }

    private static void RewriteSavedPaths(string root, string oldPath, string newPath)
    {
        string oldEscaped = oldPath.Replace("\\", "\\\\");                       // how JSON stores backslashes
        string newEscaped = newPath.Replace("\\", "\\\\");
        // The lookahead allows a match only before a backslash or closing quote, so a sibling
        // folder such as CallFlowBench2 is left unchanged.
        var pattern = new Regex(Regex.Escape(oldEscaped) + @"(?=\\|"")", RegexOptions.IgnoreCase);

        IEnumerable<string> files;
        // ToList forces enumeration inside the try, so directory errors end the rewrite here
        // rather than inside the loop.
        try { files = Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories).ToList(); }
        catch { return; }

        foreach (string file in files)
        {
            try
            {
                string text = File.ReadAllText(file);
                // A match evaluator is used so any $ in the new path is inserted literally rather
                // than read as a substitution.
                string updated = pattern.Replace(text, _ => newEscaped);
                if (updated != text)
                    File.WriteAllText(file, updated);
            }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// AppDataRoot is computed when first read, so the migration runs at most once per process.
    /// </summary>
    public static string EnvironmentDir(string environment)
        => Path.Combine(AppDataRoot, environment);

    public static string ScriptsDir(string environment)
        => Path.Combine(EnvironmentDir(environment), "Scripts");

    public static string BatchDir(string environment)
        => Path.Combine(EnvironmentDir(environment), "Batch");

    public static string LogsDir(string environment)
        => Path.Combine(EnvironmentDir(environment), "Logs");

    public static string RecordingsDir(string environment)
        => Path.Combine(EnvironmentDir(environment), "Recordings");
}
