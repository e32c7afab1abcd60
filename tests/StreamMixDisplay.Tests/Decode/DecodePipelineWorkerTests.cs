/*
 * Tests the worker that reads stream 0's channel from UdpReceiver and passes each unit to an
 * IVideoDecoder. EchoDecoder stands in for the decoder, so a decoded frame's bytes equal the unit
 * that went in. Each test connects through ConnectAsync before it takes the channel reader and
 * starts the worker. The tests check three things: a frame carries the live epoch, a throwing
 * submit leaves the worker running, and beginning a second attempt ends the old worker and makes
 * the old epoch stale.
 */
using System.Threading.Channels;
using StreamMixDisplay.Decode;
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Network;
using StreamMixDisplay.Tests.Helpers;
using Xunit;

namespace StreamMixDisplay.Tests.Decode;

public class DecodePipelineWorkerTests
{
    /// <summary>Test-side decoder: each submitted unit comes back as a CPU frame of its epoch, or
    /// the submit throws while FailNext is set.</summary>
    private sealed class EchoDecoder : IVideoDecoder
    {
        public event Action<DecodedFrame>? OnFrameDecoded;
        /// <summary>
        /// Set on the test thread and read on the worker thread. It is cleared before the throw, so
        /// only one submit fails.
        /// </summary>
        public volatile bool FailNext;

        public void SubmitNalUnit(Memory<byte> nalData, ulong epoch)
        {
            if (FailNext)
            {
                FailNext = false;
                throw new InvalidOperationException("decoder fault");
            }
            // The frame's data is a copy of the submitted unit and its epoch is the one passed in,
            // which are the two values the tests compare.
            OnFrameDecoded?.Invoke(new DecodedFrame(2, 2, 0, epoch, 0, nalData.ToArray()));
        }

        public void Initialize(nint d3d11Device) { }
        public void Flush() { }
        public void Dispose() { }
    }

    /// <summary>
    /// Begins the attempt first, then lets FakeIpad answer the handshake. The caller owns both
    /// returned objects and disposes them.
    /// </summary>
    private static async Task<(UdpReceiver Receiver, FakeIpad Ipad, ulong Epoch)> ConnectAsync()
    {
        var ipad = new FakeIpad();
        var receiver = new UdpReceiver();
        ulong epoch = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync();
        return (receiver, ipad, epoch);
    }

    [Fact]
    public async Task ReceivedUnitReachesDecoderAndFrameCarriesLiveEpoch()
    {
        var (receiver, ipad, epoch) = await ConnectAsync();
        using var _r = receiver;
        using var _i = ipad;
        var decoder = new EchoDecoder();
        var frames = Channel.CreateUnbounded<DecodedFrame>();
        decoder.OnFrameDecoded += frame => frames.Writer.TryWrite(frame);
        using var worker = new DecodePipelineWorker(receiver.GetChannelReader(0), decoder);
        worker.Start();

        var unit = FakeIpad.AccessUnit();
        ipad.SendUnit(1, 0, unit, fragments: 2);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var frame = await frames.Reader.ReadAsync(cts.Token);
        Assert.Equal(unit, frame.NV12Data);
        Assert.Equal(epoch, frame.Epoch);
        Assert.True(receiver.IsAttemptLive(frame.Epoch));
    }

    [Fact]
    public async Task DecoderFaultIsSurvivedAndTheNextUnitIsDecoded()
    {
        var (receiver, ipad, _) = await ConnectAsync();
        using var _r = receiver;
        using var _i = ipad;
        // The first submit throws, so the first frame that comes out has to be from a later unit.
        var decoder = new EchoDecoder { FailNext = true };
        var frames = Channel.CreateUnbounded<DecodedFrame>();
        decoder.OnFrameDecoded += frame => frames.Writer.TryWrite(frame);
        // There is no using here because the test ends by calling DisposeAndWait itself and checks
        // its result.
        var worker = new DecodePipelineWorker(receiver.GetChannelReader(0), decoder);
        worker.Start();

        // Payloads of 300 and 400 bytes make the two units differ, so comparing bytes shows which
        // unit was decoded.
        ipad.SendUnit(1, 0, FakeIpad.AccessUnit(300));
        var second = FakeIpad.AccessUnit(400);
        ipad.SendUnit(2, 0, second);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var frame = await frames.Reader.ReadAsync(cts.Token);
        Assert.Equal(second, frame.NV12Data);
        // A finished WorkerTask would mean that the decoder's exception had ended the read loop.
        Assert.False(worker.WorkerTask!.IsCompleted);
        Assert.True(worker.DisposeAndWait(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task NewAttemptEndsTheOldWorkerAndItsEpochGoesStale()
    {
        var (receiver, ipad, firstEpoch) = await ConnectAsync();
        using var _r = receiver;
        using var _i = ipad;
        var decoder = new EchoDecoder();
        using var worker = new DecodePipelineWorker(receiver.GetChannelReader(0), decoder);
        worker.Start();

        // Beginning again on the same receiver replaces the channel that the running worker reads.
        ulong secondEpoch = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync();

        // The old channel completes when the new attempt's socket opens, so the worker ends.
        var ended = await Task.WhenAny(worker.WorkerTask!, Task.Delay(TimeSpan.FromSeconds(5)));
        Assert.Same(worker.WorkerTask, ended);
        Assert.NotEqual(firstEpoch, secondEpoch);
        // Once the second attempt is up, frames still tagged with the first epoch count as stale.
        Assert.False(receiver.IsAttemptLive(firstEpoch));
        Assert.True(receiver.IsAttemptLive(secondEpoch));
    }
}
