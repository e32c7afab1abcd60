using System.Diagnostics;

using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services.Bpm;

/// <summary>(bpm, source) produced locally for one file. BPM is null with Failed source on any failure.</summary>
internal readonly record struct BpmDetectionResult(int? Bpm, BpmSource Source, float Confidence);

/// <summary>Extracts mono 44.1 kHz PCM in-process via libavformat/swresample and runs BpmAnalyzer. <see cref="RunBelowNormal{T}"/> runs work on a dedicated BelowNormal background thread.</summary>
internal sealed class LocalBpmDetectionService {
    private readonly BpmAnalyzer _analyzer = new();

    /// <summary>The result, plus whether a failure was a transient read I/O error. BPM is null with Failed source on any failure; cancellation returns a non-transient Failed result.</summary>
    public (BpmDetectionResult Result, bool Transient) DetectClassifyingFailure(string filePath, CancellationToken ct) {
        var sw = Stopwatch.GetTimestamp();
        // Logs carry a hash of the file name, not the name itself.
        var name = Log.Hash(Path.GetFileName(filePath));
        try {
            Log.Bpm.Notice($"bpm_detect_start file={name}");
            var samples = ExtractPcm(filePath, name, ct);
            var analysis = _analyzer.Analyze(samples, AppConfig.BpmAnalysis.AnalysisSampleRate);
            var durationMs = (long)Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
            Log.Bpm.Notice($"bpm_detect_complete bpm={analysis.Bpm} confidence={analysis.Confidence:F2} dur_ms={durationMs}");
            return (new BpmDetectionResult(analysis.Bpm, BpmSource.AudioAnalysis, analysis.Confidence), false);
        } catch (OperationCanceledException) {
            // A cancelled run is reported as non-transient, so it is not treated as a read
            // failure.
            return (new BpmDetectionResult(null, BpmSource.Failed, 0), false);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            var durationMs = (long)Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
            if (exception is BpmAnalyzerException analyzer)
                Log.Bpm.Error($"bpm_detect_fail reason={analyzer.LogReason} file={name} dur_ms={durationMs}");
            else Log.Bpm.Error($"bpm_detect_fail {LogErrorFields.Fields(exception)} file={name} dur_ms={durationMs}");
            return (new BpmDetectionResult(null, BpmSource.Failed, 0), IsTransientReadFailure(exception));
        }
    }

    /// <summary>Transient = an IOException or UnauthorizedAccessException anywhere in the inner-exception chain.</summary>
    internal static bool IsTransientReadFailure(Exception error) {
        // The whole chain is walked because I/O errors may be wrapped in other exceptions.
        for (Exception? e = error; e is not null; e = e.InnerException)
            if (e is IOException or UnauthorizedAccessException) return true;
        return false;
    }

    /// <returns>Mono float PCM at 44.1 kHz.</returns>
    private static float[] ExtractPcm(string filePath, string name, CancellationToken ct) {
        using var media = FfmpegMediaFile.Open(filePath);
        // At most 60 seconds of audio are read, at a 44100 Hz sample rate.
        var pcm = media.ReadMonoPcm(AppConfig.BpmAnalysis.AnalysisDurationSeconds, AppConfig.BpmAnalysis.AnalysisSampleRate, ct);
        // A null result means the file has no audio stream; an empty array means the stream
        // produced no samples.
        if (pcm is null) { Log.Bpm.Error($"bpm_extract_fail reason=no_audio_track file={name}"); throw new BpmAnalyzerException(BpmAnalyzerError.InsufficientData); }
        if (pcm.Length == 0) throw new BpmAnalyzerException(BpmAnalyzerError.InsufficientData);
        return pcm;
    }

    /// <summary>Runs work on a dedicated background thread (not the threadpool).</summary>
    public static Task<T> RunBelowNormal<T>(Func<T> work) {
        // Continuations run asynchronously, so awaiting code never runs on the analysis thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Every exception is placed on the task rather than left unhandled on the thread, where it
        // would crash the process.
        var thread = new Thread(() => { try { tcs.SetResult(work()); } catch (Exception ex) { tcs.SetException(ex); } }) {
            // Being a background thread means it does not keep the process alive at exit.
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "bpm-analysis"
        };
        thread.Start();
        return tcs.Task;
    }
}
