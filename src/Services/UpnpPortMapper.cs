using Open.Nat;

namespace RenvoNex.Services;

/// <summary>
/// Automatically opens a TCP port on an ROUTER via UPnP.
/// Needed when the host PC has no public IP of its own (PPPoE, CGNAT, double NAT) but the
/// home router supports UPnP. Does not work on locked-down ISP CPE.
/// </summary>
public sealed class UpnpPortMapper : IAsyncDisposable
{
    private NatDevice? _device;
    private readonly List<Mapping> _maps = new();

    public bool Mapped { get; private set; }
    public string? RouterExternalIp { get; private set; }
    public string Status { get; private set; } = "Not tried";

    public async Task<bool> TryMapAsync(int tcpPort, int udpPort, CancellationToken ct = default)
    {
        Mapped = false;
        Status = "Searching router (UPnP)…";

        try
        {
            // Mappings from an earlier attempt are removed first so a retry does not leave old
            // rules open.
            await ClearAsync();

            var discoverer = new NatDiscoverer();
            // Discovery stops after 6 s, or sooner when the caller's token is cancelled through
            // the registration below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            using var registration = ct.CanBeCanceled ? ct.Register(timeout.Cancel) : default;

            _device = await discoverer.DiscoverDeviceAsync(PortMapper.Upnp, timeout);

            try
            {
                // The external address is only for the status text; failing to read it does not
                // stop the mapping.
                var wan = await _device.GetExternalIPAsync();
                RouterExternalIp = wan?.ToString();
            }
            catch { /* optional */ }

            // Replace any older NS rule for this port so the router never stacks duplicates.
            try
            {
                var existing = await _device.GetAllMappingsAsync();
                // Besides this app's own rules, any rule on the TCP port is deleted, whatever its
                // description says.
                foreach (var m in existing.Where(m =>
                             m.Description.Contains("NS Remote", StringComparison.OrdinalIgnoreCase) ||
                             m.PrivatePort == tcpPort || m.PublicPort == tcpPort))
                {
                    try { await _device.DeletePortMapAsync(m); } catch { }
                }
            }
            catch { /* some routers skip mapping enumeration */ }

            // Lease 0 asks for a mapping with no expiry; ClearAsync or DisposeAsync removes it.
            var tcp = new Mapping(Protocol.Tcp, tcpPort, tcpPort, 0, "NS Remote Desktop TCP");
            // Only the TCP mapping is required; if it throws, the catch below reports the failure.
            await _device.CreatePortMapAsync(tcp);
            _maps.Add(tcp);

            try
            {
                var udp = new Mapping(Protocol.Udp, udpPort, udpPort, 0, "NS Remote Desktop UDP");
                await _device.CreatePortMapAsync(udp);
                _maps.Add(udp);
            }
            catch { /* UDP optional */ }

            Mapped = true;
            Status = string.IsNullOrWhiteSpace(RouterExternalIp)
                ? $"UPnP OK — TCP {tcpPort} opened on router"
                : $"UPnP OK — {RouterExternalIp}:{tcpPort} forwarded to this PC";
            return true;
        }
        catch (Exception ex)
        {
            Mapped = false;
            Status = "UPnP failed (router blocked or ISP CGNAT). Manual port forward TCP " +
                     tcpPort + " required, or use a VPS. (" + Short(ex.Message) + ")";
            return false;
        }
    }

    public async Task ClearAsync()
    {
        if (_device is null) return;
        foreach (var m in _maps.ToList())
        {
            try { await _device.DeletePortMapAsync(m); } catch { }
        }
        _maps.Clear();
        // _device is kept, so a later ClearAsync can still reach the router.
        Mapped = false;
    }

    public async ValueTask DisposeAsync()
    {
        try { await ClearAsync(); } catch { }
        _device = null;
    }

    /// <summary>
    /// Keeps the error text in the status short, at most 80 characters plus an ellipsis.
    /// </summary>
    private static string Short(string? s) => string.IsNullOrWhiteSpace(s) ? "unknown" : (s.Length > 80 ? s[..80] + "…" : s);
}
