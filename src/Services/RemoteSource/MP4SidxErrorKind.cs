/*
 * Error categories that an MP4 sidx lookup can report.
 */
namespace StreamMixDisplay.Services.RemoteSource;

internal enum MP4SidxErrorKind
{
    SidxNotFound,
    InitSegmentNotFound,
    MalformedAtom,
    Truncated,
    Hierarchical
}
