using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Decode;

/// <summary>
/// Worker task that decodes NAL units from the channel.
/// </summary>
public class DecodePipelineWorker : IDisposable
{
    private readonly ChannelReader<NalItem> _reader;
    private readonly IVideoDecoder _decoder;
    private Task? _workerTask;
    private readonly CancellationTokenSource _cts = new();

    public DecodePipelineWorker(ChannelReader<NalItem> reader, IVideoDecoder decoder)
    {
        _reader = reader;
        _decoder = decoder;
    }

    public Task? WorkerTask => _workerTask;

    public void Start()
    {
        // The worker loop ends when the token is cancelled or the channel is completed by its
        // writer.
        _workerTask = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // ReadAllAsync throws OperationCanceledException on cancellation, and the outer
            // handler swallows it as a normal stop.
            await foreach (NalItem item in _reader.ReadAllAsync(ct))
            {
                try
                {
                    // Each item carries an epoch, which the decoder receives along with the unit
                    // data.
                    _decoder.SubmitNalUnit(item.Data, item.Epoch);

                    // A successful decode after a failure burst is logged so
                    // field logs show the outage as closed rather than assumed.
                    long? recovered = LogThrottle.Reset("decode_fail_worker");
                    if (recovered is not null)
                    {
                        Log.Video.Notice($"decode_recovered reason=submit after={recovered}");
                    }
                }
                catch (Exception ex)
                {
                    // Keep draining on a decode failure burst and throttle the
                    // failure log.
                    long? occurrences = LogThrottle.Gate("decode_fail_worker", 60);
                    if (occurrences is not null)
                    {
                        Log.Video.Error($"decode_fail reason=submit {LogErrorFields.Fields(ex)} occurrences={occurrences}");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception fatal)
        {
            // The worker loop itself died (not a per-frame decode failure) — the
            // decode path for this pump is gone. Surface it loudly instead of
            // leaving a silently stalled pipeline to be discovered much later.
            Log.Video.Fault("decode_fail reason=worker_fatal " + LogErrorFields.Fields(fatal));
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try
        {
            // The wait is capped at two seconds, so Dispose can return while the worker is still
            // running.
            _ = (_workerTask?.Wait(TimeSpan.FromSeconds(2)));
        }
        catch
        {
            // Ignore cancellation/shutdown races.
        }

        // If the worker is still running at this point, a later RequestStop can hit the disposed
        // source, and that method catches the resulting exception.
        _cts.Dispose();
    }

    /// <summary>
    /// Cancel the worker without waiting. Use DisposeAndWait for the wait-with-timeout form.
    /// </summary>
    public void RequestStop()
    {
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed.
        }
    }

    /// <summary>
    /// Cancel and Wait for the worker to exit with a timeout. Use this on
    /// shutdown so the decoder.Dispose call below it can never race a worker
    /// thread that's still about to call SubmitNalUnit.
    /// </summary>
    /// <returns>True if the worker exited within the timeout; false means
    /// it's still running -- the caller should abort the subsequent
    /// decoder.Dispose rather than risk a use-after-free.</returns>
    public bool DisposeAndWait(TimeSpan timeout)
    {
        _cts.Cancel();
        bool exited;
        try
        {
            // A worker that was never started counts as exited.
            exited = _workerTask is null || _workerTask.Wait(timeout);
        }
        catch
        {
            // Wait throws when the task faulted or was cancelled, and in either case the task has
            // finished.
            exited = true;
        }

        _cts.Dispose();
        return exited;
    }
}
