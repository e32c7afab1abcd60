using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Makaretu.Dns;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Network;

/// <summary>
/// Browses for senders over mDNS/DNS-SD (<c>_dalvarel._udp</c>) via Makaretu.Dns.Multicast
/// and keeps a sticky in-memory registry of them. Nothing is persisted to disk.
/// While browsing, the service type is re-queried periodically.
/// </summary>
public class MdnsDiscovery : IDisposable
{
    private const string ServiceType = "_dalvarel._udp";

    // Interval between periodic re-queries while browsing.
    private static readonly TimeSpan RequeryInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Keyed by full service instance name and guarded by locking on the dictionary itself, since
    /// mDNS callbacks arrive on library threads.
    /// </summary>
    private readonly Dictionary<string, DiscoveredSender> _discovered = [];
    private readonly object _startStopLock = new();

    private MulticastService? _mdns;
    private ServiceDiscovery? _serviceDiscovery;
    private Timer? _requeryTimer;
    private bool _disposed;

    /// <summary>Event sent when a sender is discovered or refreshed.</summary>
    public event Action<DiscoveredSender, DiscoveryChange>? SenderDiscovered;

    /// <summary>Event sent when a sender disappears from the sticky registry.</summary>
    public event Action<string>? SenderLost;

    /// <summary>
    /// Event sent when browsing effectively enters or exits active discovery.
    /// True = the mDNS socket is open and queries are in flight | false = stopped.
    /// </summary>
    public event Action<bool>? BrowsingStateChanged;

    /// <summary>True while the mDNS socket is open and queries are in flight.</summary>
    public bool IsBrowsing { get; private set; }

    /// <summary>
    /// Starts browsing. Idempotent: returns true immediately if already browsing.
    /// Clears any sticky RAM state from a previous session.
    /// </summary>
    public bool Start()
    {
        // Events are raised outside the lock so handlers that call Start or Stop cannot deadlock.
        var raisedBrowsingState = false;

        lock (_startStopLock)
        {
            // A disposed instance never restarts, so Start after Dispose returns false.
            if (_disposed) return false;
            if (IsBrowsing) return true;

            Log.Network.Notice($"browse_start type={ServiceType}");

            // Start fresh: don’t resurrect senders from a previous session.
            lock (_discovered) { _discovered.Clear(); }

            try
            {
                _mdns = new MulticastService();
                _serviceDiscovery = new ServiceDiscovery(_mdns);
                _serviceDiscovery.ServiceInstanceDiscovered += OnServiceInstanceDiscovered;
                _serviceDiscovery.ServiceInstanceShutdown += OnServiceInstanceShutdown;
                // Handlers are attached before the socket starts so no early answer is missed.
                _mdns.Start();
                _serviceDiscovery.QueryServiceInstances(ServiceType);
            }
            catch (Exception ex)
            {
                Log.Network.Error($"browse_fail reason=start {LogErrorFields.Fields(ex)}");

                // Unwinds partial construction so a failed Start leaves both fields null and a
                // later Start can retry cleanly.
                if (_serviceDiscovery != null)
                {
                    _serviceDiscovery.ServiceInstanceDiscovered -= OnServiceInstanceDiscovered;
                    _serviceDiscovery.ServiceInstanceShutdown -= OnServiceInstanceShutdown;
                    try { _serviceDiscovery.Dispose(); } catch { /* ignore */ }
                    _serviceDiscovery = null;
                }
                if (_mdns != null)
                {
                    try { _mdns.Stop(); } catch { /* ignore */ }
                    try { _mdns.Dispose(); } catch { /* ignore */ }
                    _mdns = null;
                }
                return false;
            }

            // Keep-alive: re-query periodically while browsing.
            _requeryTimer = new Timer(_ =>
            {
                try
                {
                    // The callback can still fire once after Stop, so it checks IsBrowsing before
                    // querying.
                    if (IsBrowsing)
                    {
                        _serviceDiscovery?.QueryServiceInstances(ServiceType);
                    }
                }
                catch (Exception ex)
                {
                    Log.Network.Error($"browse_fail reason=requery {LogErrorFields.Fields(ex)}");
                }
            }, null, RequeryInterval, RequeryInterval);

            IsBrowsing = true;
            raisedBrowsingState = true;
        }

        if (raisedBrowsingState)
        {
            BrowsingStateChanged?.Invoke(true);
            Log.Network.Notice("browse_ready");
        }

        return true;
    }

    /// <summary>
    /// Forces a mDNS query for _dalvarel._udp right now (keeps browsing active).
    /// </summary>
    public void Requery()
    {
        try
        {
            if (IsBrowsing)
            {
                _serviceDiscovery?.QueryServiceInstances(ServiceType);
            }
        }
        catch (Exception ex)
        {
            Log.Network.Error($"browse_fail reason=requery {LogErrorFields.Fields(ex)}");
        }
    }

