namespace StreamMixDisplay.Services.Bpm;

/// <summary>Tempo of a run of mono PCM. Bpm is null when the onsets show no periodicity in the range.</summary>
internal readonly record struct BpmAnalysisResult(int? Bpm, float Confidence);

internal sealed class BpmAnalyzerException : Exception
{
    public BpmAnalyzerError Error { get; }

    public BpmAnalyzerException(BpmAnalyzerError error)
        : base(error.ToString())
    {
        Error = error;
    }

    /// <summary>The error as a log token, for example "no_onset_detected".</summary>
    public string LogReason => Error switch
    {
        BpmAnalyzerError.InsufficientData => "insufficient_data",
        BpmAnalyzerError.InvalidSampleRate => "invalid_sample_rate",
        BpmAnalyzerError.NoOnsetDetected => "no_onset_detected",
        _ => "analysis_failure",
    };
}

/// <summary>
/// Spectral-flux onset envelope (Hann-windowed FFT frames of AppConfig.BpmAnalysis.FftSize every
/// HopSize samples), then a comb of its autocorrelation at one to four beat periods, scanned over
/// MinBpm..MaxBpm. A winner outside the preferred range gives way to its double or half when that
/// lies inside the preferred range and scores at least three quarters as well.
/// </summary>
internal sealed class BpmAnalyzer
{
    private const int FftSize = AppConfig.BpmAnalysis.FftSize;
    private const int HopSize = AppConfig.BpmAnalysis.HopSize;
    private const int CombTeeth = 4;
    private const float BpmStep = 0.05f;

    public BpmAnalysisResult Analyze(float[] samples, float sampleRate)
    {
        if (!float.IsFinite(sampleRate) || sampleRate <= 0)
            throw new BpmAnalyzerException(BpmAnalyzerError.InvalidSampleRate);
        var framesPerSecond = sampleRate / HopSize;
        // The slowest tempo's full comb has to fit in the envelope, with as much again to correlate over.
        var longestLag = framesPerSecond * 60f / AppConfig.BpmAnalysis.MinBpm * CombTeeth;
        var frameCount = samples.Length < FftSize ? 0 : (samples.Length - FftSize) / HopSize + 1;
        if (frameCount < 2 * longestLag + 2)
            throw new BpmAnalyzerException(BpmAnalyzerError.InsufficientData);

        var envelope = OnsetEnvelope(samples, frameCount);
        var mean = envelope.Average();
        if (!double.IsFinite(mean))
            throw new BpmAnalyzerException(BpmAnalyzerError.AnalysisFailure);
        if (envelope.Max() <= 1e-6f)
            throw new BpmAnalyzerException(BpmAnalyzerError.NoOnsetDetected);
        for (var i = 0; i < envelope.Length; i++)
            envelope[i] -= (float)mean;

        var acf = Autocorrelation(envelope, (int)Math.Ceiling(longestLag) + 2);
        if (acf[0] <= 0)
            throw new BpmAnalyzerException(BpmAnalyzerError.NoOnsetDetected);

        var steps = StepOf(AppConfig.BpmAnalysis.MaxBpm) + 1;
        var scores = new float[steps];
        var best = 0;
        for (var s = 0; s < steps; s++)
        {
            scores[s] = Score(acf, framesPerSecond * 60f / BpmAt(s));
            if (scores[s] > scores[best])
                best = s;
        }
        if (scores[best] <= 0)
            return new BpmAnalysisResult(null, 0);
        // Whole multiples of the beat period (half, third, quarter tempo) score as well as the beat
        // itself, so the beat is the fastest peak within 10% of the top score.
        for (var s = steps - 2; s > best; s--)
            if (scores[s] >= scores[best] * 0.9f && scores[s] >= scores[s - 1] && scores[s] >= scores[s + 1]) { best = s; break; }

        var chosen = best;
        if (!IsPreferred(BpmAt(best)))
        {
            foreach (var factor in new[] { 2f, 0.5f })
            {
                // The octave's own peak is looked for within 2% of the exact double or half.
                var target = BpmAt(best) * factor;
                if (!IsPreferred(target))
                    continue;
                var from = Math.Max(0, StepOf(target * 0.98f));
                var to = Math.Min(steps - 1, StepOf(target * 1.02f));
                for (var s = from; s <= to; s++)
                    if (scores[s] >= scores[best] * 0.75f && (chosen == best || scores[s] > scores[chosen]))
                        chosen = s;
            }
        }
        var confidence = Math.Clamp(scores[chosen] / (CombTeeth * acf[0]), 0f, 1f);
        return new BpmAnalysisResult((int)Math.Round(BpmAt(chosen)), confidence);
    }

