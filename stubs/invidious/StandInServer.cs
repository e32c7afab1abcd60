// Part of the Invidious stand-in (see Program.cs): the server. It answers /api/v1/stats,
// /api/v1/search, /api/v1/videos/{id} and thumbnails over HTTPS with a self-signed certificate made
// at start (one per process), and serves the media bytes over plain HTTP on a second port, with single byte ranges.
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace InvidiousStandIn;

public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    // One certificate for every server in the process, so that a trusting handler trusts them all.
    private static readonly Lazy<X509Certificate2> Certificate = new(CreateCertificate);
    private readonly IReadOnlyList<Video> _videos = Catalogue.Create();
    // Media URLs carry the generation they were issued in; ExpireMediaUrls moves past them.
    private int _generation;
    private int _mediaRequests;
    private int _mediaPort;
    private readonly string _lmt = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000).ToString();

    private StandInServer(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port, o => o.UseHttps(Certificate.Value));
            k.Listen(IPAddress.Loopback, 0);
        });
        _app = builder.Build();
        _app.Run(HandleAsync);
    }

    public static async Task<StandInServer> StartAsync(int port = 0)
    {
        var server = new StandInServer(port);
        await server._app.StartAsync();
        var addresses = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses
            .Select(a => new Uri(a)).ToList();
        server.Port = addresses.First(a => a.Scheme == "https").Port;
        server._mediaPort = addresses.First(a => a.Scheme == "http").Port;
        return server;
    }

    /// <summary>The HTTPS API port.</summary>
    public int Port { get; private set; }

    /// <summary>"127.0.0.1:PORT", for the instance settings.</summary>
    public string Instance => "127.0.0.1:" + Port;

    public IReadOnlyList<string> VideoIds => _videos.Select(v => v.Id).ToArray();

    public int MediaRequestCount => Volatile.Read(ref _mediaRequests);

    /// <summary>The exact bytes of one media file.</summary>
    public byte[] MediaBytes(string videoId, int itag) => (byte[])Find(videoId, itag)!.Bytes.Clone();

    /// <summary>Media URLs issued so far answer 403 from now on.</summary>
    public void ExpireMediaUrls() => Interlocked.Increment(ref _generation);

    /// <summary>A handler that trusts the self-signed certificate of the stand-ins in this process (and only
    /// it, beside the usual chain).</summary>
    public HttpMessageHandler CreateTrustingHandler() => new SocketsHttpHandler
    {
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                errors == SslPolicyErrors.None || cert is not null && cert.GetRawCertData().AsSpan().SequenceEqual(Certificate.Value.RawData),
        },
    };

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Re-imported from PFX so that the private key is usable by TLS on every platform.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private Track? Find(string? videoId, int itag)
        => _videos.FirstOrDefault(v => v.Id == videoId)?.Tracks.FirstOrDefault(t => t.Itag == itag);

    private Task HandleAsync(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments switch
        {
            ["api", "v1", "stats"] => Json(ctx, 200, new { version = "2.0", software = new { name = "invidious", version = "stand-in" }, openRegistrations = false }),
            ["api", "v1", "search"] => Json(ctx, 200, Search(ctx.Request.Query["q"].ToString()).Select(v => ItemJson(v, ctx)).ToArray()),
            ["api", "v1", "videos", var id] => _videos.FirstOrDefault(v => v.Id == id) is { } video
                ? Json(ctx, 200, VideoJson(video, ctx))
                : Json(ctx, 404, new { error = "Video unavailable" }),
            ["vi", var id, "medium.bmp"] when _videos.Any(v => v.Id == id) => Thumbnail(ctx, id),
            ["videoplayback"] => MediaAsync(ctx),
            _ => Json(ctx, 404, new { error = "Not found" }),
        };
    }

    /// <summary>Videos whose title or author holds every word of the query, ignoring case.</summary>
    private IEnumerable<Video> Search(string query)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _videos.Where(v => words.Length > 0 && words.All(w =>
            (v.Title + " " + v.Author).Contains(w, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Real Invidious search items carry more fields, such as description, view count and publish
    /// time, and list several thumbnail sizes. Here each item has a single 32x18 thumbnail.
    /// </summary>
    private Dictionary<string, object?> ItemJson(Video v, HttpContext ctx) => new()
    {
        ["type"] = "video",
        ["title"] = v.Title,
        ["videoId"] = v.Id,
        ["author"] = v.Author,
        ["lengthSeconds"] = v.LengthSeconds,
        ["videoThumbnails"] = new[]
        {
            new { quality = "medium", url = $"https://{ctx.Request.Host}/vi/{v.Id}/medium.bmp", width = 32, height = 18 },
        },
    };

    private Dictionary<string, object?> VideoJson(Video v, HttpContext ctx)
    {
        var json = ItemJson(v, ctx);
        var generation = Volatile.Read(ref _generation);
        string Url(Track t) => $"http://127.0.0.1:{_mediaPort}/videoplayback?id={v.Id}&itag={t.Itag}&gen={generation}";
        // Like Invidious, numbers of the adaptive formats are strings.
        json["adaptiveFormats"] = v.Tracks.Where(t => t.Adaptive).Select(t => new
        {
            init = $"0-{t.InitEnd - 1}",
            index = $"{t.InitEnd}-{t.IndexEnd - 1}",
            bitrate = (t.Bytes.LongLength * 8 / v.LengthSeconds).ToString(),
            url = Url(t),
            itag = t.Itag.ToString(),
            type = t.Type,
            clen = t.Bytes.LongLength.ToString(),
            lmt = _lmt,
            container = "mp4",
        }).ToArray();
        json["formatStreams"] = v.Tracks.Where(t => !t.Adaptive).Select(t => new
        {
            url = Url(t),
            itag = t.Itag.ToString(),
            type = t.Type,
            quality = "medium",
            container = "mp4",
            size = "640x360",
        }).ToArray();
        return json;
    }

    private static Task Json(HttpContext ctx, int status, object body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        return ctx.Response.Body.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body)).AsTask();
    }

    /// <summary>A small 32x18 BMP in a colour taken from the video id.</summary>
    private static Task Thumbnail(HttpContext ctx, string id)
    {
        const int w = 32, h = 18, size = 54 + w * h * 3;
        var bmp = new byte[size];
        "BM"u8.CopyTo(bmp);
        BitConverter.TryWriteBytes(bmp.AsSpan(2), size);
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 54);
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 40);
        BitConverter.TryWriteBytes(bmp.AsSpan(18), w);
        BitConverter.TryWriteBytes(bmp.AsSpan(22), h);
        BitConverter.TryWriteBytes(bmp.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(bmp.AsSpan(28), (short)24);
        for (int i = 54; i < size; i++) bmp[i] = (byte)id[i % 3];
        ctx.Response.ContentType = "image/bmp";
        return ctx.Response.Body.WriteAsync(bmp).AsTask();
    }

    /// <summary>One media file: 403 for an expired URL, else the whole file (200) or one byte range
    /// (206 with Content-Range; 416 when it can't be met).</summary>
    private async Task MediaAsync(HttpContext ctx)
    {
        var query = ctx.Request.Query;
        var track = Find(query["id"], int.TryParse(query["itag"], out var itag) ? itag : -1);
        if (track is null) { ctx.Response.StatusCode = 404; return; }
        if (!int.TryParse(query["gen"], out var gen) || gen < Volatile.Read(ref _generation)) { ctx.Response.StatusCode = 403; return; }

        long length = track.Bytes.LongLength, start = 0, end = length - 1;
        var range = ctx.Request.Headers.Range.ToString();
        if (range.Length > 0)
        {
            if (!TryParseRange(range, length, out start, out end))
            {
                ctx.Response.StatusCode = 416;
                ctx.Response.Headers.ContentRange = $"bytes */{length}";
                return;
            }
            ctx.Response.StatusCode = 206;
            ctx.Response.Headers.ContentRange = $"bytes {start}-{end}/{length}";
        }
        ctx.Response.ContentType = track.Type.Split(';')[0];
        ctx.Response.Headers.AcceptRanges = "bytes";
        ctx.Response.ContentLength = end - start + 1;
        if (HttpMethods.IsHead(ctx.Request.Method)) return;
        Interlocked.Increment(ref _mediaRequests);
        await ctx.Response.Body.WriteAsync(track.Bytes.AsMemory((int)start, (int)(end - start + 1)), ctx.RequestAborted);
    }

    /// <summary>A single "bytes=a-b", "bytes=a-" or "bytes=-n" range within the file.</summary>
    private static bool TryParseRange(string header, long length, out long start, out long end)
    {
        start = end = 0;
        if (!header.StartsWith("bytes=", StringComparison.Ordinal) || header.Contains(',')) return false;
        var parts = header[6..].Split('-');
        if (parts.Length != 2) return false;
        if (parts[0].Length == 0)
        {
            if (!long.TryParse(parts[1], out var suffix) || suffix <= 0) return false;
            start = Math.Max(0, length - suffix);
            end = length - 1;
            return true;
        }
        if (!long.TryParse(parts[0], out start) || start >= length) return false;
        if (parts[1].Length == 0) { end = length - 1; return true; }
        return long.TryParse(parts[1], out end) && end >= start && (end = Math.Min(end, length - 1)) >= start;
    }
}
