namespace StreamMixDisplay.Network;

/// <summary>Tracks the sequence high-water of each stream independently.</summary>
public sealed class FragmentSequenceWindow {
    /// <summary>Distance below high-water that is accepted without probing.</summary>
    public const ulong RewindHorizon = 100;

    /// <summary>Bounds the duplicate-sequence livelock: without it, an unrelated same-stream sender
    /// after a low-sequence restart would be dropped forever.</summary>
    public const int ResyncAfterDistinctRewinds = 3;

    private readonly Dictionary<byte, StreamState> _streams = new();
    private readonly object _lock = new();

    /// <summary>Classifies a header's sequence under the lock without changing the high-water.
    /// Probe proceeds without mutating state.</summary>
    public Verdict Accept(byte streamId, ulong sequence, out ulong highWater) {
        lock (_lock) {
            // State for an unknown stream is created on first sight; an empty state accepts any
            // sequence.
            if (!_streams.TryGetValue(streamId, out var state)) {
                state = new StreamState();
                _streams[streamId] = state;
            }
            if (!state.HasHighWater) { highWater = 0; return Verdict.Accept; }
            highWater = state.HighWater;
            if (sequence >= state.HighWater) return Verdict.Accept;
            // Inclusive: a rewind of exactly RewindHorizon is still accepted without probing.
            var floor = state.HighWater > RewindHorizon ? state.HighWater - RewindHorizon : 0ul;
            if (sequence >= floor) return Verdict.Accept;
            // A repeated or falling deep rewind is stale; a rising one is probed as a possible
            // sender restart.
            return state.RewindCount == 0 || sequence > state.LastRewindSeq ? Verdict.Probe : Verdict.StaleSeq;
        }
    }

    /// <summary>Records a header. Returns true for in-order headers, rewinds within the horizon, and
    /// the rewind that completes <see cref="ResyncAfterDistinctRewinds"/> rising rewinds (which resyncs
    /// the high-water to it); false for other rewinds.</summary>
    public bool Commit(byte streamId, ulong sequence, out ulong previousHighWater, out bool resynced) {
        resynced = false;
        lock (_lock) {
            if (!_streams.TryGetValue(streamId, out var state)) {
                state = new StreamState();
                _streams[streamId] = state;
            }
            // previousHighWater is 0 both before the first header and when the high-water really
            // is 0.
            previousHighWater = state.HasHighWater ? state.HighWater : 0;
            if (!state.HasHighWater || sequence >= state.HighWater) {
                state.HasHighWater = true;
                state.HighWater = sequence;
                // Any in-order header clears the rewind streak.
                state.RewindCount = 0;
                return true;
            }
            // Same boundary as Accept: a rewind inside the horizon is accepted without moving the high-water.
            var floor = state.HighWater > RewindHorizon ? state.HighWater - RewindHorizon : 0ul;
            if (sequence >= floor) return true;
            // Rising deep rewinds extend the streak, while a repeat or a drop restarts it at 1.
            // For example, with a high-water of 1000, the rewinds 5, 6 and 7 resync to 7, but 5, 5
            // and 6 do not.
            if (state.RewindCount == 0 || sequence > state.LastRewindSeq) state.RewindCount++;
            else state.RewindCount = 1;
            state.LastRewindSeq = sequence;
            if (state.RewindCount >= ResyncAfterDistinctRewinds) {
                // The high-water may move down here, which is the restart resync.
                state.HighWater = sequence;
                state.RewindCount = 0;
                resynced = true;
                return true;
            }
            return false;
        }
    }

    /// <summary>Forgets the state of every stream.</summary>
    public void Clear() {
        lock (_lock) _streams.Clear();
    }

    private sealed class StreamState {
        public bool HasHighWater;
        public ulong HighWater;
        public ulong LastRewindSeq;
        public int RewindCount;
    }

    public enum Verdict {
        /// <summary>In order or within the rewind horizon: Commit on success.</summary>
        Accept,
        /// <summary>A rewind beyond the horizon that does not rise above the last rewind.</summary>
        StaleSeq,
        /// <summary>A rewind beyond the horizon that is the first one or rises above the last one;
        /// no state mutation.</summary>
        Probe,
    }
}
