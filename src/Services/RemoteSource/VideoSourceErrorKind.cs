/*
 * Error categories a video source lookup can report, from bad input to no playable stream.
 */
namespace StreamMixDisplay.Services.RemoteSource;

internal enum VideoSourceErrorKind
{
    InvalidQuery,
    InvalidVideoId,
    InvalidResponse,
    ResponseMismatch,
    HttpError,
    DecodingError,
    NetworkError,
    AllInstancesFailed,
    NoPlayableStream
}
