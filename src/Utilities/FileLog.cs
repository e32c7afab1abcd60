using System.Text.Json;
using System.Text.Json.Serialization;

namespace StreamMixDisplay.Utilities;

/// <summary>
/// App 파일 로그의 공유 기록기.
/// write(level, category, message) 가 lock 아래 버퍼 적재(<256KB) 또는 플러시 트리거.
/// 플러시가 버퍼를 한 번에 세그먼트에 쓰고 매니페스트를 원자 갱신한다.
/// 실패는 Log.App.Error로 남긴다 — 조용히 넘기지 않는다. 앱은 절대 죽지 않는다.
/// </summary>
public sealed class FileLog
{
    public static readonly FileLog Shared = new();

    /// <summary>디버그 빌드 여부. 릴리스는 false.</summary>
#if DEBUG
    internal const bool DebugBuild = true;
#else
    internal const bool DebugBuild = false;
#endif

    // ---------------------------------------------------------------- state
    private readonly object _bufferLock = new();
    /// <summary>아직 세그먼트에 쓰이지 않은 줄들(각 줄은 개행으로 끝나는 UTF-8 바이트).</summary>
    private readonly List<byte[]> _pending = new();
    private readonly string _rootDir;
    /// <summary>이 실행의 슬롯 디렉토리 — 루트 아래 <see cref="_launchId"/> 이름의 폴더.</summary>
    private readonly string _launchDir;
    private readonly string _launchId;
    /// <summary>이 프로세스의 PID — 각 줄과 매니페스트의 <c>pid</c>에 기록된다.</summary>
    private readonly int _pid;
    private readonly Manifest _manifest;
    private bool _manifestDirReady;
    private bool _pendingMarkClean;
    private bool _started;
    private int _pendingBytes;
    private int _segmentIndex;
    private string? _pendingFirstTs;
    private string? _pendingLastTs;
    private System.Threading.Timer? _flushTimer;
    private int _flushInProgress;
    private int _writingSuspended;
    private readonly object _stateLock = new();
    private long _lastFlushAtTicks;
    /// <summary>error/fault 직후의 1회성 플러시 타이머 — 직후 비정상 종료돼도 디스크에 남도록.
    /// 최근 플러시가 5초 이내면 예약하지 않고, 이미 예약됐으면 추가 예약은 폐기한다.</summary>
    private System.Threading.Timer? _errorFlushTimer;
    private readonly object _errorFlushLock = new();
    private int _errorFlushPending;

    /// <summary>
    /// Write가 기록하는 줄 1개의 구조.
    /// </summary>
    private sealed class EntryLine
    {
        [JsonPropertyName("ts")] public string Ts { get; set; } = "";
        [JsonPropertyName("level")] public string Level { get; set; } = "";
        [JsonPropertyName("cat")] public string Cat { get; set; } = "";
        [JsonPropertyName("msg")] public string Msg { get; set; } = "";
        [JsonPropertyName("pid")] public int Pid { get; set; }
        [JsonPropertyName("tid")] public string Tid { get; set; } = "";
    }

    /// <summary>매니페스트에 기록되는 세그먼트 파일 1개.</summary>
    public sealed class Segment
    {
        [JsonPropertyName("file")] public string File { get; set; } = "";
        [JsonPropertyName("entries")] public int Entries { get; set; }
        [JsonPropertyName("bytes")] public int Bytes { get; set; }
        [JsonPropertyName("first_ts")] public string? FirstTs { get; set; }
        [JsonPropertyName("last_ts")] public string? LastTs { get; set; }
    }

