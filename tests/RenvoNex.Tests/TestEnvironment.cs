using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// The tests share fixed ports (the relay's 80, discovery's 37070, sessions' 7070–7080), so they
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenvoNex.Tests;

/// <summary>
/// Runs before any test touches the app's code: the data and transfer folders go to a fresh
/// temporary home, and every NS address points at this machine, where the NS server stand-in
/// serves on a free loopback port.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; private set; } = string.Empty;
    public static NsServerStandIn.NsServer Server { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Init()
    {
        Home = Directory.CreateTempSubdirectory("nsrd-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        // GetFolderPath answers "" for a folder that does not exist, and the app's files would
        // then land in the working folder.
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        // The licence server's address is built in; HTTPS goes through a closed loopback port, so
        // asking it fails here instead of leaving the machine.
        Environment.SetEnvironmentVariable("https_proxy", $"http://127.0.0.1:{FreePort()}");

        var api = $"http://127.0.0.1:{FreePort()}/api/";
        Server = new NsServerStandIn.NsServer(api);
        Server.Start();
        Environment.SetEnvironmentVariable("NSRD_API", api);
        Environment.SetEnvironmentVariable("NSRD_RELAY", "127.0.0.1");
        Environment.SetEnvironmentVariable("NSRD_DISCOVERY", "127.0.0.1");
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
