namespace StreamMixDisplay.Interfaces;

/// <summary>
/// Abstraction over UI preview playback to decouple OutputServer from concrete GPU surface implementations.
/// </summary>
public interface IPreviewSurface
{
    /// <summary>
    /// Receives every decoded frame meant for preview.
    /// </summary>
    void PresentFrame(DecodedFrame frame);
}
