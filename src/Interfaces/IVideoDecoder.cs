/*
 * Decoder contract that takes epoch-tagged NAL data and raises an event for each decoded frame.
 */
namespace StreamMixDisplay.Interfaces;

public interface IVideoDecoder : IDisposable
{
    event Action<DecodedFrame>? OnFrameDecoded;
    void SubmitNalUnit(Memory<byte> nalData, ulong epoch);
    void Initialize(nint d3d11Device);
    void Flush();
}
