/*
 * Hands out per-stream NAL channels, stops production, and reports overall or per-stream stats.
 */
using System.Threading.Channels;

namespace StreamMixDisplay.Interfaces;

public interface IFrameSource
{
    ChannelReader<NalItem> GetChannelReader(byte streamId);
    void Stop();
    FrameStats Stats { get; }
    FrameStats StatsFor(byte streamId);
}
