/*
 * Two enums: where a BPM value came from, and why analysis failed.
 */
namespace StreamMixDisplay.Services.Bpm;

internal enum BpmSource
{
    AudioAnalysis,
    Manual,
    Failed
}

internal enum BpmAnalyzerError
{
    InsufficientData,
    AnalysisFailure,
    InvalidSampleRate,
    NoOnsetDetected
}
