using System.Net.NetworkInformation;
using WindowsMonitor.Agent;

namespace WindowsMonitor.Service.Services;

/// <summary>
/// Per-adapter NIC figures. Up + physical-type: skips loopback and tunnels by
/// type, and virtual adapters (Hyper-V, VMware, VirtualBox, VPN, ...) by
/// description unless virtual adapters are requested.
/// </summary>
public static class WindowsNetworkAdapters
{
    /// <summary>
    /// Matched as case-insensitive substrings of the description, so "TAP-Windows Adapter V9" hits
    /// "tap-" and any description containing "VPN" is skipped.
    /// </summary>
    private static readonly string[] VirtualMarkers =
        ["virtual", "hyper-v", "vmware", "virtualbox", "pseudo",
         "loopback", "tap-", "wan miniport", "bluetooth", "vpn"];

    // Anything above 1 Tbps is a bogus driver value rather than a real link speed.
    private const long MaxPlausibleLinkSpeed = 1_000_000_000_000L;

    /// <summary>
    /// Only adapters that are up, have an Ethernet or Wi-Fi type and answer the statistics query
    /// are returned. When none qualify, the list is empty.
    /// </summary>
    public static IReadOnlyList<AdapterReading> ReadSystemAdapters(bool includeVirtual)
    {
        var readings = new List<AdapterReading>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (!IsPhysicalType(nic.NetworkInterfaceType)) continue;
            if (!includeVirtual && LooksVirtual(nic.Description)) continue;

            IPInterfaceStatistics stats;
            try { stats = nic.GetIPStatistics(); }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
            {
                continue; // interface vanished between enumeration and query
            }

            // A Speed of zero or below, or above MaxPlausibleLinkSpeed, becomes a null link speed
            // rather than a rate.
            readings.Add(new AdapterReading(
                Id: nic.Id,
                Name: nic.Name,
                BytesReceived: stats.BytesReceived,
                BytesSent: stats.BytesSent,
                // Packet error/discard counters are not surfaced on every Windows
                // platform — degrade to null rather than aborting the adapter.
                Errors: TrySum(() => stats.IncomingPacketsWithErrors,
                    () => stats.OutgoingPacketsWithErrors),
                Discards: TrySum(() => stats.IncomingPacketsDiscarded,
                    () => stats.OutgoingPacketsDiscarded),
                LinkSpeedBitsPerSecond: (nic.Speed > 0 && nic.Speed <= MaxPlausibleLinkSpeed)
                    ? nic.Speed : null));
        }
        return readings;
    }

    private static bool IsPhysicalType(NetworkInterfaceType type) => type is
        NetworkInterfaceType.Ethernet or
        NetworkInterfaceType.Ethernet3Megabit or
        NetworkInterfaceType.FastEthernetT or
        NetworkInterfaceType.FastEthernetFx or
        NetworkInterfaceType.Wireless80211 or
        NetworkInterfaceType.GigabitEthernet;

    private static bool LooksVirtual(string description) =>
        VirtualMarkers.Any(m => description.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds both directions, for example 3 incoming and 2 outgoing errors give 5. If either counter
    /// throws PlatformNotSupportedException, the result is null, not a partial sum.
    /// </summary>
    private static long? TrySum(Func<long> a, Func<long> b)
    {
        try { return a() + b(); }
        catch (PlatformNotSupportedException) { return null; }
    }
}
