namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// Operator-configurable mirror limits.
/// Values are read live on every cache decision, so a settings change applies to the
/// next mirror / admission check.
/// </summary>
internal static class RelayCacheSettings
{
    private static int _enabled = 1;
    private static int _limitGB = AppConfig.Relay.CacheDefaultLimitGB;

    public static bool Enabled => Volatile.Read(ref _enabled) != 0;

    /// <summary>The cache quota in GB (valid range 5-100, default 20).</summary>
    public static int LimitGB => Volatile.Read(ref _limitGB);

    /// <summary>
    /// The quota in BYTES (SI gigabytes, 1 GB = 10^9 bytes).
    /// </summary>
    public static long LimitBytes => LimitGB * 1_000_000_000L;

    /// <summary>
    /// Zero maps to the default 20 GB rather than the 5 GB floor; anything else is forced into
    /// 5-100, e.g. 3 becomes 5 and 250 becomes 100.
    /// </summary>
    public static int ClampGB(int gb) => gb == 0 ? AppConfig.Relay.CacheDefaultLimitGB : Math.Clamp(gb, AppConfig.Relay.CacheLimitMinGB, AppConfig.Relay.CacheLimitMaxGB);

    public static void Apply(bool enabled, int limitGB)
    {
        Volatile.Write(ref _enabled, enabled ? 1 : 0);
        // The two writes are separate, so a reader may briefly see the new flag with the old
        // limit.
        Volatile.Write(ref _limitGB, ClampGB(limitGB));
    }
}