    /// <summary>슬롯 디렉토리의 manifest.json 내용.</summary>
    public sealed class Manifest
    {
        [JsonPropertyName("vocab_version")] public int VocabVersion { get; set; }
        [JsonPropertyName("launch_id")] public string LaunchId { get; set; } = "";
        [JsonPropertyName("pid")] public int Pid { get; set; }
        [JsonPropertyName("started_at")] public string StartedAt { get; set; } = "";
        [JsonPropertyName("seq")] public int? Seq { get; set; }
        [JsonPropertyName("clean")] public bool Clean { get; set; }
        [JsonPropertyName("truncated")] public bool Truncated { get; set; }
        [JsonPropertyName("entry_count")] public int EntryCount { get; set; }
        [JsonPropertyName("segments")] public List<Segment> Segments { get; set; } = new List<Segment>();
    }

    private FileLog()
    {
        _rootDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamMixDisplay", "LogRing");
        _launchId = AppConfig.Network.SessionId;
        _launchDir = Path.Combine(_rootDir, _launchId);
        _pid = Environment.ProcessId;
        _manifest = new Manifest
        {
            VocabVersion = AppConfig.Logging.VocabVersion,
            LaunchId = _launchId,
            Pid = _pid,
            StartedAt = Timestamp(DateTime.UtcNow),
            Seq = null,
            Clean = false,
            Truncated = false,
            EntryCount = 0,
            Segments = new List<Segment>()
        };
    }

    // ---------------------------------------------------------- 런치 시퀀스

    /// <summary>
    /// 앱 시작 시 1회.
    /// 슬롯 디렉토리(이 실행의 폴더) 보장 → launch.seq 증가 → non-clean 매니페스트 기록 → 이전
    /// 실행 클린 판정 → 오래된 디렉토리 정리 → 30초 플러시 타이머.
    /// </summary>
    public void Start()
    {
        // 진입부 멱등 — 두 번째 호출은 아무것도 하지 않는다.
        lock (_stateLock)
        {
            if (_started) return;
            _started = true;
        }

        try
        {
            Directory.CreateDirectory(_launchDir);
            var seq = NextLaunchSeq(_rootDir);

            lock (_stateLock)
            {
                // 그 전까지의 이벤트는 메모리 버퍼에만 쌓인다(1MB를 넘으면 DrainAndWrite가 버린다).
                _manifest.Seq = seq;
                if (_pendingMarkClean) _manifest.Clean = true;
                _manifestDirReady = true;
                CommitManifestLocked();
            }
        }
        catch (Exception ex)
        {
            Log.App.Error("ring_flush_fail reason=launch_marker " + LogErrorFields.Fields(ex));
        }

        string prevExit;
        try { prevExit = PreviousExitLabel(_rootDir, _launchId); }
        catch (Exception ex)
        {
            prevExit = "unknown";
            Log.App.Error("ring_flush_fail reason=prev_exit " + LogErrorFields.Fields(ex));
        }

        try { PruneOldLaunches(); }
        catch (Exception ex) { Log.App.Error("ring_flush_fail reason=prune " + LogErrorFields.Fields(ex)); }

        var interval = TimeSpan.FromSeconds(AppConfig.Logging.FlushIntervalSeconds);
        _flushTimer = new System.Threading.Timer(_ => SafeFlush(), null, interval, interval);

        // 직전 실행 판정과 launch_id(왼쪽 8자)·pid.
        Log.App.Notice($"app_launch prev_exit={prevExit} launch_id={ShortId(_launchId)} pid={_pid}");
    }

