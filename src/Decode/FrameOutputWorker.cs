using System;
using System.Threading;
using System.Threading.Tasks;
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Decode
{
    /// <summary>
    /// One output thread per stream. The decode thread must never block on output
    /// work, so it <see cref="TrySubmit"/>s decoded frames here (at most one frame
    /// pending, can-drop, latest wins) and moves on.
    ///
    /// <para>Every frame that reaches the output delegate is disposed in its
    /// <c>finally</c>; a queued-but-discarded frame is disposed by <c>TrySubmit</c>
    /// when superseded (or by <see cref="DropPending"/> / <see cref="RequestStop"/>).</para>
    /// </summary>
    public sealed class FrameOutputWorker
    {
        private readonly byte _streamId;
        private readonly Action<DecodedFrame> _output;
        private readonly Thread _thread;
        private readonly long _stallThresholdMs;
        private readonly object _gate = new object();
        private readonly TaskCompletionSource _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private DecodedFrame? _pending;
        private bool _busy;
        private bool _stopping;
        private bool _started;
        private long _busySinceMs;
        private int _stallReported;

        public event Action? StallChanged;

        public FrameOutputWorker(byte streamId, Action<DecodedFrame> output, TimeSpan stallThreshold)
        {
            _streamId = streamId;
            _output = output;
            // Truncated to whole milliseconds; a threshold of 0 makes any busy period count as
            // stalled.
            _stallThresholdMs = (long)stallThreshold.TotalMilliseconds;
            _thread = new Thread(Run)
            {
                IsBackground = true,
                Name = $"StreamMixDisplay output {streamId}",
                Priority = ThreadPriority.AboveNormal,
            };
        }

        public byte StreamId => _streamId;
        /// <summary>Completes when the output thread has exited (its current item,
        /// if any, disposed).</summary>
        public Task Completion => _completion.Task;

        /// <summary>True while the current output invocation has been running for at
        /// least the stall threshold. Completing the invocation clears it.</summary>
        public bool IsStalled(long nowMs)
        {
            var since = Volatile.Read(ref _busySinceMs);
            // Zero means idle, so a stall is reported only while an invocation is running;
            // TickCount64 is never zero after boot, so a real start time is not confused with
            // idle.
            return since != 0 && nowMs - since >= _stallThresholdMs;
        }

        public void Start()
        {
            lock (_gate)
            {
                // Start after stop is ignored so a stopped worker never spins up a thread that
                // would exit at once.
                if (_started || _stopping)
                {
                    return;
                }

                _started = true;
            }

            _thread.Start();
        }

        /// <summary>One-slot-per-stream submit: replaces any not-yet-output pending
        /// frame (disposing it and returning its epoch via <paramref name="supersededEpoch"/>).
        /// False once stopping (the frame is not queued and still belongs to the caller).</summary>
        public bool TrySubmit(DecodedFrame frame, out ulong supersededEpoch)
        {
            DecodedFrame? superseded;
            lock (_gate)
            {
                if (_stopping)
                {
                    supersededEpoch = 0;
                    return false;
                }

                superseded = _pending;
                _pending = frame;
                // Pulse is enough because the output thread is the only waiter on a pending frame;
                // WaitIdle waiters are woken by PulseAll when busy clears.
                Monitor.Pulse(_gate);
            }

            // Epoch 0 is returned both when nothing was superseded and when the superseded frame's
            // epoch is 0, so callers cannot tell these apart.
            supersededEpoch = superseded?.Epoch ?? 0;
            DisposeQuietly(superseded);
            // Stalls are detected from the decode side on each submit, since the output thread is
            // the one that is stuck and cannot report itself.
            ReportStallIfNeeded();
            return true;
        }

        /// <summary>Discard a queued-but-unstarted frame, disposing it. Safe to call
        /// while the output thread is running.</summary>
        public void DropPending()
        {
            DecodedFrame? pending;
            lock (_gate)
            {
                pending = _pending;
                _pending = null;
            }

            DisposeQuietly(pending);
        }

        /// <summary>Block until the currently-running output invocation (if any) has
        /// returned, bounded by <paramref name="timeout"/>. Called from the output
        /// thread itself it returns immediately, since waiting there would
        /// self-deadlock.</summary>
        public bool WaitIdle(TimeSpan timeout)
        {
            // The output thread would wait on its own busy flag, which it cannot clear while
            // blocked here.
            if (ReferenceEquals(Thread.CurrentThread, _thread))
            {
                return true;
            }

            lock (_gate)
            {
                // A negative timeout is treated as zero, giving a single non-blocking check of the
                // busy flag.
                var deadline = Environment.TickCount64 + (long)Math.Max(0, timeout.TotalMilliseconds);
                while (_busy)
                {
                    var remaining = deadline - Environment.TickCount64;
                    if (remaining <= 0)
                    {
                        break;
                    }

                    // Wait releases the gate, letting the output thread take it to clear busy and
                    // pulse; the cap keeps the int cast from overflowing for huge timeouts.
                    Monitor.Wait(_gate, (int)Math.Min(remaining, int.MaxValue));
                }

                return !_busy;
            }
        }

        /// <summary>Mark stopping and wake the thread; any pending frame is discarded
        /// (disposed). It never waits for the in-flight invocation.</summary>
        public void RequestStop()
        {
            DecodedFrame? pending;
            lock (_gate)
            {
                _stopping = true;
                pending = _pending;
                _pending = null;
                Monitor.PulseAll(_gate);
            }

            DisposeQuietly(pending);
        }

        /// <summary>Requests stop, then joins the thread with a bound; returns true
        /// when the thread exited within the timeout, was never started, or when
        /// called from the output thread itself.</summary>
        public bool StopAndWait(TimeSpan timeout)
        {
            RequestStop();
            bool started;
            lock (_gate)
            {
                started = _started;
            }

            // A never-started thread would never complete the task itself, so it is completed
            // here.
            if (!started)
            {
                _completion.TrySetResult();
                return true;
            }

            if (ReferenceEquals(Thread.CurrentThread, _thread))
            {
                return true;
            }

            return _thread.Join(timeout);
        }

        private void Run()
        {
            try
            {
                while (true)
                {
                    DecodedFrame? frame;
                    lock (_gate)
                    {
                        while (_pending == null && !_stopping)
                        {
                            Monitor.Wait(_gate);
                        }

                        // Stopping wins over a pending frame, though RequestStop has already
                        // cleared the slot anyway.
                        if (_stopping)
                        {
                            break;
                        }

                        frame = _pending!;
                        _pending = null;
                        // Busy is set under the gate together with taking the frame so WaitIdle
                        // never sees an empty slot and an idle flag while a frame is in flight.
                        _busy = true;
                    }

                    Volatile.Write(ref _busySinceMs, Environment.TickCount64);
                    try
                    {
                        _output(frame);
                    }
                    catch (Exception exception)
                    {
                        // Keeps a throwing handler from killing the thread.
                        if (LogThrottle.Gate($"frame_output_fail_worker_{_streamId}", 60) is { } occurrences)
                        {
                            Log.App.Error($"crash_unhandled source=frame_output stream={_streamId} {LogErrorFields.Fields(exception)} occurrences={occurrences}");
                        }
                    }
                    finally
                    {
                        DisposeQuietly(frame);
                        // The start time is read and zeroed atomically so a concurrent
                        // ReportStallIfNeeded either sees the old value, and then fails its
                        // recheck, or sees zero.
                        var busySince = Interlocked.Exchange(ref _busySinceMs, 0);
                        lock (_gate)
                        {
                            _busy = false;
                            Monitor.PulseAll(_gate);
                        }

                        // Recovery is logged only for an episode that was actually announced, and
                        // the latch is reset for the next busy period.
                        if (Interlocked.Exchange(ref _stallReported, 0) != 0)
                        {
                            Log.Video.Notice($"output_stall stream={_streamId} action=recovered after_ms={Environment.TickCount64 - busySince}");
                            NotifyStallChanged();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.App.Error($"crash_unhandled source=frame_output_worker stream={_streamId} {LogErrorFields.Fields(exception)}");
            }
            finally
            {
                // Completion is signalled on every exit path, including an unexpected crash of the
                // loop.
                _completion.TrySetResult();
            }
        }

        private void ReportStallIfNeeded()
        {
            var since = Volatile.Read(ref _busySinceMs);
            if (since == 0)
            {
                return;
            }

            var stalledMs = Environment.TickCount64 - since;
            if (stalledMs < _stallThresholdMs)
            {
                return;
            }

            // One line per stall episode: reset only when the output thread finishes
            // its stuck item.
            if (Interlocked.CompareExchange(ref _stallReported, 1, 0) != 0)
            {
                return;
            }

            // This catches the case where the invocation finished, or a new one began with a
            // different start time, after the first read.
            if (Volatile.Read(ref _busySinceMs) != since)
            {
                // The invocation completed between the elapsed read and the latch:
                // do not announce a stall that is already over; the next busy
                // period reports normally.
                Interlocked.Exchange(ref _stallReported, 0);
                return;
            }

            Log.Video.Error($"output_stall stream={_streamId} stalled_ms={stalledMs}");
            NotifyStallChanged();
        }

        /// <summary>
        /// Handler exceptions are contained so they never escape into TrySubmit on the decode
        /// thread or into the output loop.
        /// </summary>
        private void NotifyStallChanged()
        {
            try
            {
                StallChanged?.Invoke();
            }
            catch (Exception exception)
            {
                Log.App.Error($"crash_unhandled source=output_stall_notify stream={_streamId} {LogErrorFields.Fields(exception)}");
            }
        }

        /// <summary>
        /// Dispose failures are logged under a throttle and swallowed so cleanup never aborts a
        /// submit, a stop or the output loop.
        /// </summary>
        private void DisposeQuietly(DecodedFrame? frame)
        {
            if (frame == null)
            {
                return;
            }

            try
            {
                frame.Dispose();
            }
            catch (Exception exception)
            {
                if (LogThrottle.Gate($"frame_output_dispose_fail_{_streamId}", 60) is { } occurrences)
                {
                    Log.App.Error($"crash_unhandled source=frame_output_dispose stream={_streamId} {LogErrorFields.Fields(exception)} occurrences={occurrences}");
                }
            }
        }
    }
}