    /// <summary>
    /// Stops browsing and clears the sticky registry. Idempotent.
    /// </summary>
    public void Stop(string reason = "stop")
    {
        Timer? requeryTimerRef;
        ServiceDiscovery? serviceDiscoveryRef;
        MulticastService? mdnsRef;

        lock (_startStopLock)
        {
            // A Stop without a matching Start, or a second Stop, does nothing and raises no event.
            if (!IsBrowsing) return;

            Log.Network.Notice($"browse_stop reason={reason}");

            // The instances are detached under the lock and torn down outside it, so a slow
            // Dispose does not block a concurrent Start.
            requeryTimerRef = _requeryTimer;
            _requeryTimer = null;
            serviceDiscoveryRef = _serviceDiscovery;
            _serviceDiscovery = null;
            mdnsRef = _mdns;
            _mdns = null;

            IsBrowsing = false;
        }

        // Sticky discovery drops all memory when browsing stops.
        lock (_discovered) { _discovered.Clear(); }

        requeryTimerRef?.Dispose();

        if (serviceDiscoveryRef != null)
        {
            serviceDiscoveryRef.ServiceInstanceDiscovered -= OnServiceInstanceDiscovered;
            serviceDiscoveryRef.ServiceInstanceShutdown -= OnServiceInstanceShutdown;
            try { serviceDiscoveryRef.Dispose(); } catch (Exception ex) { Log.Network.Error($"browse_fail reason=dispose_discovery {LogErrorFields.Fields(ex)}"); }
        }
        if (mdnsRef != null)
        {
            try
            {
                mdnsRef.Stop();
                mdnsRef.Dispose();
            }
            catch (Exception ex) { Log.Network.Error($"browse_fail reason=dispose_multicast {LogErrorFields.Fields(ex)}"); }
        }

        // Raised after teardown so listeners see the socket already closed.
        BrowsingStateChanged?.Invoke(false);
    }

    private void OnServiceInstanceDiscovered(object? sender, ServiceInstanceDiscoveryEventArgs e)
    {
        try
        {
            var serviceName = e.ServiceInstanceName.ToString();

            // Filter out computed sub-services (hostname or subtypes) that match the pattern but aren’t interactive
            if (!serviceName.Contains($"._dalvarel._udp."))
            {
                return;
            }

            // Let Linq handle the traversal of Answer and AdditionalRecord sections
            var allRecords = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();

            // Prefers the SRV record whose name matches the instance. If none matches, the first
            // SRV in the message is used. Port 0 is treated as unusable.
            var srv = allRecords.OfType<SRVRecord>().FirstOrDefault(r => e.ServiceInstanceName.Equals(r.Name)) ?? allRecords.OfType<SRVRecord>().FirstOrDefault();
            if (srv is null || srv.Port == 0)
            {
                Log.Network.Error($"bonjour_found result=fail reason=no_srv name={Log.Hash(serviceName)} " + $"answers={e.Message.Answers.Count} additional={e.Message.AdditionalRecords.Count}");
                return;
            }

            IPAddress? ipv4 = allRecords.OfType<ARecord>().FirstOrDefault(r => srv.Target.Equals(r.Name))?.Address;

            IPAddress? ipv6 = allRecords.OfType<AAAARecord>().FirstOrDefault(r => srv.Target.Equals(r.Name))?.Address;

            // Link-local IPv6 from mDNS carries no scope_id (RFC 6874). Embed the interface index
            // from EnumerateNics so ConnectAsync has a valid send scope.
            if (ipv4 == null && ipv6 != null && LinkLocalScope.IsLinkLocalV6(ipv6))
            {
                // Only applied when no IPv4 address exists, since IPv4 is preferred for the host
                // below.
                ipv6 = LinkLocalScope.FromMdnsResponse(
                    ipv6,
                    e.RemoteEndPoint,
                    LinkLocalScope.EnumerateNics());
            }

            // Fallback order is IPv4, then IPv6, then the SRV target host name.
            var hostIp = ipv4?.ToString() ?? ipv6?.ToString() ?? srv.Target.ToString().TrimEnd('.');
            var displayName = e.ServiceInstanceName.Labels.FirstOrDefault() ?? serviceName.Split('.')[0];
            var discovered = new DiscoveredSender(displayName, hostIp, srv.Port, serviceName);

            // Sticky registry: publish Added | Changed | Identical
            DiscoveryChange change;
            lock (_discovered)
            {
                if (!_discovered.TryGetValue(serviceName, out var existing))
                {
                    change = DiscoveryChange.Added;
                    _discovered[serviceName] = discovered;
                }
                else if (!IPAddress.TryParse(discovered.Host, out _) && IPAddress.TryParse(existing.Host, out _) && existing.Port == discovered.Port)
                {
                    change = DiscoveryChange.Identical;
                    discovered = existing;
                }
                else if (!string.Equals(existing.Host, discovered.Host, StringComparison.OrdinalIgnoreCase) ||
                         existing.Port != discovered.Port)
                {
                    change = DiscoveryChange.Changed;
                    _discovered[serviceName] = discovered;
                }
                else
                {
                    change = DiscoveryChange.Identical;
                    // The entry is rewritten even when unchanged so the latest record instance is
                    // kept.
                    _discovered[serviceName] = discovered;
                }
            }

            SenderDiscovered?.Invoke(discovered, change);
        }
        catch (Exception ex)
        {
            Log.Network.Error($"browse_fail reason=process {LogErrorFields.Fields(ex)}");
        }
    }

    private void OnServiceInstanceShutdown(object? sender, ServiceInstanceShutdownEventArgs e)
    {
        var serviceName = e.ServiceInstanceName.ToString();
        // Removing an unknown name is harmless, but SenderLost is still raised for it.
        lock (_discovered) { _discovered.Remove(serviceName); }
        SenderLost?.Invoke(serviceName);
    }

    /// <summary>
    /// Explicit shutdown (at closing the app). Idempotent.
    /// </summary>
    public void Dispose()
    {
        lock (_startStopLock)
        {
            // The flag is set under the lock before Stop, so a concurrent Start cannot reopen the
            // socket during shutdown.
            if (_disposed) return;
            _disposed = true;
        }

        Stop("shutdown");
    }
}
