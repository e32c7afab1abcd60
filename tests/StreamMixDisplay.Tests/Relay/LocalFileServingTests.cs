/*
 * Tests LocalVideoHttpServer serving a registered file by its token: a whole GET, byte ranges, a
 * suffix range, a range past the end, HEAD, unknown and unregistered tokens, and a check passed at
 * registration that refuses a changed file. Each test gets a new server over an uncached
 * RemoteMediaRelay, a 700,000-byte file of seeded random bytes named clip.mp4, and the port that
 * EnsureReady returns.
 */
using System.Net;
using System.Net.Http.Headers;
using StreamMixDisplay.Network;
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.Relay;

/// <summary>The PC's HTTP server serving a local file by token, as the iPad fetches it.</summary>
public sealed class LocalFileServingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("smd-serve-").FullName;
    private readonly LocalVideoHttpServer _server = new(new RemoteMediaRelay(useCache: false));
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// 700,000 bytes is more than two 256 KiB pieces (524,288 bytes), so a whole read and the large
    /// range both span several pieces.
    /// </summary>
    private readonly byte[] _content = new byte[700_000];
    private readonly string _path;
    private readonly int _port;

    public LocalFileServingTests()
    {
        new Random(7).NextBytes(_content);
        _path = Path.Combine(_folder, "clip.mp4");
        File.WriteAllBytes(_path, _content);
        // EnsureReady returns the port that Url builds on.
        _port = _server.EnsureReady();
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The token is the whole request path.
    /// </summary>
    private Uri Url(string token) => new($"http://127.0.0.1:{_port}/{token}");

    private async Task<HttpResponseMessage> GetAsync(string token, string? range = null, HttpMethod? method = null)
    {
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, Url(token));
        // TryAddWithoutValidation sends the Range text exactly as written.
        if (range is not null) request.Headers.TryAddWithoutValidation("Range", range);
        return await _client.SendAsync(request);
    }

    [Fact]
    public async Task WholeFileRangesHeadAndUnknownToken()
    {
        var token = _server.Register(_path);

        using (var whole = await GetAsync(token))
        {
            Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
            Assert.Equal("video/mp4", whole.Content.Headers.ContentType?.MediaType);
            Assert.Equal(_content, await whole.Content.ReadAsByteArrayAsync());
        }

        // A range that spans the server's 256 KiB send pieces.
        using (var part = await GetAsync(token, "bytes=200000-600000"))
        {
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            // HTTP ranges include both ends, so 200000-600000 is 400,001 bytes, the same as the
            // slice 200000..600001, and the header must read bytes 200000-600000/700000.
            Assert.Equal(new ContentRangeHeaderValue(200000, 600000, _content.Length).ToString(),
                part.Content.Headers.ContentRange?.ToString());
            Assert.Equal(_content[200000..600001], await part.Content.ReadAsByteArrayAsync());
        }

        // A suffix range of -100 asks for the last 100 bytes, 699900 through 699999.
        using (var suffix = await GetAsync(token, "bytes=-100"))
            Assert.Equal(_content[^100..], await suffix.Content.ReadAsByteArrayAsync());

        using (var bad = await GetAsync(token, $"bytes={_content.Length}-"))
        {
            Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, bad.StatusCode);
            Assert.Equal($"bytes */{_content.Length}", bad.Content.Headers.ContentRange?.ToString());
        }

        // HEAD reports the full length but returns no body.
        using (var head = await GetAsync(token, method: HttpMethod.Head))
        {
            Assert.Equal(HttpStatusCode.OK, head.StatusCode);
            Assert.Equal(_content.Length, head.Content.Headers.ContentLength);
            Assert.Empty(await head.Content.ReadAsByteArrayAsync());
        }

        // A fresh GUID in upper case cannot be a token the server issued.
        using (var unknown = await GetAsync(Guid.NewGuid().ToString().ToUpperInvariant()))
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        // After Unregister the same token gives 404.
        _server.Unregister(token);
        using (var gone = await GetAsync(token))
            Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task FileChangedSinceRegistrationIsNotServed()
    {
        var registered = File.GetLastWriteTimeUtc(_path);
        // The check passed at registration accepts the file only while its write time equals the
        // one recorded here.
        var token = _server.Register(_path, path => File.GetLastWriteTimeUtc(path) == registered);
        using (var before = await GetAsync(token, "bytes=0-9"))
            Assert.Equal(HttpStatusCode.PartialContent, before.StatusCode);

        File.WriteAllBytes(_path, _content[..1000]);
        // The write time is set a minute later explicitly, so the check fails even if the rewrite
        // would otherwise leave the same timestamp.
        File.SetLastWriteTimeUtc(_path, registered.AddMinutes(1));
        using var after = await GetAsync(token);
        // The changed file is answered with 404 rather than served.
        Assert.Equal(HttpStatusCode.NotFound, after.StatusCode);
    }
}
