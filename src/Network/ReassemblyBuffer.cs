using System;
using System.Collections.Generic;
using System.Diagnostics;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Network;

/// <summary>
/// Wire layout, big-endian: bytes 0..7 sequence, 8 fragment index, 9 total fragments, 10..13 NAL
/// length, 14 stream id. 15 bytes in all.
/// </summary>
public ref struct StreamPacketHeader
{
    public const int HeaderSize = 15;
    public ulong Sequence;
    public byte FragmentIndex;
    public byte TotalFragments;
    public uint NalLength;
    public byte StreamId;
    public static bool TryParse(ReadOnlySpan<byte> data, out StreamPacketHeader header)
    {
        header = default;
        // Shorter input yields false and a default header. Field values are not range-checked
        // here.
        if (data.Length < HeaderSize) return false;

        header.Sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(data[0..8]);
        header.FragmentIndex = data[8];
        header.TotalFragments = data[9];
        header.NalLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data[10..14]);
        header.StreamId = data[14];

        return true;
    }
}

public class ReassemblyBuffer
{
    /// <summary>
    /// When a fragment arrives, evict sequences of the same stream with a key
    /// strictly below the new sequence minus this window. Stale sequences can contain partial data
    /// and would otherwise grow without bound. 100 ≈ 1.7 s at 60 fps.
    /// </summary>
    private const int CleanupThreshold = 100;

    // Hard memory cap — guards against OOM resulting from a flood of incomplete frames
    private const int MaxTotalReassemblyBytes = 16 * 1024 * 1024;

    // Fallback floor — guards this map if a change ever breaks the natural cap from Sequence alone.
    private const int MaxActiveSequences = 32;

    // Stale sequences can never gain missing fragments without retransmits; drop them instead.
    private const double ReassemblyTtlSeconds = 3.0;
    /// <summary>
    /// The TTL sweep runs at most once per interval and only when a fragment arrives, so stale
    /// frames are not dropped while traffic is idle.
    /// </summary>
    private const double SweepIntervalSeconds = 1.0;

    /// <summary>
    /// Sum of the lengths of all buffered fragment arrays. RemoveSequence and overwrites must keep
    /// it exact, or the byte cap drifts.
    /// </summary>
    private long _totalBufferedBytes;
    private long _lastSweepTimestamp;

    /// <summary>Raised with the stream id whenever a frame is dropped.</summary>
    public Action<byte>? FrameDropped { get; set; }

    private void NoteDropped(byte streamId)
    {
        try { FrameDropped?.Invoke(streamId); }
        catch { /* swallow: notification must not affect reassembly */ }
    }

    // Buffers keyed by (streamId, sequence) — nested dict preserves the original fragment-index layout.
    // Value: fragment-index -> fragment bytes.
    private readonly Dictionary<(byte streamId, ulong sequence), Dictionary<int, byte[]>> _fragments = [];
    // Frame header per key: (expectedTotalFragments, expectedNalByteLength, creationTimestamp)
    // for consistency checks, length checks and TTL sweeping.
    private readonly Dictionary<(byte streamId, ulong sequence), (int total, uint nalLen, long createdAt)> _frameInfo = [];

    // Newest sequence per stream to anchor cleanup per stream.
    private readonly Dictionary<byte, ulong> _latestSequence = [];
    private readonly object _lock = new();

