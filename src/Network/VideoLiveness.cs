using System;
using System.Collections.Generic;

namespace StreamMixDisplay.Network;

/// <summary>
/// Detects a video stream going silent while the control link is still alive, so its
/// frames can be blanked locally.
///
/// "Silent" means no delivered frame of that stream id for the configured threshold.
/// Whether the link is alive is supplied by the caller; this class never reads it itself.
///
/// Holds no I/O: every method is a lookup or update of in-memory state under one lock,
/// so it can be driven with plain numbers.
/// </summary>
internal sealed class VideoLiveness
{
    private readonly object _lock = new();
    private readonly Dictionary<byte, long> _lastFrameMs = new();
    private readonly HashSet<byte> _silent = new();
    private readonly Dictionary<byte, long> _stoppedAtMs = new();
    /// <summary>
    /// Stop times are kept per id so a quick stop/restart within the grace window reports nothing;
    /// Reset clears them.
    /// </summary>
    private readonly long _thresholdMs;
    private readonly long _graceMs;
    /// <summary>
    /// Bumped by Reset so a Seed prepared before a reset is dropped instead of re-tracking a stream
    /// from the old session.
    /// </summary>
    private long _generation;

    public VideoLiveness(double silenceThresholdSeconds, double stopGraceSeconds)
    {
        // Fractional seconds truncate to whole ms, e.g. 2.5 s gives 2500 and 0.0005 s gives 0,
        // which makes every tracked stream silent on the first evaluation.
        _thresholdMs = (long)(silenceThresholdSeconds * 1000.0);
        _graceMs = (long)(stopGraceSeconds * 1000.0);
    }

    /// <summary>
    /// Called before a command that restarts decode. Starts tracking the stream and returns
    /// the time elapsed since it was stopped, or -1 when there is nothing to report.
    /// Does nothing when expectedGeneration no longer matches the current generation.
    /// </summary>
    public long Seed(byte streamId, long nowMs, long expectedGeneration)
    {
        lock (_lock)
        {
            if (expectedGeneration != _generation)
                return -1;
            long elapsedMs = -1;
            if (_stoppedAtMs.TryGetValue(streamId, out long stoppedAtMs))
            {
                // With a 1000 ms grace, a stop at 5000 and a seed at 5400 returns -1 and leaves
                // the stop time in place for a later seed.
                if (nowMs - stoppedAtMs < _graceMs)
                    return -1; // Still inside the grace window.
                _stoppedAtMs.Remove(streamId);
                elapsedMs = nowMs - stoppedAtMs;
            }
            // TryAdd keeps an existing timestamp, so re-seeding a tracked stream never pushes its
            // silence deadline back.
            _lastFrameMs.TryAdd(streamId, nowMs);
            return elapsedMs;
        }
    }

    /// <summary>
    /// Called for every delivered frame of a tracked stream. Also clears 'silent' for that id
    /// if it was set. Returns the silence duration in ms when the stream had been silent,
    /// -1 otherwise.
    /// </summary>
    public long NoteDelivered(byte streamId, long nowMs)
    {
        lock (_lock)
        {
            // Frames of untracked ids (never seeded, or stopped) are ignored and do not start
            // tracking.
            if (!_lastFrameMs.TryGetValue(streamId, out long lastMs))
                return -1;
            _lastFrameMs[streamId] = nowMs;
            if (!_silent.Remove(streamId))
                return -1;
            // lastMs is the last frame before the gap, e.g. a frame at 1000 and the next at 4200
            // reports 3200 ms of silence.
            return nowMs - lastMs;
        }
    }

    /// <summary>
    /// Marks the given streams as stopped and stops tracking them.
    /// </summary>
    public void Stop(IReadOnlyList<byte> streamIds, long nowMs)
    {
        lock (_lock)
        {
            foreach (byte id in streamIds)
            {
                // A second Stop overwrites the time, so the grace window runs from the latest
                // stop.
                _stoppedAtMs[id] = nowMs;
                _lastFrameMs.Remove(id);
                _silent.Remove(id);
            }
        }
    }

    /// <summary>
    /// Adds every tracked stream that has newly gone silent to newlySilent and returns true
    /// if there was at least one; false otherwise (nothing new, or link not alive).
    /// </summary>
    public bool Evaluate(long nowMs, bool linkAlive, List<(byte StreamId, long SilenceMs)> newlySilent)
    {
        lock (_lock)
        {
            bool anyNew = false;
            foreach ((byte id, long lastMs) in _lastFrameMs)
            {
                // A stream already flagged is skipped until NoteDelivered clears it, so each
                // silence is reported once.
                if (nowMs - lastMs < _thresholdMs || _silent.Contains(id))
                    continue;
                // With the link down, silence is blamed on the link, not the stream; nothing is
                // flagged, and the stream is reported on the first evaluation after the link
                // returns.
                if (!linkAlive)
                    continue;
                newlySilent.Add((id, nowMs - lastMs));
                anyNew = true;
            }
            // Nothing is written to _silent unless something new was found, so callers can pass a
            // reused list.
            if (!anyNew)
                return false;
            // Every id in the list is added to _silent, so the list is expected to be empty on
            // entry; leftover entries from the caller would be flagged too.
            foreach (var (id, _) in newlySilent)
                _silent.Add(id);
            return true;
        }
    }

    /// <summary>
    /// Drops all tracking, silence and stop times, and invalidates any generation captured earlier.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _generation++;
            _lastFrameMs.Clear();
            _silent.Clear();
            _stoppedAtMs.Clear();
        }
    }

    /// <summary>
    /// Snapshot taken under the same lock the other members use.
    /// </summary>
    public long Generation
    {
        get { lock (_lock) return _generation; }
    }

    /// <summary>
    /// True while at least one tracked stream is flagged silent.
    /// </summary>
    public bool IsSilent
    {
        get { lock (_lock) return _silent.Count > 0; }
    }

    public bool IsTracked(byte streamId)
    {
        lock (_lock) return _lastFrameMs.ContainsKey(streamId);
    }
}
