using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using StreamMixDisplay.Network;

namespace StreamMixDisplay.Network;

/// <summary>
/// Pure helpers for IPv6 link-local scope resolution: sender→display control
/// sockets and the mDNS discovery socket must send to a *scoped* address; scope is
/// re-derived per NIC on every connect, never cached across them.
/// </summary>
public static class LinkLocalScope
{
    public static bool IsLinkLocalV6(IPAddress address)
        => address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv6LinkLocal;

    /// <summary>Address identical to <paramref name="address"/> but with scope id bound.</summary>
    public static IPAddress WithScope(IPAddress address, long scopeId)
        => new IPAddress(address.GetAddressBytes(), scopeId);

    /// <summary>
    /// Attach a scope id to a (possibly unscoped) IPv6 record. When unscoped: a scoped
    /// source datagram (e.g. the mDNS query socket's own peer) supplies the NIC; otherwise,
    /// if the source is IPv4 with exactly one hosting link-local-v6 NIC, that NIC's index
    /// is attached. Ambiguity ⇒ the address is returned unchanged.
    /// </summary>
    public static IPAddress FromMdnsResponse(
        IPAddress aaaa, IPEndPoint? remote, IReadOnlyList<NicInfo> nics)
    {
        // Only an unscoped link-local v6 record needs a scope; any other address, an already
        // scoped one, or a record with no known source passes through unchanged.
        if (!IsLinkLocalV6(aaaa) || aaaa.ScopeId != 0 || remote is null) return aaaa;

        var src = remote.Address;
        // A scoped link-local v6 source already names the NIC the reply arrived on, so its scope
        // id is reused as is.
        if (IsLinkLocalV6(src) && src.ScopeId != 0)
            return WithScope(aaaa, src.ScopeId);

        if (src.AddressFamily == AddressFamily.InterNetwork)
        {
            // An IPv4 source is matched to NICs by subnet; zero or several matches are ambiguous,
            // so no scope is guessed.
            var hosts = nics.Where(n => n.HasLinkLocalV6 && n.ContainsIpv4(src)).ToList();
            if (hosts.Count == 1)
                return WithScope(aaaa, hosts[0].Index);
        }

        return aaaa;
    }

    /// <summary>
    /// Resolve a (maybe unscoped) IPv6 target for connecting. IPv4 targets pass through.
    /// A scoped input keeps its scope (Mdns hint if the caller says it came from discovery,
    /// Manual otherwise). An unscoped input gets a fallback pick, or none when no NIC
    /// that is up has a link-local address.
    /// </summary>
    public static (IPAddress Address, ScopeSource Source, NicInfo? Nic) Resolve(
        IPAddress address, ScopeSource hint, IReadOnlyList<NicInfo> nics)
    {
        if (!IsLinkLocalV6(address))
            return (address, ScopeSource.None, null);

        // An existing scope is kept. Any hint other than Mdns, including Fallback or None, is
        // reported as Manual.
        if (address.ScopeId != 0)
            return (address, hint == ScopeSource.Mdns ? ScopeSource.Mdns : ScopeSource.Manual, null);

        // With no scope, the interface comes from the metric order; the returned NicInfo is
        // non-null only on this path.
        var pick = PickFallback(nics);
        return pick is null
            ? (address, ScopeSource.None, null)
            : (WithScope(address, pick.Index), ScopeSource.Fallback, pick);
    }

    /// <summary>The up link-local-v6 NIC with the lowest metric (then index), or <c>null</c> when there is none.</summary>
    public static NicInfo? PickFallback(IReadOnlyList<NicInfo> nics)
        => nics.Where(n => n.IsUp && n.HasLinkLocalV6)
               .OrderBy(n => n.Metric)
               .ThenBy(n => n.Index)
               .FirstOrDefault();

    /// <summary>
    /// True when the two host strings denote the same host for the sender self-loop guard:
    /// equal as text OR as IPv6 bytes with a matching scope id, where a
    /// bare (unscoped) address equals its scoped twin. Never DNS-resolves.
    /// </summary>
    public static bool SameHost(string? a, string? b)
    {
        // Two nulls compare equal here, so a null pair counts as the same host.
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
        if (a is null || b is null) return false;
        // Hostnames that are not literal addresses only ever match by the exact text test above;
        // no DNS lookup is done.
        if (!IPAddress.TryParse(a, out var pa) || !IPAddress.TryParse(b, out var pb)) return false;
        if (pa.AddressFamily != AddressFamily.InterNetworkV6 ||
            pb.AddressFamily != AddressFamily.InterNetworkV6) return false;
        // IPv4 pairs that differ as text are already rejected above, so only IPv6 bytes are
        // compared. For example, fe80::1 and FE80:0::1 match here.
        if (!pa.GetAddressBytes().AsSpan().SequenceEqual(pb.GetAddressBytes())) return false;
        // A zero scope on either side acts as a wildcard: fe80::1 equals fe80::1%7, while
        // fe80::1%7 and fe80::1%9 differ.
        return pa.ScopeId == 0 || pb.ScopeId == 0 || pa.ScopeId == pb.ScopeId;
    }

