/*
 * Exercises script and batch files from end to end. It writes a script built from steps, registers
 * it in AppRegistry, finds it by search and loads it back. It also groups scripts into a batch,
 * moves a batch file and places a call for a batch's script. SaveScript writes the file and then
 * loads, updates and saves the registry, so each call leaves the registry on disk up to date. A
 * file holding only null is refused with InvalidDataException, and registry names match regardless
 * of case.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ConnectIVRTester.Tests;

public class ScriptAndBatchTests
{
    /// <summary>As SaveScript_Click: the builder's steps written to a file and registered by its name.</summary>
    private static string SaveScript(string folder, string name, string number, params Step[] steps)
    {
        string path = Path.Combine(folder, name + ".json");
        new ScriptFile
        {
            // Step types are stored as enum names and read back with Enum.Parse, which throws on a
            // name StepType no longer has.
            PhoneNumber = number,
            LogFilePath = string.Empty,
            RecordingsFolder = "/recordings/" + name,
            Steps = steps.Select(s => new ScriptStepData { Type = s.Type.ToString(), Value = s.Value, PauseSecondsBefore = s.PauseSecondsBefore }).ToList()
        }.Save(path);
        // The registry is reloaded from disk each time rather than held, so scripts saved earlier
        // in the same test are kept.
        var registry = AppRegistry.Load();
        registry.AddOrUpdateScript(name, path);
        registry.Save();
        return path;
    }

    [Fact]
    public void ASavedScriptIsFoundBySearchAndLoadsWithItsStepsLogAndRecordingFolder()
    {
        string env = TestSetup.UseNewEnvironment();
        Directory.CreateDirectory(AppPaths.ScriptsDir(env));
        SaveScript(AppPaths.ScriptsDir(env), "5551234567-Menu", "5551234567",
            new Step { Type = StepType.Numeric, Value = "1#" },
            new Step { Type = StepType.Voice, Value = "yes", PauseSecondsBefore = 5 },
            new Step { Type = StepType.HangUp });

        // menu finds 5551234567-Menu, so search matches part of a name regardless of case.
        var entry = Assert.Single(AppRegistry.Load().SearchScripts("menu"));
        var loaded = ScriptFile.Load(entry.FilePath);
        Assert.Equal("5551234567", loaded.PhoneNumber);
        Assert.Equal(string.Empty, loaded.LogFilePath);
        Assert.Equal("/recordings/5551234567-Menu", loaded.RecordingsFolder);
        Assert.Equal(new[] { StepType.Numeric, StepType.Voice, StepType.HangUp }, loaded.Steps.Select(s => Enum.Parse<StepType>(s.Type)));
        // A HangUp step saved with no value comes back as an empty string, not null.
        Assert.Equal(new[] { "1#", "yes", "" }, loaded.Steps.Select(s => s.Value));
        Assert.Equal(5, loaded.Steps[1].PauseSecondsBefore);
    }

    [Fact]
    public void ChangingAStepsTypeClearsItsValue()
    {
        var step = new Step { Value = "123" };
        // A new step starts as Numeric. Setting the same type again keeps the value; only a real
        // change of type clears it.
        Assert.Equal(StepType.Numeric, step.Type);
        step.Type = StepType.Numeric;
        Assert.Equal("123", step.Value);
        step.Type = StepType.Voice;
        Assert.Equal(string.Empty, step.Value);
    }

    [Fact]
    public void ImportRefusesAnEmptyFileAndRegistersAGoodOneByFileNameReplacingANameThatDiffersInCase()
    {
        TestSetup.UseNewEnvironment();
        string shared = TestSetup.NewFolder("shared");
        string empty = Path.Combine(shared, "Broken.json");
        // The JSON literal null gives no object, and Load reports that as InvalidDataException
        // instead of returning null.
        File.WriteAllText(empty, "null");
        Assert.Throws<InvalidDataException>(() => ScriptFile.Load(empty));

        var registry = AppRegistry.Load();
        // menu and Menu differ only in case, so importing Menu must replace this entry rather than
        // add a second one.
        registry.AddOrUpdateScript("menu", "old.json");
        registry.AddOrUpdateScript("alpha", "alpha.json");
        registry.Save();

        // As ImportScript_Click: load to validate, then register under the file's name.
        string imported = Path.Combine(shared, "Menu.json");
        new ScriptFile { PhoneNumber = "5551234567" }.Save(imported);
        ScriptFile.Load(imported);
        registry = AppRegistry.Load();
        registry.AddOrUpdateScript(Path.GetFileNameWithoutExtension(imported), imported);
        registry.Save();

        var reloaded = AppRegistry.Load();
        // An empty query returns every script, sorted regardless of case: alpha comes before Menu,
        // which an ordinal sort would reverse, and the old menu entry is gone.
        Assert.Equal(new[] { "alpha", "Menu" }, reloaded.SearchScripts("").Select(e => e.Name));
        Assert.Equal(imported, Assert.Single(reloaded.SearchScripts("MEN")).FilePath);
    }

    [Fact]
    public void ASavedBatchListsItsScriptsInOrderAndKeepsItsNameWhenMoved()
    {
        string env = TestSetup.UseNewEnvironment();
        string scripts = TestSetup.NewFolder("scripts");
        string first = SaveScript(scripts, "B-first", "5551234567", new Step { Value = "1" });
        string second = SaveScript(scripts, "A-second", "5559876543", new Step { Value = "2" });
        Directory.CreateDirectory(AppPaths.BatchDir(env));

        // As SaveBatch_Click: the checked scripts, in checklist order.
        string batchPath = Path.Combine(AppPaths.BatchDir(env), "Batch-Two.json");
        // The batch keeps the order it was given, B-first before A-second, not the alphabetical
        // order.
        new BatchFile { Scripts = { new() { Name = "B-first", FilePath = first }, new() { Name = "A-second", FilePath = second } } }.Save(batchPath);
        var registry = AppRegistry.Load();
        registry.AddOrUpdateBatch("Batch-Two", batchPath);
        registry.Save();

        var entry = Assert.Single(AppRegistry.Load().SearchBatches("two"));
        Assert.Equal(new[] { "B-first", "A-second" }, BatchFile.Load(entry.FilePath).Scripts.Select(s => s.Name));

        // As ChangeBatchLocation_Click: copy, check it loads, re-register under the same name.
        string moved = Path.Combine(TestSetup.NewFolder("moved"), "Batch-Two.json");
        File.Copy(entry.FilePath, moved);
        BatchFile.Load(moved);
        registry = AppRegistry.Load();
        // Registering again under the same name only updates the path, so Batches still holds one
        // entry.
        registry.AddOrUpdateBatch(entry.Name, moved);
        registry.Save();
        Assert.Equal(moved, Assert.Single(AppRegistry.Load().Batches).FilePath);

        // The original file still exists after the copy; overwriting it with null shows that
        // BatchFile.Load validates in the same way ScriptFile.Load does.
        File.WriteAllText(batchPath, "null");
        Assert.Throws<InvalidDataException>(() => BatchFile.Load(batchPath));
    }

    [Fact]
    public async Task ABatchsScriptIsPlacedWithItsStepsAndARefusedKeyIsReported()
    {
        TestSetup.UseNewEnvironment();
        string folder = TestSetup.NewFolder("run");
        string batchPath = Path.Combine(folder, "Batch-Run.json");
        new BatchFile { Scripts = { new() { Name = "One", FilePath = SaveScript(folder, "One", "5551234567", new Step { Value = "1" }) } } }.Save(batchPath);
        using var standIn = new TestSetup.StandIn();
        // Even with a well-formed key, the call below comes back refused: InvalidKey is set,
        // LimitReached stays false and there is no CallSid.
        DemoConfig.SaveKey("DS-ABCD-EFGH-JKLM");

        // As RunBatchCoreAsync: load the batch, then each script, and place its call.
        var script = ScriptFile.Load(BatchFile.Load(batchPath).Scripts[0].FilePath);
        var steps = script.Steps.Select(s => new Step { Type = Enum.Parse<StepType>(s.Type), Value = s.Value }).ToList();
        // Scripts store ten digits, so +1 is put in front to dial.
        var result = await new TwilioClient().PlaceCallAsync("+1" + script.PhoneNumber, steps, record: true);
        Assert.False(result.Success);
        Assert.True(result.InvalidKey);
        Assert.False(result.LimitReached);
        Assert.Null(result.CallSid);
    }
}
