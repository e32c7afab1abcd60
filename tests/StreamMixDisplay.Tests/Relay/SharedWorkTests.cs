/*
 * Tests SharedWork, which runs one asynchronous computation on behalf of every caller that joins
 * it. Callers first call TryJoin, then await ValueAsync with their own token. The first test shows
 * that two callers share one run and its value, and that an exception from the work reaches each
 * caller. The second test shows that the work's own token is cancelled only after every caller's
 * token is cancelled. After that the work counts as abandoned and refuses new joins.
 */
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.Relay;

public class SharedWorkTests
{
    /// <summary>
    /// Every await is bounded, so a hang fails the test instead of blocking it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task JoinedCallersShareOneRunAndItsError()
    {
        var runs = 0;
        // The gate keeps the work pending until both ValueAsync calls have been made; asynchronous
        // continuations stop SetResult from running the awaiters inline.
        var gate = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        var work = new SharedWork<long>(async _ =>
        {
            Interlocked.Increment(ref runs);
            return await gate.Task;
        });
        Assert.True(work.TryJoin());
        var first = work.ValueAsync(CancellationToken.None);
        var second = work.ValueAsync(CancellationToken.None);
        gate.SetResult(42);
        Assert.Equal(42, await first.WaitAsync(Wait));
        Assert.Equal(42, await second.WaitAsync(Wait));
        // Both callers got their value from a single run.
        Assert.Equal(1, runs);

        // The delegate throws before returning a task, and each ValueAsync call still sees that
        // same exception type.
        var failing = new SharedWork<bool>(_ => throw new InvalidDataException("upstream"));
        Assert.True(failing.TryJoin());
        await Assert.ThrowsAsync<InvalidDataException>(() => failing.ValueAsync(CancellationToken.None).WaitAsync(Wait));
        await Assert.ThrowsAsync<InvalidDataException>(() => failing.ValueAsync(CancellationToken.None).WaitAsync(Wait));
    }

    [Fact]
    public async Task WorkIsCancelledOnlyWhenEveryParticipantLeft()
    {
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var workCancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var work = new SharedWork<byte[]>(async wct =>
        {
            // Not disposed: the work's own exit must not unregister the signal before the token has run it.
            wct.Register(() => workCancelled.TrySetResult());
            started.SetResult();
            // This delay ends only when the work's token is cancelled, so the work outlives any
            // single caller.
            await Task.Delay(Timeout.Infinite, wct);
            return [];
        });
        Assert.True(work.TryJoin());
        using var creator = new CancellationTokenSource();
        using var joiner = new CancellationTokenSource();
        var creatorValue = work.ValueAsync(creator.Token);
        var joinerValue = work.ValueAsync(joiner.Token);
        await started.Task.WaitAsync(Wait);

        // Cancelling the creator ends only the creator's wait; the joiner keeps the work alive and
        // its token uncancelled.
        creator.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => creatorValue.WaitAsync(Wait));
        Assert.False(work.IsAbandoned);
        Assert.False(workCancelled.Task.IsCompleted);

        // With the last caller gone the work's token fires, and a later TryJoin is refused.
        joiner.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => joinerValue.WaitAsync(Wait));
        await workCancelled.Task.WaitAsync(Wait);
        Assert.True(work.IsAbandoned);
        Assert.False(work.TryJoin());
    }
}
