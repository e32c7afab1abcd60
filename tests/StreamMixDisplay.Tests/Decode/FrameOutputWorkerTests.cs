/*
 * Tests the worker that hands decoded frames to an output callback one at a time. Each test blocks
 * the callback on frame 1 with events, so that frames can be submitted while the worker is busy.
 * The first test shows that one frame waits and a newer one replaces it. The second test shows the
 * stall signal rising while the callback is held and clearing when it is released.
 */
using StreamMixDisplay.Decode;
using StreamMixDisplay.Interfaces;
using Xunit;

namespace StreamMixDisplay.Tests.Decode;

public class FrameOutputWorkerTests
{
    /// <summary>
    /// Records the frame's epoch when the frame calls its callback. The first test uses the list to
    /// see that every frame, shown or superseded, was released.
    /// </summary>
    private static DecodedFrame Frame(ulong epoch, List<ulong> disposed) =>
        new(2, 2, 0, epoch, 0, new byte[6], _ => { lock (disposed) disposed.Add(epoch); });

    [Fact]
    public void NewerFrameSupersedesTheWaitingOne()
    {
        var disposed = new List<ulong>();
        var output = new List<ulong>();
        using var firstStarted = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        using var thirdDone = new ManualResetEventSlim();
        var worker = new FrameOutputWorker(0, frame =>
        {
            lock (output) output.Add(frame.Epoch);
            if (frame.Epoch == 1) { firstStarted.Set(); release.Wait(TimeSpan.FromSeconds(5)); }
            if (frame.Epoch == 3) thirdDone.Set();
        }, TimeSpan.FromSeconds(10));
        worker.Start();

        Assert.True(worker.TrySubmit(Frame(1, disposed), out _));
        Assert.True(firstStarted.Wait(TimeSpan.FromSeconds(5)));
        // Frame 1 is still inside the callback, so frame 2 waits. Nothing was waiting before it,
        // which TrySubmit reports as 0.
        Assert.True(worker.TrySubmit(Frame(2, disposed), out ulong none));
        // Frame 3 replaces the waiting frame 2, and TrySubmit reports epoch 2 as superseded.
        Assert.True(worker.TrySubmit(Frame(3, disposed), out ulong superseded));
        release.Set();

        Assert.True(thirdDone.Wait(TimeSpan.FromSeconds(5)));
        Assert.True(worker.StopAndWait(TimeSpan.FromSeconds(5)));
        Assert.Equal(0ul, none);
        Assert.Equal(2ul, superseded);
        // Frame 2 never reached the output, yet the next assertion shows that it was still
        // released.
        Assert.Equal(new ulong[] { 1, 3 }, output);
        Assert.Equal(new ulong[] { 1, 2, 3 }, disposed.Order());
    }

    [Fact]
    public void SlowOutputRaisesStallChangedAndAgainOnRecovery()
    {
        var disposed = new List<ulong>();
        int stallChanges = 0;
        using var started = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        using var recovered = new ManualResetEventSlim();
        var worker = new FrameOutputWorker(1, frame =>
        {
            if (frame.Epoch == 1) { started.Set(); release.Wait(TimeSpan.FromSeconds(5)); }
        }, TimeSpan.FromMilliseconds(50));
        worker.StallChanged += () => { if (Interlocked.Increment(ref stallChanges) == 2) recovered.Set(); };
        worker.Start();

        Assert.True(worker.TrySubmit(Frame(1, disposed), out _));
        Assert.True(started.Wait(TimeSpan.FromSeconds(5)));
        // 120 ms is well past the 50 ms given to this worker, while frame 1 is still held.
        Thread.Sleep(120);
        // The stall is seen from the submitting side.
        Assert.True(worker.TrySubmit(Frame(2, disposed), out _));
        Assert.Equal(1, Volatile.Read(ref stallChanges));
        Assert.True(worker.IsStalled(Environment.TickCount64));

        release.Set();
        // StallChanged fires a second time once the callback returns, which sets recovered.
        Assert.True(recovered.Wait(TimeSpan.FromSeconds(5)));
        Assert.True(worker.StopAndWait(TimeSpan.FromSeconds(5)));
    }
}
