/*
 * Checks that each environment's data is kept apart and that the environments list falls back to
 * its defaults. The first test writes a phone book, a script registry, a schedule and a recordings
 * folder under one environment. It then switches to a fresh environment, where everything is empty
 * and every file path sits in that environment's folder. Finally it sets
 * EnvironmentContext.Current back and reads the originals again. The second test puts the shared
 * environments file into three bad states and restores whatever copy was there before.
 */
using System.IO;
using Xunit;

namespace ConnectIVRTester.Tests;

public class EnvironmentTests
{
    [Fact]
    public void EachEnvironmentKeepsItsOwnPhoneBookScriptsSchedulesAndRecordingFolder()
    {
        // UseNewEnvironment returns the name of the environment it makes current, and keeping that
        // name lets the test come back here later.
        string first = TestSetup.UseNewEnvironment();
        var book = new PhoneBook();
        book.AddNumber("5551234567", "First line");
        book.Save();
        var registry = new AppRegistry();
        registry.AddOrUpdateScript("First script", "first.json");
        registry.Save();
        ScheduledBatchRunsManager.Save(new ScheduledBatchRunsData { Runs = { new ScheduledBatchRun { Name = "First run" } } });
        new RecordingSettings { RecordingsFolder = "/recordings/first" }.Save();

        string second = TestSetup.UseNewEnvironment();
        Assert.Empty(PhoneBook.Load().Entries);
        Assert.Empty(AppRegistry.Load().Scripts);
        Assert.Empty(ScheduledBatchRunsManager.Load().Runs);
        Assert.Null(RecordingSettings.Load().RecordingsFolder);
        // FilePath is read after the switch, and the first environment was used before it, so each
        // path must follow the current environment rather than being fixed on first use.
        foreach (string path in new[] { PhoneBook.FilePath, AppRegistry.FilePath, ScheduledBatchRunsManager.FilePath, RecordingSettings.FilePath })
            Assert.Equal(AppPaths.EnvironmentDir(second), Path.GetDirectoryName(path));

        // Setting Current directly, without creating anything, is enough for Load to read the
        // first environment's files again.
        EnvironmentContext.Current = first;
        Assert.Equal("First line", Assert.Single(PhoneBook.Load().Entries).Description);
        Assert.Equal("First script", Assert.Single(AppRegistry.Load().Scripts).Name);
        Assert.Equal("First run", Assert.Single(ScheduledBatchRunsManager.Load().Runs).Name);
        Assert.Equal("/recordings/first", RecordingSettings.Load().RecordingsFolder);
    }

    [Fact]
    public void AMissingEmptyOrCorruptEnvironmentsFileGivesTheDefaultsAndAnAddedOneIsKept()
    {
        // environments.json sits at the data root, outside any environment, so it is shared; its
        // content is saved here and put back in finally.
        string path = Path.Combine(AppPaths.AppDataRoot, "environments.json");
        string? saved = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            // A null entry means the file is deleted; the other two are a valid file with an empty
            // list and text that is not JSON.
            foreach (string? content in new[] { null, "{\"Environments\": []}", "{ not json" })
            {
                if (content == null) File.Delete(path); else File.WriteAllText(path, content);
                var defaults = EnvironmentManager.Load();
                Assert.Equal(new[] { "Production", "Development", "Integration" }, defaults.Environments);
                Assert.Equal("Production", defaults.CurrentEnvironment);
                // A missing or empty file is replaced by the defaults; an unreadable one is kept.
                if (content == "{ not json") Assert.Equal(content, File.ReadAllText(path));
                else Assert.Contains("Integration", File.ReadAllText(path));
            }

            // As AddEnvironment_Click: add the name, make it current, save.
            var settings = EnvironmentManager.Load();
            settings.Environments.Add("QA");
            settings.CurrentEnvironment = "QA";
            EnvironmentManager.Save(settings);
            var loaded = EnvironmentManager.Load();
            Assert.Equal("QA", loaded.CurrentEnvironment);
            // Three defaults plus QA make four, showing the added name was saved beside the
            // defaults rather than replacing them.
            Assert.Equal(4, loaded.Environments.Count);
        }
        finally
        {
            if (saved == null) File.Delete(path); else File.WriteAllText(path, saved);
        }
    }
}
