/*
 * Tests what happens at start-up: sample data is seeded once into Production, and data is moved
 * out of a legacy folder. Seeding creates script and batch folders for every known environment. It
 * also registers two sample scripts, a batch holding both and one phone book number, and a marker
 * then stops a second run. The legacy test depends on TestSetup having prepared the old folder
 * before AppPaths was first read.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ConnectIVRTester.Tests;

public class StartTests
{
    [Fact]
    public void AFirstLaunchSeedsTheSampleScriptsBatchAndTestNumberIntoProductionOnce()
    {
        // As MainWindow starts: load the environments, then seed.
        var settings = EnvironmentManager.Load();
        // The current environment is set from the loaded settings before SeedIfNeeded runs, as at
        // start-up.
        EnvironmentContext.Current = settings.CurrentEnvironment;
        SampleDataSeeder.SeedIfNeeded();

        foreach (string env in settings.Environments)
        {
            Assert.True(Directory.Exists(AppPaths.ScriptsDir(env)));
            Assert.True(Directory.Exists(AppPaths.BatchDir(env)));
        }

        EnvironmentContext.Current = "Production";
        var registry = AppRegistry.Load();
        var scripts = registry.Scripts.Select(s => s.Name).ToList();
        Assert.Equal(new[] { "5550100199-TestNumber - Test 1", "5550100199-TestNumber - Test 2" }, scripts);
        var batchEntry = Assert.Single(registry.Batches);
        Assert.Equal("Batch-Test 1", batchEntry.Name);

        var batch = BatchFile.Load(batchEntry.FilePath);
        // The batch lists the same two scripts, in the same order, as the registry.
        Assert.Equal(scripts, batch.Scripts.Select(s => s.Name));
        foreach (var scriptRef in batch.Scripts)
        {
            var script = ScriptFile.Load(scriptRef.FilePath);
            Assert.Equal("5550100199", script.PhoneNumber);
            Assert.NotEmpty(script.Steps);
            Assert.All(script.Steps, s => Assert.True(System.Enum.TryParse<StepType>(s.Type, out _)));
        }

        Assert.Equal("5550100199", Assert.Single(PhoneBook.Load().Entries).Number);

        // The marker keeps a second start from seeding again.
        File.Delete(PhoneBook.FilePath);
        SampleDataSeeder.SeedIfNeeded();
        // The phone book stays empty, which shows the second call skipped seeding instead of
        // rebuilding the deleted file.
        Assert.Empty(PhoneBook.Load().Entries);
    }

    [Fact]
    public void TheLegacyDataFolderIsMovedAndItsSavedPathsRewritten()
    {
        // TestSetup laid a legacy folder before anything read AppPaths.
        string newRoot = Path.Combine(TestSetup.ConfigHome, AppPaths.AppFolderName);
        Assert.Equal(newRoot, AppPaths.AppDataRoot);
        Assert.False(Directory.Exists(TestSetup.LegacyRoot));

        string json = File.ReadAllText(Path.Combine(newRoot, "Production", "legacy.json"));
        // A saved path equal to the old root is rewritten to the new root. One that only begins
        // with the old root's text, here the old root with Old appended, is left unchanged.
        Assert.Contains($"\"RecordingsFolder\":\"{newRoot}\"", json);
        Assert.Contains($"\"Other\":\"{TestSetup.LegacyRoot}Old\"", json);
    }
}
