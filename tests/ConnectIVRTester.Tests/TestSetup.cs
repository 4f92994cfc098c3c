using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// The program keeps its state in statics (AppPaths, EnvironmentContext, DemoConfig), so tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectIVRTester.Tests;

internal static class TestSetup
{
    /// <summary>What XDG_CONFIG_HOME points at, so AppPaths.AppDataRoot is {ConfigHome}/{AppPaths.AppFolderName}.</summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "connectivrtester-tests-" + Guid.NewGuid().ToString("N"));

    public static readonly string LegacyRoot = Path.Combine(ConfigHome, "CallFlowBench");

    /// <summary>
    /// Runs before any test touches AppPaths (it is read once). It also lays a legacy data folder,
    /// as an install from before the rename left it, for the first-run move to find.
    /// </summary>
    [ModuleInitializer]
    internal static void PointAppDataAtTempFolder()
    {
        Directory.CreateDirectory(Path.Combine(LegacyRoot, "Production"));
        File.WriteAllText(Path.Combine(LegacyRoot, "Production", "legacy.json"),
            System.Text.Json.JsonSerializer.Serialize(new { RecordingsFolder = LegacyRoot, Other = LegacyRoot + "Old" }));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Environment.SetEnvironmentVariable("DIALSCRIPT_API_URL", null);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(ConfigHome, recursive: true);
    }

    /// <summary>Makes a new, empty environment current, so a test's files don't meet another's.</summary>
    public static string UseNewEnvironment()
    {
        EnvironmentContext.Current = "Test-" + Guid.NewGuid().ToString("N")[..8];
        return EnvironmentContext.Current;
    }

    /// <summary>A loopback port nothing listens on right now.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Starts the demo service stand-in and points the program at it (DIALSCRIPT_API_URL, with the
    /// given padding around it); disposing stops it and clears the address and the demo key.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly HttpListener _listener;
        public readonly string Url;

        public StandIn(string padding = "")
        {
            int port = FreePort();
            _listener = DemoService.DemoServiceStub.Start(port);
            Url = $"http://127.0.0.1:{port}";
            Environment.SetEnvironmentVariable("DIALSCRIPT_API_URL", padding + Url + padding);
        }

        public void Dispose()
        {
            _listener.Stop();
            Environment.SetEnvironmentVariable("DIALSCRIPT_API_URL", null);
            DemoConfig.ClearKey();
        }
    }

    /// <summary>A fresh folder under the test app data root.</summary>
    public static string NewFolder(string name)
    {
        string dir = Path.Combine(ConfigHome, "work", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
