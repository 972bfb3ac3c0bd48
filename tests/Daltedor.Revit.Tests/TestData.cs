using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Daltedor.Revit.Tests;

internal static class TestData
{
    /// <summary>
    /// Preferences and the log go to a fresh folder, never the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("daltedor-tests").FullName);

    /// <summary>
    /// Requests go to a free loopback port, where UploadTests start the stand-in server. This runs
    /// before anything reads Constants.AppUrl.
    /// </summary>
    [ModuleInitializer]
    internal static void UseLocalServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Environment.SetEnvironmentVariable("DALTEDOR_APP_URL", $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}");
        probe.Stop();
    }
}
