// Stand-in for the Open.NAT library, which no package registry here serves. A router is a device,
// so this is not a UPnP client: it offers only the members UpnpPortMapper calls, and its one
// "router" keeps port mappings in memory and knows no external address.
using System.Net;

namespace Open.Nat;

public enum PortMapper { Upnp, Pmp }

public enum Protocol { Tcp, Udp }

public class Mapping
{
    public Mapping(Protocol protocol, int privatePort, int publicPort, int lifetime, string description)
    {
        Protocol = protocol;
        PrivatePort = privatePort;
        PublicPort = publicPort;
        Lifetime = lifetime;
        Description = description;
    }

    public Protocol Protocol { get; }
    public int PrivatePort { get; }
    public int PublicPort { get; }
    public int Lifetime { get; }
    public string Description { get; }
}

public class NatDiscoverer
{
    /// <summary>Every discovery finds the same in-memory router, as a LAN has one.</summary>
    private static readonly NatDevice Router = new();

    public Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
    {
        cancellationTokenSource.Token.ThrowIfCancellationRequested();
        return Task.FromResult(Router);
    }
}

public class NatDevice
{
    private readonly List<Mapping> _mappings = new();

    /// <summary>The stand-in knows no external address.</summary>
    public Task<IPAddress?> GetExternalIPAsync() => Task.FromResult<IPAddress?>(null);

    public Task<IEnumerable<Mapping>> GetAllMappingsAsync()
    {
        lock (_mappings) return Task.FromResult<IEnumerable<Mapping>>(_mappings.ToList());
    }

    /// <summary>A mapping replaces any other on the same protocol and public port, as a router's table does.</summary>
    public Task CreatePortMapAsync(Mapping mapping)
    {
        lock (_mappings)
        {
            _mappings.RemoveAll(m => m.Protocol == mapping.Protocol && m.PublicPort == mapping.PublicPort);
            _mappings.Add(mapping);
        }
        return Task.CompletedTask;
    }

    public Task DeletePortMapAsync(Mapping mapping)
    {
        lock (_mappings)
            _mappings.RemoveAll(m => m.Protocol == mapping.Protocol && m.PublicPort == mapping.PublicPort);
        return Task.CompletedTask;
    }
}
