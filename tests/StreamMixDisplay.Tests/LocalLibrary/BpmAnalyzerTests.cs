/*
 * Runs BpmAnalyzer.Analyze on synthetic samples at 44100 Hz: click tracks at 100 and 128 BPM must
 * give that exact tempo with confidence above 0.5, and 12 s of zeros must fail with
 * NoOnsetDetected and its log reason.
 */
using StreamMixDisplay.Services.Bpm;
using Xunit;

namespace StreamMixDisplay.Tests.LocalLibrary;

public class BpmAnalyzerTests
{
    private const int Rate = 44100;

    /// <summary>12 s of 15 ms decaying 1 kHz clicks, one on each beat, over a little noise.</summary>
    private static float[] ClickTrack(double bpm)
    {
        var samples = new float[Rate * 12];
        // The fixed seed gives the same noise on every run, within ±0.001.
        var random = new Random(1);
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (float)(random.NextDouble() - 0.5) * 0.002f;
        // The period is fractional, for example 60 / 128 × 44100 = 20671.875 samples, so beats add
        // up as doubles and are truncated only when they index samples.
        var period = 60.0 / bpm * Rate;
        // Each click lasts 44100 × 15 / 1000 = 661 samples and decays with a constant of 150
        // samples from an amplitude of 0.8.
        for (var beat = 0.0; beat < samples.Length; beat += period)
            for (var i = 0; i < Rate * 15 / 1000 && (int)beat + i < samples.Length; i++)
                samples[(int)beat + i] += 0.8f * MathF.Exp(-i / 150f) * MathF.Sin(2 * MathF.PI * 1000 * i / Rate);
        return samples;
    }

    [Theory]
    [InlineData(100)]
    [InlineData(128)]
    public void FindsTheTempoOfAClickTrack(int bpm)
    {
        var result = new BpmAnalyzer().Analyze(ClickTrack(bpm), Rate);

        Assert.Equal(bpm, result.Bpm);
        Assert.True(result.Confidence > 0.5f, $"confidence {result.Confidence}");
    }

    [Fact]
    public void SilenceFailsWithNoOnset()
    {
        var error = Assert.Throws<BpmAnalyzerException>(() => new BpmAnalyzer().Analyze(new float[Rate * 12], Rate));

        Assert.Equal(BpmAnalyzerError.NoOnsetDetected, error.Error);
        Assert.Equal("no_onset_detected", error.LogReason);
    }
}
