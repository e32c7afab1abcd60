/*
 * Checks that without the bridge DLL, Initialize reports exactly one not-found error, the sender
 * stays unavailable, and SendFrame gives Skipped.
 */
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Spout;
using Xunit;

namespace StreamMixDisplay.Tests.Decode;

public class SpoutSenderTests
{
    [Fact]
    public void WithoutTheBridgeDllTheSenderReportsAndSkips()
    {
        using var sender = new SpoutSender();
        var errors = new List<string>();
        sender.ErrorOccurred += errors.Add;

        sender.Initialize(1, "Test", deviceGeneration: 1);

        Assert.False(sender.IsAvailable);
        Assert.Contains("StreamMixSpoutBridge.dll not found", Assert.Single(errors));
        using var frame = new DecodedFrame(1, 2, 2, 2, 0, 7, 1);
        Assert.Equal(SpoutSendResult.Skipped, sender.SendFrame(frame, _ => true));
    }
}
