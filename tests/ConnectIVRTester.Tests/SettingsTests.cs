/*
 * Checks the settings stores for transcription, playback, recordings and logging. It covers values
 * surviving a save and load, unreadable files giving the defaults, and how the effective log path
 * is chosen. The last test covers the text file written beside a recording from transcript lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ConnectIVRTester.Tests;

public class SettingsTests
{
    [Fact]
    public void TheTranscriptionAndPlaybackSwitchesAreKept()
    {
        // As TranscribeRecordingsCheckBox_Changed and PlayRecordingCheckBox_Changed.
        var transcription = TranscriptionSettings.Load();
        // Enabled defaults to true, as the corrupt-file test shows, so saving false is a real
        // change that must survive a reload.
        transcription.Enabled = false;
        transcription.Save();
        new PlaybackSettings { PlayRecordingWhenFinished = false }.Save();

        Assert.False(TranscriptionSettings.Load().Enabled);
        Assert.False(PlaybackSettings.Load().PlayRecordingWhenFinished);
    }

    [Fact]
    public void CorruptSettingsFilesGiveTheDefaults()
    {
        TestSetup.UseNewEnvironment();
        foreach (string path in new[] { TranscriptionSettings.FilePath, PlaybackSettings.FilePath, RecordingSettings.FilePath, LogSettings.FilePath })
        {
            // A new environment may not have its folder yet, so the folder is created before the
            // broken content is written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "{ not json");
        }

        Assert.True(TranscriptionSettings.Load().Enabled);
        Assert.Equal("base.en", TranscriptionSettings.Load().ModelName);
        Assert.True(PlaybackSettings.Load().PlayRecordingWhenFinished);
        Assert.Null(RecordingSettings.Load().RecordingsFolder);
        // With no readable file, EffectiveLogFilePath falls back to DefaultLogFilePath.
        Assert.Equal(LogSettings.DefaultLogFilePath, LogSettings.Load().EffectiveLogFilePath);
    }

    [Fact]
    public void TheLogFileIsTheChosenOneTheDefaultOrNoneWhenStopped()
    {
        // As ChooseLogLocation_Click, StopLogging_Click and a fresh install.
        new LogSettings { LogFilePath = "/logs/mine.txt" }.Save();
        Assert.Equal("/logs/mine.txt", LogSettings.Load().EffectiveLogFilePath);

        // With no path and LoggingDisabled set, there is no log file at all, not even the default.
        new LogSettings { LogFilePath = null, LoggingDisabled = true }.Save();
        Assert.Null(LogSettings.Load().EffectiveLogFilePath);

        // A LogSettings that was never saved has no path and logging on, so the default path is
        // used.
        Assert.Equal(LogSettings.DefaultLogFilePath, new LogSettings().EffectiveLogFilePath);
    }

    [Fact]
    public void ATranscriptIsSavedBesideTheRecordingWithItsLines()
    {
        string mp3 = Path.Combine(TestSetup.NewFolder("recordings"), "Call_20261214_100000.mp3");
        var lines = new List<TranscriptLine>
        {
            new() { Start = TimeSpan.FromSeconds(5), Speaker = "IVR", Text = "Press one" },
            new() { Start = new TimeSpan(1, 2, 5), Speaker = "Tester Numeric", Text = "1", IsEstimated = true }
        };

        string txt = RecordingTranscriber.SaveTranscriptFile(mp3, lines);
        // The transcript takes the recording's name with a .txt extension.
        Assert.Equal(Path.ChangeExtension(mp3, ".txt"), txt);
        string[] written = File.ReadAllLines(txt);
        Assert.Equal("Transcript of Call_20261214_100000.mp3", written[0]);
        // The first entry is the fourth line, after the title and two more lines. Times are in
        // minutes and seconds, so 1 h 2 min 5 s reads 62:05, and an estimated line is marked with
        // ~.
        Assert.Equal("[00:05] IVR: Press one", written[3]);
        Assert.Equal("[~62:05] Tester Numeric: 1", written[4]);

        RecordingTranscriber.SaveTranscriptFile(mp3, new List<TranscriptLine>());
        // Saving an empty list overwrites the file and puts a placeholder where the first entry
        // would be.
        Assert.Equal("(no speech detected)", File.ReadAllLines(txt)[3]);
    }
}