    /// <summary>
    /// LogCategory의 수준별 메서드가 호출한다. 줄을 버퍼에 쌓고, 256KB에 이르면 스레드 풀에서
    /// 플러시하며, error/fault는 후행 플러시를 요청한다.
    /// </summary>
    internal void Write(string level, string category, string message)
    {
        if (level == "debug") return; // 디버그 수준은 파일에 기록하지 않는다.
        if (Volatile.Read(ref _writingSuspended) != 0) return;                 // 용량 상한 초과 후: 기록 전면 정지

        try
        {
            var ts = Timestamp(DateTime.UtcNow);
            var entry = new EntryLine
            {
                Ts = ts,
                Level = level,
                Cat = category,
                Msg = message,
                Pid = _pid,
                Tid = Environment.CurrentManagedThreadId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            // 줄 바이트 — 이스케이프는 JsonSerializer 기본.
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(entry);
            byte[] line = new byte[bytes.Length + 1];
            Buffer.BlockCopy(bytes, 0, line, 0, bytes.Length);
            line[bytes.Length] = (byte)'\n';

            bool overflow;
            lock (_bufferLock)
            {
                _pending.Add(line);
                _pendingBytes += line.Length;
                _pendingFirstTs ??= ts;
                _pendingLastTs = ts;
                overflow = _pendingBytes >= AppConfig.Logging.PendingFlushThresholdBytes;
            }

            // 버퍼는 절대 무한 성장하지 않는다.
            if (overflow)
                ThreadPool.UnsafeQueueUserWorkItem(_ => SafeFlush(), null);
            else if (level == "error" || level == "fault")
            {
                // error/fault 후행 플러시 — 직후 비정상 종료돼도 디스크에 남도록.
                RequestFlush();
            }
        }
        catch { /* 로그 경로 실패가 앱을 죽이면 안 된다. */ }
    }

    /// <summary>
    /// 1초 후 1회 플러시를 예약한다. 최근 플러시에서 5초가 지나지 않았으면 예약하지 않고,
    /// 이미 예약된 타이머가 있으면 추가 예약은 폐기한다 — 폭주 시 디스크 I/O가 늘지 않게.
    /// 30초 주기 타이머와 종료 플러시(FlushBeforeExit)는 건드리지 않는다.
    /// </summary>
    public void RequestFlush()
    {
        // 5초 스로틀 — 최근 플러시에서 경과가 5초 미만이면 예약 자체를 생략.
        var sinceFlush = (DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastFlushAtTicks))
            / (double)TimeSpan.TicksPerSecond;
        if (sinceFlush >= 0 && sinceFlush < AppConfig.Logging.ErrorFlushDebounceSeconds) return;

        lock (_errorFlushLock)
        {
            if (_errorFlushPending != 0) return; // 이미 예약됨 — 폐기
            _errorFlushPending = 1;
            try
            {
                _errorFlushTimer?.Dispose();
                _errorFlushTimer = new System.Threading.Timer(_ => OnErrorFlushTimer(), null,
                    TimeSpan.FromSeconds(AppConfig.Logging.ErrorFlushDelaySeconds), Timeout.InfiniteTimeSpan); // 1회성
                return;
            }
            catch { _errorFlushPending = 0; } // 예약 실패 — 다음 발화에 맡김
        }
    }

    private void OnErrorFlushTimer()
    {
        lock (_errorFlushLock) _errorFlushPending = 0; // 단일 비행 해제(다음 발화 허용)
        SafeFlush();
    }

    /// <summary>즉시 1회 플러시.</summary>
    public void FlushNow() => SafeFlush();

    /// <summary>정상 종료 시 1회: clean 확정 → 최종 플러시 → 타이머 해제.</summary>
    public void FlushBeforeExit()
    {
        MarkCleanNow();
        SafeFlush(); // 진행 중인 플러시가 있으면 SafeFlush는 그냥 돌아온다.
        try
        {
            _flushTimer?.Dispose();
            _flushTimer = null;
            lock (_errorFlushLock)
            {
                // 대기 중이던 error/fault 타이머가 종료 후 발화하지 않도록 명시 해제.
                _errorFlushTimer?.Dispose();
                _errorFlushTimer = null;
                _errorFlushPending = 0;
            }
        }
        catch { }
    }

    // ----------------------------------------------- 슬롯 수집·매니페스트

