/*
 * Covers the API client and its key handling: saving a demo key, checking it with the service, and
 * clearing it after a refusal. It also checks that the client fails without throwing when the
 * service cannot be reached, and which call statuses end a call. Each client method returns a
 * result with Success and an error message instead of raising an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ConnectIVRTester.Tests;

public class TwilioClientTests
{
    /// <summary>
    /// The key is kept as a plain text file at the data root, shared by all environments.
    /// </summary>
    private static string KeyFile => Path.Combine(AppPaths.AppDataRoot, "demo-key.txt");

    [Fact]
    public async Task ASavedKeyIsNormalisedCheckedAgainstTheServiceAndClearedWhenRefused()
    {
        using (var standIn = new TestSetup.StandIn(padding: "  "))
        {
            // While standIn is in use, ApiBaseUrl is its Url; once it is disposed the default
            // returns, as checked after the block.
            Assert.Equal(standIn.Url, DemoConfig.ApiBaseUrl);

            // Surrounding spaces are trimmed and letters are upper-cased before the key is kept
            // and written to the file.
            DemoConfig.SaveKey(" ds-abcd-efgh-jklm ");
            Assert.Equal("DS-ABCD-EFGH-JKLM", DemoConfig.DemoKey);
            Assert.Equal("DS-ABCD-EFGH-JKLM", File.ReadAllText(KeyFile));

            // As RefreshUsageAsync: a refused key is cleared.
            var usage = await new TwilioClient().GetUsageAsync();
            Assert.False(usage.Success);
            Assert.True(usage.InvalidKey);
            DemoConfig.ClearKey();
            Assert.False(DemoConfig.HasKey);
            Assert.False(File.Exists(KeyFile));
        }
        Assert.Equal(DemoConfig.DefaultApiBaseUrl, DemoConfig.ApiBaseUrl);
    }

    [Fact]
    public async Task DialingAnUnreachableServiceFailsEveryStepWithAMessageAndNoException()
    {
        // Pointing DIALSCRIPT_API_URL at a local port from FreePort makes every request fail;
        // finally clears it so later tests see the default URL.
        Environment.SetEnvironmentVariable("DIALSCRIPT_API_URL", $"http://127.0.0.1:{TestSetup.FreePort()}");
        try
        {
            var client = new TwilioClient();
            var call = await client.PlaceCallAsync("+15550100199",
                new List<Step> { new() { Type = StepType.Numeric, Value = "1" } }, record: true);
            Assert.False(call.Success);
            // A connection failure is not taken as a refused key, so InvalidKey stays false.
            Assert.False(call.InvalidKey);
            Assert.False(string.IsNullOrEmpty(call.ErrorMessage));

            Assert.False((await client.GetCallStatusAsync("CA1")).Success);
            var recordings = await client.GetRecordingSidsAsync("CA1");
            Assert.False(recordings.Success);
            Assert.Empty(recordings.Recordings);
            var download = await client.DownloadRecordingAsync("RE1");
            Assert.False(download.Success);
            Assert.Null(download.Data);
            // Even DeleteRecordingAsync, which returns no data, reports the failure through
            // ErrorMessage.
            Assert.False(string.IsNullOrEmpty((await client.DeleteRecordingAsync("RE1")).ErrorMessage));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DIALSCRIPT_API_URL", null);
        }
    }

    [Fact]
    public void OnlyTheStatusesThatEndACallAreTerminal()
    {
        Assert.True(TwilioClient.IsTerminalStatus("no-answer"));
        Assert.False(TwilioClient.IsTerminalStatus("in-progress"));
        // null is accepted and is not terminal.
        Assert.False(TwilioClient.IsTerminalStatus(null));
    }
}
