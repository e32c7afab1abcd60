namespace StreamMixDisplay.Services;

/// <summary>
/// Immutable snapshot of a target: its file, status, playback state, failure reason
/// and, once analysis has run, its BPM.
/// </summary>
internal sealed record TargetSnapshot(
    string FileName,
    string Status,
    PlaybackState Playback,
    string FailReason,
    int? Bpm = null,
    bool Analyzing = false);