    /// <summary>
    /// 슬롯 디렉토리 목록 — 현재 실행이 맨 앞, 나머지는 최신 순(seq, 시작 시각; 매니페스트가
    /// 없으면 디렉토리 생성 시각). limit가 있으면 그 수만 남긴다.
    /// </summary>
    public IReadOnlyList<string> CollectLaunchDirectories(int? limit)
    {
        var all = new List<string>();
        try
        {
            var rows = new List<(string Dir, Manifest? Manifest)>();
            foreach (var dir in ListLaunchDirs(_rootDir))
                rows.Add((dir, ReadManifest(dir)));
            rows.Sort((a, b) => string.CompareOrdinal(LaunchOrderKey(b.Dir, b.Manifest), LaunchOrderKey(a.Dir, a.Manifest)));
            foreach (var r in rows) all.Add(r.Dir);

            // 현재 슬롯이 목록 앞이 아니면 맨 앞으로 당긴다.
            var currentIndex = all.FindIndex(d => string.Equals(Path.GetFileName(d), _launchId, StringComparison.OrdinalIgnoreCase));
            if (currentIndex > 0)
            {
                var current = all[currentIndex];
                all.RemoveAt(currentIndex);
                all.Insert(0, current);
            }

            if (limit is int cap && all.Count > cap)
                all.RemoveRange(cap, all.Count - cap); // 상한 — 오래된 것부터 탈락
        }
        catch (Exception ex) { Log.App.Error("ring_flush_fail reason=collect_dirs " + LogErrorFields.Fields(ex)); }
        return all;
    }

