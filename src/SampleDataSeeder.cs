using System;
using System.Collections.Generic;
using System.IO;

namespace ConnectIVRTester;

/// <summary>
/// Fills the Production environment with ready-to-use sample data on a tester's first launch, so
/// DialScript is not empty and nobody has to copy scripts in by hand: two phone scripts, the batch
/// that chains them, and a Test Number phone book entry.
///
/// Runs once per install (guarded by a marker file in AppData) and only adds its own
/// clearly-labelled sample items for the test number.
/// </summary>
public static class SampleDataSeeder
{
    private const string Script1Name = "5550100199-TestNumber - Test 1";
    private const string Script2Name = "5550100199-TestNumber - Test 2";
    private const string BatchName = "Batch-Test 1";
    private const string Script1FileName = "TestNumber - Test 1.json";
    private const string Script2FileName = "TestNumber - Test 2.json";
    private const string SeedEnvironment = "Production";

    private static string MarkerPath => Path.Combine(AppPaths.AppDataRoot, "sample_data_seeded.txt");

    /// <summary>No-op if it has already run once; safe to call on every app start.</summary>
    public static void SeedIfNeeded()
    {
        // The marker is written on success, on a missing bundle and on failure alike, so seeding
        // is never retried on a later start.
        if (File.Exists(MarkerPath)) return; // already seeded (or deliberately left alone - we only ever run once)

        // Make sure every environment's folders exist so the app is fully standalone no matter
        // which Environment a tester picks first - not just Production.
        foreach (string env in EnvironmentManager.Load().Environments)
        {
            Directory.CreateDirectory(AppPaths.EnvironmentDir(env));
            Directory.CreateDirectory(AppPaths.ScriptsDir(env));
            Directory.CreateDirectory(AppPaths.BatchDir(env));
            Directory.CreateDirectory(AppPaths.LogsDir(env));
            Directory.CreateDirectory(AppPaths.RecordingsDir(env));
        }

        // The registry and phone book below are loaded and saved while the current environment is
        // Production. The previous value is restored in finally, even on failure.
        string previousEnvironment = EnvironmentContext.Current;
        EnvironmentContext.Current = SeedEnvironment;
        try
        {
            string scriptsDir = Path.Combine(AppPaths.EnvironmentDir(SeedEnvironment), "SampleScripts");
            Directory.CreateDirectory(scriptsDir);

            string bundledDir = Path.Combine(AppContext.BaseDirectory, "SampleData");
            if (!Directory.Exists(bundledDir))
            {
                // Nothing bundled (shouldn't happen for a normal build, but be safe).
                File.WriteAllText(MarkerPath, "No bundled SampleData folder found next to the exe - nothing to seed.");
                return;
            }

            // Copy the bundled script files as-is - they're already in DialScript's own format.
            string? script1Path = CopyBundled(bundledDir, scriptsDir, Script1FileName);
            string? script2Path = CopyBundled(bundledDir, scriptsDir, Script2FileName);

            var registry = AppRegistry.Load();
            if (script1Path != null) registry.AddOrUpdateScript(Script1Name, script1Path);
            if (script2Path != null) registry.AddOrUpdateScript(Script2Name, script2Path);

            // The batch is written only when both scripts were copied, so it never references a
            // script that is absent.
            if (script1Path != null && script2Path != null)
            {
                // Write a batch that runs the two sample scripts in order and register it.
                var batch = new BatchFile
                {
                    Scripts = new List<BatchScriptRef>
                    {
                        new() { Name = Script1Name, FilePath = script1Path },
                        new() { Name = Script2Name, FilePath = script2Path }
                    }
                };
                string batchPath = Path.Combine(scriptsDir, "Batch-Test 1.json");
                batch.Save(batchPath);
                registry.AddOrUpdateBatch(BatchName, batchPath);
            }

            registry.Save();

            // Phone book: only seed the Test Number if a tester has no entries yet of their own.
            var phoneBook = PhoneBook.Load();
            // A phone book that already has any entry is left untouched.
            if (phoneBook.Entries.Count == 0)
            {
                phoneBook.AddNumber("5550100199", "Test Number (555)010-0199");
                phoneBook.Save();
            }

            File.WriteAllText(MarkerPath, $"Seeded sample data at {DateTime.Now}");
        }
        catch (Exception ex)
        {
            // The nested try keeps a failure to write the marker from escaping; in that case the
            // next start tries again.
            try { File.WriteAllText(MarkerPath, "Seeding failed: " + ex.Message); } catch { }
        }
        finally
        {
            EnvironmentContext.Current = previousEnvironment;
        }
    }

    private static string? CopyBundled(string bundledDir, string destDir, string fileName)
    {
        string sourcePath = Path.Combine(bundledDir, fileName);
        // Returns null when the bundled file is absent, which the caller uses to skip registering
        // that script.
        if (!File.Exists(sourcePath)) return null;
        string destPath = Path.Combine(destDir, fileName);
        File.Copy(sourcePath, destPath, overwrite: true);
        return destPath;
    }
}
