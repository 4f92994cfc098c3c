/*
 * Keeps a per-environment index from script and batch names to their file paths, stored as
 * registry.json in the folder for EnvironmentContext.Current. Loading is forgiving and yields an
 * empty registry on failure, while Save creates the folder and lets errors through. Additions and
 * searches only change or read the in-memory lists; nothing is written until Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ConnectIVRTester
{
    public class RegistryEntry
    {
        public string Name { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public DateTime SavedAt { get; set; } = DateTime.Now;
    }

    public class AppRegistry
    {
        public List<RegistryEntry> Scripts { get; set; } = new();
        public List<RegistryEntry> Batches { get; set; } = new();

        public static string FilePath => Path.Combine(AppPaths.EnvironmentDir(EnvironmentContext.Current), "registry.json");

        public static AppRegistry Load()
        {
            // Unreadable text, malformed JSON or a null literal produce an empty registry, as a
            // missing file does.
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var reg = JsonSerializer.Deserialize<AppRegistry>(json, JsonOptions.CaseInsensitive);
                    if (reg != null) return reg;
                }
            }
            catch { }
            return new AppRegistry();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }

        public void AddOrUpdateScript(string name, string filePath)
        {
            // Names are unique ignoring case: adding "main" over an existing "Main" removes the
            // old entry and appends the new one with a fresh SavedAt, at the end of the list.
            Scripts.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            Scripts.Add(new RegistryEntry { Name = name, FilePath = filePath, SavedAt = DateTime.Now });
        }

        public void AddOrUpdateBatch(string name, string filePath)
        {
            Batches.RemoveAll(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            Batches.Add(new RegistryEntry { Name = name, FilePath = filePath, SavedAt = DateTime.Now });
        }

        public List<RegistryEntry> SearchScripts(string query) => Search(Scripts, query);
        public List<RegistryEntry> SearchBatches(string query) => Search(Batches, query);

        /// <summary>
        /// A blank query returns every entry. Otherwise, names containing the query in any case
        /// match, so "ivr" finds "Test IVR". Results are sorted by name into a new list.
        /// </summary>
        private static List<RegistryEntry> Search(List<RegistryEntry> entries, string query) =>
            (string.IsNullOrWhiteSpace(query) ? entries : entries.Where(e => e.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList())
            .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
