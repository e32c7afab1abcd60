using System.Net;
using System.Net.Sockets;

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// The relay's HTTP clients: no proxy and no automatic redirects (the relay follows them itself
/// with a host check at each hop). The connection checks the addresses the host resolves to, so a
/// public name cannot lead to this machine or the LAN unless the client allows private ones.
/// </summary>
internal sealed class RelayNetwork : IDisposable
{
    private readonly HttpClient _public = Create(allowPrivate: false);
    private readonly HttpClient _private = Create(allowPrivate: true);

    public HttpClient Client(bool allowPrivate) => allowPrivate ? _private : _public;

    public void Dispose()
    {
        _public.Dispose();
        _private.Dispose();
    }

    private static HttpClient Create(bool allowPrivate)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(AppConfig.Relay.UpstreamConnectTimeoutSeconds),
            PooledConnectionLifetime = TimeSpan.FromSeconds(AppConfig.Relay.UpstreamPooledConnectionLifetimeSeconds),
            MaxConnectionsPerServer = AppConfig.Relay.MaxConcurrentUpstream,
            ConnectCallback = (context, ct) => ConnectAsync(context.DnsEndPoint, allowPrivate, ct),
        };
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(AppConfig.Relay.UpstreamResourceTimeoutSeconds),
        };
    }

    /// <summary>
    /// Tries each permitted address in turn, each within UpstreamConnectAttemptSeconds. When every
    /// address is refused, the failure names why.
    /// </summary>
    private static async ValueTask<Stream> ConnectAsync(DnsEndPoint endpoint, bool allowPrivate, CancellationToken ct)
    {
        var host = endpoint.Host.Trim('[', ']');
        IPAddress[] addresses = IPAddress.TryParse(host, out var literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        if (addresses.Length == 0)
            throw new DestinationNotAllowedException(DestinationFailure.ResolveFailed);
        var permitted = addresses
            .Where(a => !RemoteMediaRules.IsForbidden(a) && (allowPrivate || !RemoteMediaRules.IsPrivate(a)))
            .ToList();
        if (permitted.Count == 0)
            throw new DestinationNotAllowedException(
                addresses.All(RemoteMediaRules.IsForbidden) ? DestinationFailure.Forbidden : DestinationFailure.PrivateNotAllowed);
        Exception? last = null;
        foreach (var address in permitted)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attempt.CancelAfter(TimeSpan.FromSeconds(AppConfig.Relay.UpstreamConnectAttemptSeconds));
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, endpoint.Port), attempt.Token).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex) when (ex is SocketException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                socket.Dispose();
                last = ex is OperationCanceledException ? new TimeoutException("upstream connect attempt timeout") : ex;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        throw last!;
    }
}