    /// <summary>
    /// Adds a fragment. Returns the reassembled payload when complete, otherwise null.
    /// Defensively validates the fragment header and drops any invalid fragment.
    /// </summary>
    /// <remarks>
    /// Ownership contract: one active logical stream per <c>streamId</c>; latest sequence wins.
    /// </remarks>
    public byte[]? AddFragment(byte streamId, ulong sequence, int fragmentIndex, int totalFragments, uint nalLength, ReadOnlySpan<byte> payload)
    {
        // Rejects impossible indices before allocating. A total of 3 allows indices 0..2 only.
        if (totalFragments <= 0 || fragmentIndex < 0 || fragmentIndex >= totalFragments) return null;

        // The span is copied before taking the lock because the caller's receive buffer may be
        // reused.
        var payloadArray = payload.ToArray();
        var key = (streamId, sequence);

        lock (_lock)
        {
            // Only increases, so a late older packet cannot pull the cleanup anchor backwards.
            if (!_latestSequence.TryGetValue(streamId, out var latest) || sequence > latest)
            {
                _latestSequence[streamId] = sequence;
            }

            // Cleanup and sweep run before the cap checks, so cheap stale evictions happen before
            // live frames are sacrificed.
            CleanupOldBuffers(streamId, sequence);
            SweepStaleFramesIfNeeded();

            // --- SECURITY: memory guards ---
            bool isNewFrame = !_fragments.ContainsKey(key);

            // 1. Floor on active sequences
            while (isNewFrame && _fragments.Count >= MaxActiveSequences)
            {
                if (!DropStalestSequence(reason: "max_sequences")) break;
            }
            // 2. Hard memory cap
            while (_totalBufferedBytes + payloadArray.Length > MaxTotalReassemblyBytes)
            {
                // The loop stops when nothing is left to drop, so a single payload larger than the
                // cap is still stored.
                if (!DropStalestSequence(reason: "max_bytes")) break;
            }
            // --- END SECURITY ---

            if (!_fragments.TryGetValue(key, out var fragDict))
            {
                fragDict = new Dictionary<int, byte[]>();
                _fragments[key] = fragDict;
            }

            // Reject fragments that contradict the header already recorded for this key.
            if (_frameInfo.TryGetValue(key, out var existing))
            {
                // A retransmitted fragment announcing a different total or NAL length discards the
                // whole frame, not just this fragment.
                if (existing.total != totalFragments || existing.nalLen != nalLength)
                {
                    if (LogThrottle.Gate($"frag_invalid_header_{streamId}", 120) is { } count)
                    {
                        Log.Video.Error($"frag_invalid reason=header_mismatch stream={streamId} " +
                            $"seq={sequence} total={existing.total}->{totalFragments} " +
                            $"nal_b={existing.nalLen}->{nalLength} occurrences={count}");
                    }
                    RemoveSequence(key);
                    NoteDropped(streamId);
                    return null;
                }
            }
            else
            {
                _frameInfo[key] = (totalFragments, nalLength, Stopwatch.GetTimestamp());
            }

            // A duplicate fragment replaces the previous copy. Its old size is subtracted first so
            // the counter stays exact.
            if (fragDict.TryGetValue(fragmentIndex, out var old))
            {
                _totalBufferedBytes -= old.Length;
            }
            fragDict[fragmentIndex] = payloadArray;
            _totalBufferedBytes += payloadArray.Length;

            var (total, nalLen, _) = _frameInfo[key];
            // Completion is judged by count alone. Indices are bounded by total above, so a count
            // equal to total means every slot is filled.
            if (fragDict.Count != total)
            {
                return null;
            }

            var completeData = AssembleFragments(key, fragDict, total);
            // The buffers are released before the length check, so a rejected frame never lingers.
            RemoveSequence(key);
            if (completeData.Length == 0)
            {
                NoteDropped(key.streamId);
                return null;
            }

            // Defensive nal_length cross-check: reject truncated/overlong assemblies instead of
            // forwarding them.
            if (completeData.Length != nalLen)
            {
                if (LogThrottle.Gate($"frag_invalid_length_{streamId}", 120) is { } count)
                {
                    Log.Video.Error($"frag_invalid reason=length_mismatch stream={streamId} seq={sequence} " +
                        $"size_b={completeData.Length} nal_b={nalLen} occurrences={count}");
                }
                NoteDropped(key.streamId);
                return null;
            }
            return completeData;
        }
    }

