/*
 * Defines the JSON shapes for saved scripts and batches and reads and writes each as a single
 * file. A ScriptFile holds a phone number, ordered steps with type, value and pause, and optional
 * log and recordings paths. A BatchFile lists named references to script file paths. Both load
 * case-insensitively through one shared options instance and save as indented JSON that replaces
 * the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ConnectIVRTester
{
    internal static class JsonOptions
    {
        /// <summary>
        /// Shared by the script, batch and registry loaders, so property-name matching ignores case
        /// in each of them.
        /// </summary>
        public static readonly JsonSerializerOptions CaseInsensitive = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    }

    public class ScriptStepData
    {
        public string Type { get; set; } = "Numeric";
        public string Value { get; set; } = string.Empty;
        public int PauseSecondsBefore { get; set; } = 3;
    }

    public class ScriptFile
    {
        public string PhoneNumber { get; set; } = string.Empty;
        public List<ScriptStepData> Steps { get; set; } = new();
        public string? LogFilePath { get; set; }
        public string? RecordingsFolder { get; set; }

        /// <summary>
        /// Read and parse errors propagate. Only a JSON null literal, which deserializes to null,
        /// becomes InvalidDataException.
        /// </summary>
        public static ScriptFile Load(string path) =>
            JsonSerializer.Deserialize<ScriptFile>(File.ReadAllText(path), JsonOptions.CaseInsensitive)
            ?? throw new InvalidDataException("Script file is empty or invalid.");

        public void Save(string path)
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Serialized with the file. A new instance stamps the current time, and Load replaces it
        /// with the stored value when one is present.
        /// </summary>
        public DateTime SavedAt { get; set; } = DateTime.Now;
    }

    public class BatchScriptRef
    {
        public string Name { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }

    public class BatchFile
    {
        public List<BatchScriptRef> Scripts { get; set; } = new();

        public static BatchFile Load(string path) =>
            JsonSerializer.Deserialize<BatchFile>(File.ReadAllText(path), JsonOptions.CaseInsensitive)
            ?? throw new InvalidDataException("Batch file is empty or invalid.");

        public void Save(string path)
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        public DateTime SavedAt { get; set; } = DateTime.Now;
    }

    public class CheckableScriptEntry
    {
        public string Name { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public bool IsChecked { get; set; }
    }
}