    /// <summary>Strip a <c>%scope</c> suffix, returning the bare address text.</summary>
    public static string StripScope(string host)
    {
        var pct = host.IndexOf('%');
        return pct < 0 ? host : host.Substring(0, pct);
    }

    public static string Label(ScopeSource s) => s switch
    {
        ScopeSource.Mdns => "mdns",
        ScopeSource.Manual => "manual",
        ScopeSource.Fallback => "fallback",
        _ => "none",
    };

    // ---- process environment -------------------------------------------------------

    /// <summary>
    /// Enumerate NICs with what scoping needs: index, up/down, metric, whether any
    /// unicast address is link-local v6, and the NIC's IPv4 unicast+mask set (used to
    /// attach a scope to mDNS-returned addresses).
    /// </summary>
    public static IReadOnlyList<NicInfo> EnumerateNics()
    {
        var result = new List<NicInfo>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and tunnel interfaces are never fallback or mDNS candidates.
                if (nic.NetworkInterfaceType is
                    System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                    or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                    continue;

                System.Net.NetworkInformation.IPInterfaceProperties props;
                int index;
                try
                {
                    props = nic.GetIPProperties();
                }
                catch (Exception)
                {
                    continue;
                }
                try
                {
                    // The IPv6 interface index is used as the scope id, so a NIC that can't report
                    // it is left out.
                    index = props.GetIPv6Properties().Index;
                }
                catch (System.Net.NetworkInformation.NetworkInformationException)
                {
                    continue; // NIC without IPv6 — not a candidate
                }

                var ipv4 = props.UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(u => (u.Address, Mask: u.IPv4Mask))
                    .ToList();
                var hasLink = props.UnicastAddresses.Any(u => IsLinkLocalV6(u.Address));

                result.Add(new NicInfo(
                    Index: index,
                    Name: nic.Name,
                    IsUp: nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up,
                    HasLinkLocalV6: hasLink,
                    Metric: QueryInterfaceMetric(index),
                    Ipv4: ipv4));
            }
        }
        catch (Exception ex)
        {
            // A failure partway through is logged, and the NICs collected before it are still
            // returned.
            Utilities.Log.Network.Error("iface_info result=fail " + Utilities.LogErrorFields.Fields(ex));
        }
        return result;
    }

    // iphlpapi.GetIpInterfaceEntry: query the IPv6 interface row for its metric
    // (MIB_IPINTERFACE_ROW.Metric at offset 148); uint.MaxValue when the interface
    // can't be queried.
    private const int IpInterfaceRowSize = 512;
    private const int IpInterfaceRowFamilyOffset = 0;       // ADDRESS_FAMILY (u16)
    private const int IpInterfaceRowIndexOffset = 16;       // InterfaceIndex (u32)
    private const int IpInterfaceRowMetricOffset = 148;     // Metric        (u32)
    private const ushort AfInet6 = 23;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpInterfaceEntry(IntPtr row);

    private static uint QueryInterfaceMetric(int index)
    {
        var row = IntPtr.Zero;
        try
        {
            // Only the family and index fields are set as input; the rest of the buffer must be
            // zero before the call reads it.
            row = Marshal.AllocHGlobal(IpInterfaceRowSize);
            // Zero the buffer and stamp the query key fields the kernel reads in via.
            for (var offset = 0; offset < IpInterfaceRowSize; offset += 8)
                Marshal.WriteInt64(row, offset, 0);
            Marshal.WriteInt16(row, IpInterfaceRowFamilyOffset, (short)AfInet6);
            Marshal.WriteInt32(row, IpInterfaceRowIndexOffset, index);

            var rc = GetIpInterfaceEntry(row);
            // uint.MaxValue sorts an unqueryable NIC after every real metric in PickFallback,
            // which then breaks ties by index.
            return rc == 0 ? (uint)Marshal.ReadInt32(row, IpInterfaceRowMetricOffset) : uint.MaxValue;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing library or entry point is caught; other exceptions propagate to the
            // catch in EnumerateNics.
            return uint.MaxValue;
        }
        finally
        {
            if (row != IntPtr.Zero) Marshal.FreeHGlobal(row);
        }
    }
}

/// <summary>
/// A NIC row for scoping: only the fields the scope policy needs.
/// <see cref="Ipv4"/> is the NIC's unicast IPv4 set with prefix masks, used to
/// attribute a reflected/link-local source to its hosting NIC.
/// </summary>
public sealed record NicInfo(
    int Index,
    string Name,
    bool IsUp,
    bool HasLinkLocalV6,
    uint Metric,
    IReadOnlyList<(IPAddress Address, IPAddress? Mask)> Ipv4)
{
    public bool ContainsIpv4(IPAddress other)
    {
        var otherBytes = other.GetAddressBytes();
        foreach (var (address, mask) in Ipv4)
        {
            // An address with no mask can't define a subnet, so it never matches.
            if (mask is null) continue;
            var aBytes = address.GetAddressBytes();
            var mBytes = mask.GetAddressBytes();
            bool match = true;
            for (var i = 0; i < 4; i++)
            {
                if ((aBytes[i] & mBytes[i]) != (otherBytes[i] & mBytes[i])) { match = false; break; }
            }
            if (match) return true;
        }
        return false;
    }
}