    // Drops the sequence furthest behind its stream's latest sequence and adjusts the memory counters.
    // Call ONLY while holding _lock.
    private bool DropStalestSequence(string reason)
    {
        if (_fragments.Count == 0) return false;

        var victim = default((byte streamId, ulong sequence));
        ulong victimDistance = 0;
        bool found = false;
        foreach (var key in _fragments.Keys)
        {
            var latest = _latestSequence.TryGetValue(key.streamId, out var s) ? s : key.sequence;
            // A sequence newer than its stream's latest counts as distance 0. On a tie the first
            // key found is evicted.
            var distance = latest >= key.sequence ? latest - key.sequence : 0UL;
            if (!found || distance > victimDistance)
            {
                victim = key;
                victimDistance = distance;
                found = true;
            }
        }

        RemoveSequence(victim);
        NoteDropped(victim.streamId);
        // The throttled count is fetched and discarded, so eviction logs nothing. The gate still
        // counts occurrences.
        if (LogThrottle.Gate("frag_evict", 60) is { } count) { _ = count; }
        return true;
    }

    private void RemoveSequence((byte streamId, ulong sequence) key)
    {
        if (_fragments.TryGetValue(key, out var fragDict))
        {
            foreach (var frag in fragDict.Values)
            {
                _totalBufferedBytes -= frag.Length;
            }
            _fragments.Remove(key);
        }
        _frameInfo.Remove(key);
    }

    private static byte[] AssembleFragments((byte streamId, ulong sequence) key, Dictionary<int, byte[]> fragDict, int total)
    {
        // Check all fragments are present first
        for (int i = 0; i < total; i++)
        {
            if (!fragDict.ContainsKey(i))
            {
                if (LogThrottle.Gate($"frag_missing_{key.streamId}", 120) is { } count)
                {
                    Log.Video.Error($"frag_missing stream={key.streamId} seq={key.sequence} frags={i}/{total} occurrences={count}");
                }
                // An empty array signals a missing index. The caller treats it as a dropped frame.
                return [];
            }
        }

        // Precise allocation to avoid copies
        int totalSize = 0;
        for (int i = 0; i < total; i++)
        {
            totalSize += fragDict[i].Length;
        }

        var buffer = new byte[totalSize];
        int offset = 0;
        for (int i = 0; i < total; i++)
        {
            var f = fragDict[i];
            f.CopyTo(buffer, offset);
            offset += f.Length;
        }
        return buffer;
    }

    private void SweepStaleFramesIfNeeded()
    {
        var now = Stopwatch.GetTimestamp();
        var freq = (double)Stopwatch.Frequency;
        // _lastSweepTimestamp starts at 0, so the first call always sweeps.
        if (now - _lastSweepTimestamp < SweepIntervalSeconds * freq) return;
        _lastSweepTimestamp = now;

        var ttlTicks = (long)(ReassemblyTtlSeconds * freq);
        List<(byte, ulong)>? stale = null;
        foreach (var kvp in _frameInfo)
        {
            // The age counts from the first fragment of the frame. Later fragments do not extend
            // its lifetime.
            if (now - kvp.Value.createdAt > ttlTicks)
            {
                (stale ??= []).Add(kvp.Key);
            }
        }
        if (stale is null) return;
        foreach (var key in stale)
        {
            RemoveSequence(key);
            NoteDropped(key.Item1);
        }
        if (LogThrottle.Gate("frag_sweep", 60) is { } count) { _ = count; }
    }

    private void CleanupOldBuffers(byte streamId, ulong currentSequence)
    {
        // Drop sequences of this stream whose key is more than CleanupThreshold below the current one.
        if (currentSequence < CleanupThreshold) return;
        var threshold = currentSequence - CleanupThreshold;
        List<(byte, ulong)>? oldKeys = null;
        foreach (var key in _fragments.Keys)
        {
            // Only the stream that just advanced is cleaned. With a threshold of 100 and current
            // 250, keys below 150 go. Removal here raises no FrameDropped.
            if (key.streamId == streamId && key.sequence < threshold)
            {
                (oldKeys ??= []).Add((key.streamId, key.sequence));
            }
        }
        if (oldKeys is not null)
        {
            foreach (var k in oldKeys)
            {
                // Keys are collected first because removing during enumeration would invalidate
                // the enumerator.
                RemoveSequence(k);
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _fragments.Clear();
            _frameInfo.Clear();
            _latestSequence.Clear();
            // The counter is reset directly because the maps are cleared without RemoveSequence.
            _totalBufferedBytes = 0;
        }
    }
}
