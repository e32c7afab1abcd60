namespace StreamMixDisplay.Interfaces
{
    /// <summary>
    /// Lightweight snapshot of frame telemetry.
    /// </summary>
    public record FrameStats(double Fps, double BytesPerSec, double DropRate);
}
