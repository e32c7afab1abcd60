/*
 * Keeps an ordered table of API hosts (user entries first, then the built-in defaults when
 * fallback is on), tracks which one is current, and switches hosts on request failures or after
 * health probes. The constructor loads user entries and the fallback flag from a JSON file, and
 * ApplyAsync replaces them later. The table, the current instance, the generation counter and the
 * health-check state are guarded by one lock object. Health checks probe every effective host in
 * parallel, and a generation counter throws away results computed against a table that was
 * replaced in the meantime. StartMonitoring runs an initial check and re-checks when network
 * availability returns, and Dispose unsubscribes from network events.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// Manages Invidious instance selection, monitoring, and failover.
/// </summary>
internal sealed partial class InvidiousInstanceManager : IDisposable
{
    /// <summary>
    /// Prefix of every base URL and probe URI built here, joined as scheme + "://" + host.
    /// </summary>
    public static string ApiScheme { get; private set; } = "https";

    // Public instances appended after user entries when fallback is enabled, each with the Auto proxy policy.
    public static IReadOnlyList<InvidiousInstance> DefaultInstances { get; } =
        AppConfig.Invidious.DefaultHosts.Select(h => new InvidiousInstance(h, ProxyPolicy.Auto)).ToArray();

    /// <summary>
    /// JSON file read once by the constructor.
    /// </summary>
    private readonly string _settingsPath;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the client, so Dispose leaves a caller-supplied
    /// client alone.
    /// </summary>
    private readonly bool _ownsHttp;
    /// <summary>
    /// Guards every mutable field below; network-event and logging work runs partly outside it.
    /// </summary>
    private readonly object _gate = new();

    private IReadOnlyList<InvidiousInstance> _userInstances;
    private bool _defaultFallbackEnabled;
    /// <summary>
    /// Never null after construction, so readers can use its Host without checks.
    /// </summary>
    private InvidiousInstance _currentInstance;

    /// <summary>
    /// Incremented by ApplyAsync on any real change; a health check captures it at start and may
    /// only commit results if it still matches.
    /// </summary>
    private int _configGeneration;
    private bool _isMonitoring;
    /// <summary>
    /// Set only when a current-generation check finds a healthy host; null means unforced checks
    /// are not throttled.
    /// </summary>
    private DateTime? _lastHealthCheckAt;
    /// <summary>
    /// In-flight check shared by concurrent callers, cleared by whichever awaiter finishes first.
    /// </summary>
    private Task? _ongoingHealthCheck;
    /// <summary>
    /// Null until the first availability event, so that first event never counts as a recovery.
    /// </summary>
    private bool? _lastNetworkAvailable;
    private bool _disposed;

    public InvidiousInstanceManager(string? settingsPath = null, HttpClient? http = null)
    {
        _settingsPath = settingsPath ?? DefaultSettingsPath();
        _ownsHttp = http == null;
        // The infinite client timeout is intentional, because each probe gets its own deadline
        // from a cancellation token in CheckInstanceAsync.
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        var loaded = LoadFromDisk(_settingsPath);
        _userInstances = loaded.UserInstances;
        _defaultFallbackEnabled = loaded.DefaultFallbackEnabled;
        // Compose falls back to the defaults when the combined list is empty, so this literal host
        // is reached only if no default hosts are configured.
        _currentInstance = Compose(loaded.UserInstances, loaded.DefaultFallbackEnabled).FirstOrDefault()
                           ?? new InvidiousInstance(AppConfig.Invidious.DefaultHosts.FirstOrDefault() ?? "invidious.niaris.net", ProxyPolicy.Auto);
    }

    private static string DefaultSettingsPath()
    {
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(baseDir, "StreamMixDisplay", "invidious.json");
    }

    /// <summary>
    /// Example: user [a], fallback on, defaults [d1, d2] gives [a, d1, d2]; user [a], fallback off
    /// gives [a]; user [], fallback off still gives [d1, d2], so the result is empty only when
    /// there are no defaults.
    /// </summary>
    public static IReadOnlyList<InvidiousInstance> Compose(IReadOnlyList<InvidiousInstance> user, bool fallbackEnabled)
    {
        var combined = fallbackEnabled ? user.Concat(DefaultInstances).ToArray() : user.ToArray();
        return combined.Length > 0 ? combined : DefaultInstances;
    }

    private IReadOnlyList<InvidiousInstance> EffectiveInstancesLocked() => Compose(_userInstances, _defaultFallbackEnabled);

    /// <summary>(hostColonPolicyCsv, fallbackEnabled) fingerprint of the effective instance table.</summary>
    public (string ConfigSnapshot, bool Fallback) ConfigSnapshotDescription()
    {
        lock (_gate)
        {
            // Each entry is host:wireProxy, joined with commas in table order, so reordering
            // entries also changes the fingerprint.
            return (string.Join(',', EffectiveInstancesLocked().Select(i => i.Host + ":" + i.Proxy.ToWire())), _defaultFallbackEnabled);
        }
    }

    /// <summary>
    /// Entries are deduplicated by their sanitized host, so the first occurrence and its proxy
    /// policy win; entries that sanitize to empty are dropped.
    /// </summary>
    private static List<InvidiousInstance> Sanitize(IEnumerable<InvidiousInstance> instances)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var sanitized = new List<InvidiousInstance>();
        foreach (var inst in instances)
        {
            var host = SanitizeHost(inst.Host);
            if (host.Length == 0 || !seen.Add(host)) continue;
            sanitized.Add(inst with { Host = host });
        }
        return sanitized;
    }

    internal static List<InvidiousInstance> SanitizeUserInstances(IEnumerable<InvidiousInstance> instances)
    {
        // Defaults are runtime-composed and never kept in the user list. Exact same host+path only.
        var defaultHosts = new HashSet<string>(AppConfig.Invidious.DefaultHosts, StringComparer.Ordinal);
        // Default filtering uses ordinal matching on sanitized hosts, so a default host written
        // with an extra path is kept as a user entry.
        return Sanitize(instances).Where(i => !defaultHosts.Contains(i.Host) && IsValidHost(i.Host)).ToList();
    }

    /// <summary>Trim, strip a leading "https://" and then a leading "http://", strip trailing slashes, lowercase
    /// the host and preserve the path as is.</summary>
    public static string SanitizeHost(string input)
    {
        var s = input.Trim();
        foreach (var scheme in new[] { "https://", "http://" })
        {
            if (s.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                s = s[scheme.Length..];
            }
        }
        s = s.TrimEnd('/');
        var slash = s.IndexOf('/');
        if (slash < 0) return s.ToLowerInvariant();
        // Only the part before the first slash is lowercased, because paths can be case-sensitive.
        return s[..slash].ToLowerInvariant() + s[slash..];
    }

    /// <summary>Per-host validation: no whitespace, no '?', '#', '@', '\'; no '%' in the authority; the
    /// https://{host}/api/v1/stats construction must validate as an absolute URI; ports must be 1-65535,
    /// with bracketed IPv6 support.</summary>
    public static bool IsValidHost(string host)
    {
        if (host.Length == 0) return false;
        foreach (var c in host)
        {
            // These characters would otherwise turn part of the host into a query, fragment, user
            // info or escape.
            if (char.IsWhiteSpace(c) || "?#@\\".Contains(c)) return false;
        }
        var slash = host.IndexOf('/');
        var authority = slash < 0 ? host : host[..slash];
        // A percent sign is rejected only in the authority; percent-encoding in the path is
        // allowed.
        if (authority.Contains('%')) return false;
        if (!Uri.TryCreate("https://" + host, UriKind.Absolute, out var test)) return false;
        // The parsed URI is re-checked as well, in case the parser reads user info, a query or a
        // fragment that the character scan missed.
        if (string.IsNullOrEmpty(test.Host) || test.Query.Length > 0 || test.Fragment.Length > 0 || test.UserInfo.Length > 0) return false;
        if (!Uri.TryCreate("https://" + host + "/api/v1/stats", UriKind.Absolute, out _)) return false;
        
        string? portStr = null;

        // IPv6 with brackets
        if (authority.StartsWith('['))
        {
            // Examples: "[::1]" is valid without a port, "[::1]:8080" yields port "8080", and
            // "[::1]x" or "[::1" is rejected.
            var closing = authority.IndexOf(']');
            if (closing < 0) return false;
            var rest = authority[(closing + 1)..];
            if (rest.Length == 0) return true;
            if (!rest.StartsWith(':')) return false;
            portStr = rest[1..];
        }
        else
        {
            // The last colon is used, so "host:443" yields "443" and "host:" yields an empty port
            // that fails below.
            var colon = authority.LastIndexOf(':');
            if (colon >= 0) portStr = authority[(colon + 1)..];
        }

        if (portStr != null)
        {
            // The digits-only test comes first because int.TryParse would also accept forms such
            // as "+80" or surrounding spaces.
            if (portStr.Length == 0 || !portStr.All(char.IsAsciiDigit)) return false;
            // Overflowing input such as "99999999999" fails TryParse, and 0 or 65536 fail the
            // range test.
            if (!int.TryParse(portStr, out var port) || port < 1 || port > 65535) return false;
        }

        return true;
    }

    // --- Public surface ---------------------------------------------------------------------------------------

    /// <summary>Effective host order (user then fallback when enabled).</summary>
    public IReadOnlyList<string> Hosts
    {
        get { lock (_gate) { return EffectiveInstancesLocked().Select(i => i.Host).ToArray(); } }
    }

    public string CurrentBaseUrl
    {
        get { lock (_gate) { return ApiScheme + "://" + _currentInstance.Host; } }
    }

    public InvidiousInstance CurrentInstance { get { lock (_gate) { return _currentInstance; } } }

    /// <summary>Editable user-only list (for the UI).</summary>
    public IReadOnlyList<InvidiousInstance> EditableUserInstances { get { lock (_gate) { return _userInstances; } } }

    public bool IsDefaultFallbackEnabled { get { lock (_gate) { return _defaultFallbackEnabled; } } }

    public IReadOnlyList<string> EffectiveHosts() => Hosts;

    public ProxyPolicy PolicyForHost(string host)
    {
        // A host that is not in the effective table gets the Auto policy.
        lock (_gate) { return EffectiveInstancesLocked().FirstOrDefault(i => i.Host == host)?.Proxy ?? ProxyPolicy.Auto; }
    }

    /// <summary>Apply a new instance list and fallback toggle atomically. On a change, bumps the config generation
    /// and recomputes the current instance; optionally persists and runs a forced health check.</summary>
    public async Task ApplyAsync(IReadOnlyList<InvidiousInstance> userInstances, bool defaultFallbackEnabled, bool persist = true, bool healthCheck = true)
    {
        // Sanitizing runs outside the lock because it reads only the argument and static
        // configuration.
        var sanitized = SanitizeUserInstances(userInstances);
        bool listChanged, fallbackChanged;
        lock (_gate)
        {
            // Entries are compared by value, so changing only a proxy policy also counts as a list
            // change.
            listChanged = !_userInstances.SequenceEqual(sanitized);
            fallbackChanged = _defaultFallbackEnabled != defaultFallbackEnabled;
            _userInstances = sanitized;
            _defaultFallbackEnabled = defaultFallbackEnabled;
            if (listChanged || fallbackChanged)
            {
                _configGeneration++;
                // The generation bump makes any health check already in flight discard its
                // results.
                RecomputeCurrentInstanceLocked();
            }
        }
        // Persisting happens even when nothing changed.
        if (persist) SaveToDisk();
        if (listChanged) Log.Source.Notice($"user_instances_update count={sanitized.Count}");
        if (fallbackChanged) Log.Source.Notice($"default_fallback_set enabled={(defaultFallbackEnabled ? "true" : "false")}");
        // The check is forced so that a new table is probed right away, even inside the cooldown.
        if ((listChanged || fallbackChanged) && healthCheck) await PerformHealthCheckAsync(force: true).ConfigureAwait(false);
    }

    /// <summary>Keep the selected host if still present, otherwise the first effective instance.</summary>
    private void RecomputeCurrentInstanceLocked()
    {
        var effective = EffectiveInstancesLocked();
        // Example: current b and new table [a, b] keeps b; new table [a, c] picks a; an empty
        // table keeps the old instance.
        _currentInstance = effective.FirstOrDefault(i => i.Host == _currentInstance.Host)
                           ?? effective.FirstOrDefault() ?? _currentInstance;
    }

    public void StartMonitoring()
    {
        lock (_gate)
        {
            // Repeated calls are no-ops, and so is a call after Dispose.
            if (_isMonitoring || _disposed) return;
            _isMonitoring = true;
        }
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        // Detached background probe; failures are logged instead of going unobserved.
        _ = RunLoggedAsync(() => PerformHealthCheckAsync(force: false), "health_check_initial");
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        bool? previous;
        // Read and write happen in one lock so that two events cannot both see the same previous
        // state.
        lock (_gate) { previous = _lastNetworkAvailable; _lastNetworkAvailable = e.IsAvailable; }
        if (e.IsAvailable)
        {
            // Only a transition from unavailable to available triggers a check; a first event with
            // null history does not.
            if (previous == false)
            {
                Log.Source.Notice("path_recovered");
                _ = RunLoggedAsync(() => PerformHealthCheckAsync(force: false), "health_check_path");
            }
        }
        else Log.Source.Notice("path_lost");
    }

    private static async Task RunLoggedAsync(Func<Task> work, string what)
    {
        // Any exception except OutOfMemoryException is logged and absorbed, because the returned
        // task is discarded and nothing awaits it.
        try { await work().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Source.Error($"health_check_fail reason={what} {LogErrorFields.Fields(ex)}");
        }
    }

    /// <summary>Advance to the first effective instance not yet tried. Returns its API base URL, or null if every
    /// instance has been tried. Reads and decides under the config lock.</summary>
    public string? AdvanceToNextInstance(ISet<string> triedHosts)
    {
        lock (_gate)
        {
            var effective = EffectiveInstancesLocked();
            foreach (var inst in effective)
            {
                // Hosts are matched in sanitized form, so the caller's set must hold hosts as they
                // appear in the table.
                if (triedHosts.Contains(inst.Host)) continue;
                if (inst.Host != _currentInstance.Host)
                    Log.Source.Notice($"instance_switch from={Log.Sanitize(_currentInstance.Host, 160)} to={Log.Sanitize(inst.Host, 160)} policy={inst.Proxy.ToWire()} reason=failover");
                // Example: table [a, b, c] with tried {a} makes b current and returns its base
                // URL; with tried {a, b, c} the method returns null.
                _currentInstance = inst;
                return ApiScheme + "://" + inst.Host;
            }
            Log.Source.Error($"all_instances_fail total={effective.Count} tried={triedHosts.Count}");
            return null;
        }
    }

    /// <summary>Health check with in-flight coalescing and a 30s cooldown that forced checks bypass.</summary>
    public async Task PerformHealthCheckAsync(bool force = false)
    {
        // A forced request that joined an in-flight check runs its own check once that one completes.
        for (;;)
        {
            Task? waitFor = null;
            Task? mine = null;
            lock (_gate)
            {
                // A running check is joined instead of starting a second one.
                if (_ongoingHealthCheck != null) { waitFor = _ongoingHealthCheck; }
                else
                {
                    if (!force && _lastHealthCheckAt is { } last)
                    {
                        // Example: with a 30-second cooldown and the last check 12 seconds ago,
                        // remaining is 18 and the call returns without probing.
                        var remaining = AppConfig.Api.InvidiousHealthCheckCooldownSeconds - (DateTime.UtcNow - last).TotalSeconds;
                        if (remaining > 0) { Log.Source.Notice($"health_check_skip reason=cooldown remaining_s={(int)remaining}"); return; }
                    }
                    // The task is published while the lock is held, so any caller arriving
                    // afterwards joins it.
                    mine = _ongoingHealthCheck = Task.Run(RunHealthCheckAsync);
                }
            }
            if (waitFor != null)
            {
                await waitFor.ConfigureAwait(false);
                // The reference comparison keeps a waiter from clearing a newer check that started
                // after this one.
                lock (_gate) { if (_ongoingHealthCheck == waitFor) { _ongoingHealthCheck = null; } }
                // A forced caller loops, and then either starts its own check or joins a newer
                // one, so its request is answered by a check that began after it asked.
                if (force) continue;
                return;
            }
            await mine!.ConfigureAwait(false);
            lock (_gate) { if (_ongoingHealthCheck == mine) { _ongoingHealthCheck = null; } }
            return;
        }
    }

    private async Task RunHealthCheckAsync()
    {
        IReadOnlyList<InvidiousInstance> instances;
        int generation;
        // The table and generation are snapshotted together so the probes and the staleness test
        // refer to the same configuration.
        lock (_gate) { instances = EffectiveInstancesLocked(); generation = _configGeneration; }

        // All hosts are probed at once, so a full check takes about one probe timeout rather than
        // one per host.
        var results = await Task.WhenAll(instances.Select(async i => (Host: i.Host, Ok: await CheckInstanceAsync(i.Host).ConfigureAwait(false))))
                                .ConfigureAwait(false);
        var resultMap = results.ToDictionary(r => r.Host, r => r.Ok);
        Log.Source.Notice($"health_check healthy={resultMap.Values.Count(ok => ok)} total={instances.Count}");

        lock (_gate)
        {
            // Only a check for the current generation may update the current instance and the cooldown.
            if (generation != _configGeneration)
            {
                Log.Source.Notice("health_check_skip reason=stale_config remaining_s=0");
                return;
            }
            // The first healthy host in table order wins, so user entries take priority over the
            // defaults.
            var first = instances.FirstOrDefault(i => resultMap.TryGetValue(i.Host, out var ok) && ok);
            // When every host fails, the current instance stays and the cooldown is not started,
            // so the next unforced check can run right away.
            if (first == null) { Log.Source.Error($"all_instances_fail total={instances.Count}"); return; }
            if (first.Host != _currentInstance.Host)
                Log.Source.Notice($"instance_switch from={Log.Sanitize(_currentInstance.Host, 160)} to={Log.Sanitize(first.Host, 160)} policy={first.Proxy.ToWire()} reason=health_check");
            _currentInstance = first;     // mutate config only under the gate
            _lastHealthCheckAt = DateTime.UtcNow;
        }
    }

    /// <summary>3s instance probe: GET /api/v1/stats on host+path, healthy on 200-299.</summary>
    internal async Task<bool> CheckInstanceAsync(string host)
    {
        // A host that cannot form a valid URI counts as unhealthy without sending any request.
        if (!Uri.TryCreate(ApiScheme + "://" + host + "/api/v1/stats", UriKind.Absolute, out var uri)) return false;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(AppConfig.Api.InvidiousHealthCheckTimeoutSeconds));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // Only headers are awaited, because the status code alone decides health.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            return status >= 200 && status < 300;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException) { return false; }
    }

    // --- Persistence ------------------------------------------------------------------------------------------

    private static (IReadOnlyList<InvidiousInstance> UserInstances, bool DefaultFallbackEnabled) LoadFromDisk(string path)
    {
        try
        {
            // A missing file means no user entries with fallback on.
            if (!File.Exists(path)) return (Array.Empty<InvidiousInstance>(), true);
            var dto = System.Text.Json.JsonSerializer.Deserialize<ConfigDto>(File.ReadAllText(path));
            if (dto == null) return (Array.Empty<InvidiousInstance>(), true);
            // Entries without a host are dropped before sanitizing, and each proxy string is
            // parsed through ParseWire.
            var users = SanitizeUserInstances((dto.UserInstances ?? new()).Where(i => i.Host != null)
                .Select(i => new InvidiousInstance(i.Host!, ProxyPolicyExtensions.ParseWire(i.Proxy))));
            // An absent fallback key defaults to enabled.
            return (users, dto.DefaultFallbackEnabled ?? true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Only I/O, access and JSON errors are absorbed here, and they fall back to the same
            // defaults; any other exception propagates out of the constructor.
            Log.App.Error($"config_load_fail reason=invidious {LogErrorFields.Fields(ex)}");
            return (Array.Empty<InvidiousInstance>(), true);
        }
    }

    public void Dispose()
    {
        // The flag makes Dispose idempotent and also stops StartMonitoring from subscribing
        // afterwards.
        lock (_gate) { if (_disposed) return; _disposed = true; }
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        if (_ownsHttp) _http.Dispose();
    }

    // Persisted shape: { "invidiousUserInstances": [{ "host", "proxy" }], "invidiousDefaultFallbackEnabled" }
    private sealed class ConfigDto
    {
        /// <summary>
        /// Both properties are nullable, so absent keys can be told apart from an empty list or
        /// false.
        /// </summary>
        [JsonPropertyName("invidiousUserInstances")] public List<InstanceDto>? UserInstances { get; set; }
        [JsonPropertyName("invidiousDefaultFallbackEnabled")] public bool? DefaultFallbackEnabled { get; set; }
    }

    private sealed class InstanceDto
    {
        [JsonPropertyName("host")] public string? Host { get; set; }
        [JsonPropertyName("proxy")] public string? Proxy { get; set; }
    }
}
