// Starts the NS server stand-in: dotnet run --project stubs/NsServer [prefix]
// Point the desktop at it with NSRD_API set to the same prefix.
var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/api/";
using var server = new NsServerStandIn.NsServer(prefix);
server.Start();
Console.WriteLine($"NS server stand-in on {prefix} — press Enter to stop.");
Console.ReadLine();