    private static float BpmAt(int step) => AppConfig.BpmAnalysis.MinBpm + step * BpmStep;

    private static int StepOf(float bpm) => (int)Math.Round((bpm - AppConfig.BpmAnalysis.MinBpm) / BpmStep);

    private static bool IsPreferred(float bpm) =>
        bpm >= AppConfig.BpmAnalysis.PreferredMinBpm && bpm <= AppConfig.BpmAnalysis.PreferredMaxBpm;

    /// <summary>Sum of the autocorrelation at one to four periods, read between lags by linear interpolation.</summary>
    private static float Score(float[] acf, float period)
    {
        var sum = 0f;
        for (var k = 1; k <= CombTeeth; k++)
        {
            var lag = period * k;
            var low = (int)lag;
            var fraction = lag - low;
            sum += acf[low] * (1 - fraction) + acf[low + 1] * fraction;
        }
        return sum;
    }

    /// <summary>Per-lag mean of products, so long lags with fewer overlapping frames are not penalised.</summary>
    private static float[] Autocorrelation(float[] x, int maxLag)
    {
        var acf = new float[maxLag + 1];
        for (var lag = 0; lag <= maxLag; lag++)
        {
            double sum = 0;
            for (var i = lag; i < x.Length; i++)
                sum += x[i] * x[i - lag];
            acf[lag] = (float)(sum / (x.Length - lag));
        }
        return acf;
    }

    /// <summary>Positive change of the log-compressed magnitude spectrum from each frame to the next, lightly smoothed.</summary>
    private static float[] OnsetEnvelope(float[] samples, int frameCount)
    {
        var window = new float[FftSize];
        for (var i = 0; i < FftSize; i++)
            window[i] = 0.5f - 0.5f * MathF.Cos(2 * MathF.PI * i / FftSize);
        var bins = FftSize / 2 + 1;
        var previous = new float[bins];
        var current = new float[bins];
        var re = new double[FftSize];
        var im = new double[FftSize];
        var flux = new float[frameCount];
        var twiddles = new (double Re, double Im)[FftSize / 2];
        for (var k = 0; k < twiddles.Length; k++)
            twiddles[k] = (Math.Cos(-2 * Math.PI * k / FftSize), Math.Sin(-2 * Math.PI * k / FftSize));
        for (var f = 0; f < frameCount; f++)
        {
            var start = f * HopSize;
            for (var i = 0; i < FftSize; i++)
            {
                re[i] = samples[start + i] * window[i];
                im[i] = 0;
            }
            Fft(re, im, twiddles);
            var sum = 0f;
            for (var b = 0; b < bins; b++)
            {
                current[b] = MathF.Log(1 + 100 * (float)Math.Sqrt(re[b] * re[b] + im[b] * im[b]));
                if (f > 0 && current[b] > previous[b])
                    sum += current[b] - previous[b];
            }
            flux[f] = sum;
            (previous, current) = (current, previous);
        }
        // A 5-tap triangle spreads each onset over neighbouring frames, so lags between whole frames still correlate.
        var smooth = new float[frameCount];
        for (var f = 0; f < frameCount; f++)
        {
            float total = 0, weight = 0;
            for (var d = -2; d <= 2; d++)
            {
                if (f + d < 0 || f + d >= frameCount)
                    continue;
                total += flux[f + d] * (3 - Math.Abs(d));
                weight += 3 - Math.Abs(d);
            }
            smooth[f] = total / weight;
        }
        return smooth;
    }

    /// <summary>In-place iterative radix-2 FFT; the length is a power of two, twiddles[k] = e^(-2πik/n).</summary>
    private static void Fft(double[] re, double[] im, (double Re, double Im)[] twiddles)
    {
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
                j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var stride = n / len;
            for (var i = 0; i < n; i += len)
            {
                for (var k = 0; k < len / 2; k++)
                {
                    var (wr, wi) = twiddles[k * stride];
                    int a = i + k, b = i + k + len / 2;
                    var xr = re[b] * wr - im[b] * wi;
                    var xi = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - xr;
                    im[b] = im[a] - xi;
                    re[a] += xr;
                    im[a] += xi;
                }
            }
        }
    }
}
