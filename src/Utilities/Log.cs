using System.Security.Cryptography;
using System.Text;

namespace StreamMixDisplay.Utilities;

/// <summary>
/// 로그 카테고리 하나 — 수준별 메서드가 <see cref="FileLog.Shared"/>에 기록한다.
/// </summary>
public sealed class LogCategory
{
    public string Name { get; }

    internal LogCategory(string name)
    {
        Name = name;
    }

    public void Notice(string message) => FileLog.Shared.Write("notice", Name, message);

    public void Error(string message) => FileLog.Shared.Write("error", Name, message);

    public void Fault(string message) => FileLog.Shared.Write("fault", Name, message);

    [System.Diagnostics.Conditional("DEBUG")]
    public void Debug(string message) => FileLog.Shared.Write("debug", Name, message);
}

/// <summary>
/// 로그 카테고리와 기록 값 정리 도구.
/// 식별자는 <see cref="Log.Hash"/>(소금 sha256 앞 4바이트 hex 소문자 고정 8자)로 남기고,
/// 자유 텍스트(원인 메시지)는 <see cref="Log.Sanitize"/>(공백·제어문자→'_' 치환·160자 컷)를
/// 통과시켜 넣는다.
/// </summary>
public static class Log
{
    /// <summary>호출 체인을 묶는 8자 op id.</summary>
    public static string NewOp() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Drawn once per process, so the same value hashes alike within a run but differs across runs;
    /// hashes cannot be joined between launches.
    /// </summary>
    private static readonly byte[] Salt = RandomNumberGenerator.GetBytes(16); // 프로세스 랜덤 — 세션 내 안정, 영속 비저장

    public static string Hash(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "-";
        // Salt bytes come first, then the UTF-8 bytes of the value, hashed as one buffer.
        var data = new byte[Salt.Length + Encoding.UTF8.GetByteCount(value)];
        Buffer.BlockCopy(Salt, 0, data, 0, Salt.Length);
        Encoding.UTF8.GetBytes(value, 0, value.Length, data, Salt.Length);
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(data, hash);
        // Only the first 4 of 32 digest bytes are kept, giving exactly 8 lowercase hex characters;
        // distinct values can collide.
        return Convert.ToHexString(hash[..4]).ToLowerInvariant();
    }

    /// <summary>원인 메시지 정리: 공백·제어문자→'_' 치환(필드 분리 유지)·maxLength자 컷. 출력은 항상
    /// 비어 있지 않다(빈 입력 = "-").</summary>
    public static string Sanitize(string? value, int maxLength = 160)
    {
        if (string.IsNullOrEmpty(value)) return "-";
        var sb = new StringBuilder(Math.Min(value.Length, maxLength));
        foreach (var c in value)
        {
            // The cap counts UTF-16 chars, so a surrogate pair at the limit can be split.
            if (sb.Length >= maxLength) break;
            // Replacing whitespace keeps the result a single space-free token, so key=value fields
            // in the line stay separable.
            sb.Append(char.IsWhiteSpace(c) || char.IsControl(c) ? '_' : c);
        }
        return sb.Length == 0 ? "-" : sb.ToString();
    }

    public static readonly LogCategory Network = new("network");
    public static readonly LogCategory Session = new("session");
    public static readonly LogCategory Heartbeat = new("heartbeat");
    public static readonly LogCategory Video = new("video");
    public static readonly LogCategory Spout = new("spout");
    public static readonly LogCategory LocalVideo = new("localvideo");
    public static readonly LogCategory Source = new("source");
    public static readonly LogCategory Bpm = new("bpm");
    public static readonly LogCategory Osc = new("osc");
    public static readonly LogCategory App = new("app");
}

/// <summary>
/// 되풀이 이벤트의 id별 쓰로틀 — 처음 3회는 모두, 그 뒤로는 every번째마다만 기록을 허용한다.
/// </summary>
public static class LogThrottle
{
    /// <summary>
    /// id의 호출 횟수를 1 올린다. 처음 3회이거나 횟수가 every의 배수면 그 횟수를, 아니면 null을
    /// 돌려준다. every가 1보다 작으면 1로 본다.
    /// </summary>
    public static long? Gate(string id, int every = 60)
    {
        if (every < 1) every = 1;
        long n;
        lock (Sync)
        {
            Counters.TryGetValue(id, out n);
            // Counters only grow until Reset; each distinct id keeps an entry for the process
            // lifetime.
            Counters[id] = ++n;
        }
        // With every=10, calls 1, 2, 3, 10, 20, 30 pass; calls 4 to 9 return null.
        if (n > 3 && n % every != 0) return null; // 폭주: 기록하지 않고 폐기
        return n;
    }

    /// <summary>
    /// id의 카운터를 지우고 그때까지의 누적 횟수를 돌려준다. 카운터가 없으면 null.
    /// </summary>
    public static long? Reset(string id)
    {
        lock (Sync)
        {
            // A missing id and a zero count both return null.
            if (!Counters.TryGetValue(id, out var n) || n == 0)
                return null;
            Counters.Remove(id);
            return n;
        }
    }

    private static readonly object Sync = new();
    private static readonly Dictionary<string, long> Counters = new();
}
