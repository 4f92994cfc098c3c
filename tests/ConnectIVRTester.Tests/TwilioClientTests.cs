using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DemoService;
using Xunit;

namespace ConnectIVRTester.Tests;

public class TwilioClientTests
{
    private static List<Step> OneStep() => new() { new Step { Type = StepType.Numeric, Value = "1" } };

    [Fact]
    public async Task TheStandInRefusesTheKeySoUsageAndCallsFailAsInvalidKey()
    {
        int port = TestSetup.FreePort();
        var listener = DemoServiceStub.Start(port);
        Environment.SetEnvironmentVariable("DIALSCRIPT_API_URL", $"http://127.0.0.1:{port}");
        try
        {
            DemoConfig.SaveKey("DS-ABCD-EFGH-JKLM");
            var client = new TwilioClient();

            var usage = await client.GetUsageAsync();
            Assert.False(usage.Success);
            Assert.True(usage.InvalidKey);

            var call = await client.PlaceCallAsync("+15550100199", OneStep(), record: true);
            Assert.False(call.Success);
            Assert.True(call.InvalidKey);
            Assert.False(call.LimitReached);
            Assert.Null(call.CallSid);
            Assert.False(string.IsNullOrEmpty(call.ErrorMessage));
        }
        finally
        {
            listener.Stop();
            Environment.SetEnvironmentVariable("DIALSCRIPT_API_URL", null);
            DemoConfig.ClearKey();
        }
    }

    [Fact]
    public async Task AnUnreachableServiceFailsWithAMessageAndNoException()
    {
        Environment.SetEnvironmentVariable("DIALSCRIPT_API_URL", $"http://127.0.0.1:{TestSetup.FreePort()}");
        try
        {
            var client = new TwilioClient();
            var call = await client.PlaceCallAsync("+15550100199", OneStep(), record: true);
            Assert.False(call.Success);
            Assert.False(call.InvalidKey);
            Assert.False(string.IsNullOrEmpty(call.ErrorMessage));

            var recordings = await client.GetRecordingSidsAsync("CA1");
            Assert.False(recordings.Success);
            Assert.Empty(recordings.Recordings);

            var download = await client.DownloadRecordingAsync("RE1");
            Assert.False(download.Success);
            Assert.Null(download.Data);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DIALSCRIPT_API_URL", null);
        }
    }
}
