using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZenleNo.Server.Network;

/// <summary>
/// HasGateway is true only when the adapter has at least one IPv4 gateway other than 0.0.0.0.
/// </summary>
public sealed record LanAddress(
    IPAddress Address,
    string InterfaceName,
    string InterfaceDescription,
    NetworkInterfaceType InterfaceType,
    bool HasGateway);

/// <summary>Plain-data view of a network adapter, decoupled from <see cref="NetworkInterface"/> so the
/// selection logic in <see cref="LanAddressService"/> can be unit tested without the host's adapters.</summary>
public sealed record AdapterInfo(
    string Name,
    string Description,
    NetworkInterfaceType Type,
    OperationalStatus Status,
    IReadOnlyList<IPAddress> UnicastAddresses,
    IReadOnlyList<IPAddress> Gateways);

/// <summary>
/// Picks the LAN addresses a webapp on this host can realistically be reached at, prioritising
/// adapters with a default gateway (the real LAN adapter) and discarding virtual/loopback/tunnel
/// interfaces and link-local addresses.
/// </summary>
public sealed class LanAddressService
{
    // Names and descriptions of well-known virtual adapters to skip, even when they report a gateway.
    private static readonly string[] VirtualAdapterMarkers =
    [
        "vEthernet", "WSL", "Hyper-V", "VirtualBox", "VMware", "Virtual",
        "Docker", "Loopback", "KM-TEST", "TAP-", "Npcap"
    ];

    public IReadOnlyList<LanAddress> GetAddresses()
    {
        NetworkInterface[] interfaces;
        try
        {
            interfaces = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // If the adapters cannot be listed, the result is empty instead of an exception.
            return Array.Empty<LanAddress>();
        }

        var adapters = new List<AdapterInfo>();
        foreach (var ni in interfaces)
        {
            // If one adapter's properties fail to load, only that adapter is skipped, not the
            // whole list.
            try
            {
                var ipProps = ni.GetIPProperties();
                var unicast = ipProps.UnicastAddresses.Select(u => u.Address).ToList();
                var gateways = ipProps.GatewayAddresses.Select(g => g.Address).ToList();
                adapters.Add(new AdapterInfo(
                    ni.Name, ni.Description, ni.NetworkInterfaceType,
                    ni.OperationalStatus, unicast, gateways));
            }
            catch (NetworkInformationException)
            {
                // Skip interfaces whose properties cannot be queried.
            }
        }

        return Filter(adapters);
    }

    public IReadOnlyList<string> GetUrls(int port) =>
        GetAddresses().Select(a => $"http://{a.Address}:{port}").ToList();

    /// <summary>Pure selection/priority logic, exposed for unit testing.</summary>
    public static IReadOnlyList<LanAddress> Filter(IEnumerable<AdapterInfo> adapters)
    {
        var result = new List<LanAddress>();
        foreach (var adapter in adapters)
        {
            if (adapter.Status != OperationalStatus.Up)
                continue;

            if (adapter.Type is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            // Matching is a case-insensitive substring test on both the name and the description.
            // This means any adapter whose description contains "Virtual" is dropped, even when it
            // has a gateway.
            if (IsVirtual(adapter))
                continue;

            // IPv6 gateways are ignored, so an adapter routed only over IPv6 reports HasGateway
            // false.
            var gateways = adapter.Gateways.Where(g => g.AddressFamily == AddressFamily.InterNetwork).ToList();
            var hasGateway = gateways.Any(g => !g.Equals(IPAddress.Any));

            // An adapter whose only IPv4 gateways are 0.0.0.0 has no usable route.
            if (gateways.Count > 0 && !hasGateway)
                continue;

            foreach (var ip in adapter.UnicastAddresses)
            {
                // Only IPv4 is listed, which keeps the URLs in GetUrls free of IPv6 brackets.
                if (ip.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                if (IPAddress.IsLoopback(ip))
                    continue;

                // Windows auto-assigns 169.254/16 (APIPA) when DHCP fails; that is not a real LAN address.
                var bytes = ip.GetAddressBytes();
                if (bytes[0] == 169 && bytes[1] == 254)
                    continue;

                result.Add(new LanAddress(ip, adapter.Name, adapter.Description, adapter.Type, hasGateway));
            }
        }

        // Sorting is stable, so inside each rank the adapter enumeration order is kept. Gateway
        // adapters come first, then wireless, then the three Ethernet types, then the rest.
        return result
            .OrderByDescending(a => a.HasGateway)
            .ThenBy(a => a.InterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => 0,
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.GigabitEthernet => 1,
                _ => 2
            })
            .ToList();
    }

    private static bool IsVirtual(AdapterInfo adapter) =>
        VirtualAdapterMarkers.Any(m =>
            adapter.Name.Contains(m, StringComparison.OrdinalIgnoreCase) ||
            adapter.Description.Contains(m, StringComparison.OrdinalIgnoreCase));
}
