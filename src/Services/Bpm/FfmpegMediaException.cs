namespace StreamMixDisplay.Services.Bpm;

/// <summary>A libavformat/libavcodec/libswresample call failed with a negative AVERROR code at the named stage.</summary>
internal sealed class FfmpegMediaException : Exception
{
    public FfmpegMediaException(string stage, int avError)
        : base($"{stage} failed: averror={avError}")
    {
    }
}