    /// <summary>
    /// 슬롯 매니페스트 읽기. 없거나 읽을 수 없으면 null. .tmp는 폴백하지 않는다.
    /// </summary>
    public static Manifest? ReadManifest(string launchDir)
    {
        try
        {
            var path = Path.Combine(launchDir, "manifest.json");
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(path));
        }
        catch { return null; }
    }

    // -------------------------------------------------------- 기록·플러시

    private void SafeFlush()
    {
        if (Interlocked.CompareExchange(ref _flushInProgress, 1, 0) != 0) return; // 배타 — 동시 플러시 방지.
        try
        {
            Interlocked.Exchange(ref _lastFlushAtTicks, DateTime.UtcNow.Ticks);
            if (Volatile.Read(ref _writingSuspended) != 0)
            {
                DropPending();
                return;
            }
            DrainAndWrite(enforceCap: true);
        }
        catch (Exception ex)
        {
            Log.App.Error("ring_flush_fail reason=segment " + LogErrorFields.Fields(ex));
        }
        finally
        {
            Volatile.Write(ref _flushInProgress, 0);
        }
    }

    /// <summary>
    /// 버퍼 드레인 → 세그먼트 1건 기록 → 매니페스트 원자 갱신 → (enforceCap) 세그먼트 합이
    /// 10 MiB를 넘으면 truncated 표시 후 남은 버퍼를 쓰고 이 실행의 기록을 정지한다.
    /// </summary>
    private void DrainAndWrite(bool enforceCap)
    {
        bool manifestReady;
        lock (_stateLock) { manifestReady = _manifestDirReady; }
        if (!manifestReady)
        {
            lock (_bufferLock)
            {
                if (_pendingBytes <= 1024 * 1024) return; // 아직 상한 내 — 슬롯 생성 후 배출.
            }
            DropPending();
            return;
        }

        byte[] bytes;
        int count;
        string firstTs, lastTs;
        lock (_bufferLock)
        {
            if (_pending.Count == 0) return;
            bytes = new byte[_pendingBytes];
            int offset = 0;
            foreach (var item in _pending)
            {
                Buffer.BlockCopy(item, 0, bytes, offset, item.Length);
                offset += item.Length;
            }
            count = _pending.Count;
            firstTs = _pendingFirstTs!;
            lastTs = _pendingLastTs!;
            _pending.Clear();
            _pendingBytes = 0;
            _pendingFirstTs = null;
            _pendingLastTs = null;
        }

        _segmentIndex++;
        var fileName = $"seg-{_segmentIndex:D6}.ndjson";
        WriteAllBytesSynced(Path.Combine(_launchDir, fileName), bytes);

        int total;
        lock (_stateLock)
        {
            _manifest.Segments.Add(new Segment { File = fileName, Entries = count, Bytes = bytes.Length, FirstTs = firstTs, LastTs = lastTs });
            _manifest.EntryCount += count;
            CommitManifestLocked();
            total = TotalSegmentBytesLocked();
        }

        if (!enforceCap || total <= AppConfig.Logging.PerLaunchCapBytes) return;

        // 실행당 상한 10 MiB 초과 — 매니페스트에 truncated 표시.
        lock (_stateLock)
        {
            _manifest.Truncated = true;
            CommitManifestLocked();
        }
        Log.App.Notice($"ring_truncated reason=per_launch_cap size_b={total}");

        // 방금 남긴 ring_truncated 줄까지 쓰고 기록을 정지한다.
        DrainAndWrite(enforceCap: false);
        Volatile.Write(ref _writingSuspended, 1); // 이후 Write는 아무것도 쌓지 않는다.
    }

    private void DropPending()
    {
        lock (_bufferLock)
        {
            _pending.Clear();
            _pendingBytes = 0;
            _pendingFirstTs = null;
            _pendingLastTs = null;
        }
    }

    private void MarkCleanNow()
    {
        lock (_stateLock)
        {
            if (!_manifestDirReady)
            {
                _pendingMarkClean = true;
                return;
            }
            if (_manifest.Clean) return;
            _manifest.Clean = true;
            CommitManifestLocked();
        }
    }

    /// <summary>발행 순서 불변식: 세그먼트 파일 완료 → 매니페스트 갱신.</summary>
    private void CommitManifestLocked()
    {
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(_manifest);
            var tmp = Path.Combine(_launchDir, "manifest.json.tmp");
            var final = Path.Combine(_launchDir, "manifest.json");
            WriteAllBytesSynced(tmp, bytes);
            File.Move(tmp, final, overwrite: true); // 동일 볼륨 rename 원자 교체
        }
        catch (Exception ex)
        {
            Log.App.Error("ring_flush_fail reason=manifest " + LogErrorFields.Fields(ex));
        }
    }

    private int TotalSegmentBytesLocked()
    {
        int total = 0;
        foreach (var seg in _manifest.Segments) total += seg.Bytes;
        return total;
    }

    // ------------------------------------------- 정리(prune) / 직전실행 판정

    /// <summary>
    /// 런치 시작부 정리: 현재 실행과 가장 최근의 clean이 아닌 실행은 보호하고, 5개/50MB 상한을
    /// 넘는 동안 오래된 것부터 삭제한다. 정렬 기준 = 디렉토리의 manifest.seq.
    /// </summary>
    private void PruneOldLaunches()
    {
        var dirs = new List<(string Dir, Manifest? Manifest, long Size)>();
        foreach (var dir in ListLaunchDirs(_rootDir))
            dirs.Add((dir, ReadManifest(dir), DirectorySize(dir)));

        dirs.Sort((a, b) => string.CompareOrdinal(LaunchOrderKey(a.Dir, a.Manifest), LaunchOrderKey(b.Dir, b.Manifest)));

        string? prevUncleanDir = null; // 최신부터 훑어 첫 번째 clean이 아닌 슬롯(직전실행 보호 대상)
        for (int i = dirs.Count - 1; i >= 0; i--)
        {
            var name = Path.GetFileName(dirs[i].Dir);
            if (!string.Equals(name, _launchId, StringComparison.OrdinalIgnoreCase)
                && dirs[i].Manifest?.Clean != true)
            { prevUncleanDir = name; break; }
        }

        long totalSize = 0;
        foreach (var d in dirs) totalSize += d.Size;
        int dirCount = dirs.Count;
        int deleted = 0;
        foreach (var d in dirs)
        {
            var name = Path.GetFileName(d.Dir);
            bool isCurrent = string.Equals(name, _launchId, StringComparison.OrdinalIgnoreCase);
            bool isPreviousUncleanLaunch = string.Equals(name, prevUncleanDir, StringComparison.OrdinalIgnoreCase);
            bool overDirCap = dirCount > AppConfig.Logging.KeepLaunches;
            bool overByteCap = totalSize > AppConfig.Logging.TotalCapBytes;

            if (isCurrent || isPreviousUncleanLaunch) continue;

            if (overDirCap || overByteCap)
            {
                try
                {
                    Directory.Delete(d.Dir, recursive: true);
                    totalSize -= d.Size;
                    dirCount--;
                    deleted++;
                }
                catch { }
            }
        }

        if (deleted > 0)
            Log.App.Notice($"ring_prune deleted={deleted} kept={dirCount} size_b={totalSize}");
    }

    /// <summary>
    /// 직전실행 판정: 현재 슬롯 제외 최신 슬롯의 manifest.clean —
    /// clean=true → "clean" / 그 외(매니페스트 없음 포함) → "unclean" / 슬롯 없음 → "unknown".
    /// </summary>
    private static string PreviousExitLabel(string rootDir, string currentId)
    {
        // 정렬 키 = LaunchOrderKey(seq, 시작 시각).
        string? maxOrderKey = null;
        Manifest? maxManifest = null;
        bool found = false;

        foreach (var dir in ListLaunchDirs(rootDir))
        {
            var name = Path.GetFileName(dir);
            if (string.Equals(name, currentId, StringComparison.OrdinalIgnoreCase)) continue;
            var manifest = ReadManifest(dir);
            var key = LaunchOrderKey(dir, manifest);
            if (maxOrderKey == null || string.CompareOrdinal(key, maxOrderKey) > 0)
            { maxOrderKey = key; maxManifest = manifest; found = true; }
        }

        if (!found) return "unknown";
        return maxManifest?.Clean == true ? "clean" : "unclean";
    }

    // -------------------------------------------------------------- 유틸

    /// <summary>
    /// launch.seq 증가. 손상·부재면 1부터. 쓰기 실패는 무시한다(동률 가능성만 남는다).
    /// </summary>
    private static int NextLaunchSeq(string rootDir)
    {
        var seqPath = Path.Combine(rootDir, "launch.seq");
        int current = 0;
        try
        {
            if (File.Exists(seqPath))
            {
                var text = File.ReadAllText(seqPath).Trim();
                if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                    current = parsed;
            }
        }
        catch { }

        var next = current + 1;
        try
        {
            File.WriteAllText(seqPath, next.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }
        return next;
    }

    private static string LaunchOrderKey(string dir, Manifest? manifest)
    {
        var seq = manifest?.Seq ?? 0;
        var started = manifest?.StartedAt;
        if (string.IsNullOrEmpty(started))
        {
            // 매니페스트 공백 — 디렉토리 생성 시각으로 폴백.
            try { started = Timestamp(Directory.GetCreationTimeUtc(dir)); }
            catch { started = string.Empty; }
        }
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:D12}|{1}", seq, started);
    }

    private static IEnumerable<string> ListLaunchDirs(string rootDir)
    {
        try
        {
            if (!Directory.Exists(rootDir)) return Array.Empty<string>();
            return Directory.GetDirectories(rootDir);
        }
        catch { return Array.Empty<string>(); }
    }

    private static long DirectorySize(string dir)
    {
        long total = 0;
        try
        {
            foreach (var file in Directory.GetFiles(dir))
                total += new FileInfo(file).Length;
        }
        catch { }
        return total;
    }

    private static void WriteAllBytesSynced(string path, byte[] data)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read,
                                       bufferSize: 4096, options: FileOptions.None);
        fs.Write(data, 0, data.Length);
        fs.Flush(flushToDisk: true);
    }

    private static string Timestamp(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// 로그에 남기는 짧은 id = 왼쪽 8자(8자 이하면 그대로).
    /// </summary>
    private static string ShortId(string id) => id.Length > 8 ? id.Substring(0, 8) : id;

    /// <summary>
    /// 디버그 에코 자리 — DEBUG가 정의되지 않은 빌드에서는 호출부가 소거된다.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void EchoToDebugOutput(string level, string category, string message) { }
}
