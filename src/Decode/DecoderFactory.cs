/*
 * Picks a video decoder for a D3D11 device: FFmpeg's HEVC decoder when its libraries load and it
 * initializes, otherwise the Media Foundation decoder, but only when the config flag allows it. A
 * decoder whose Initialize throws is disposed before the exception moves on, and failures of the
 * FFmpeg path are logged through a throttle.
 */
using System;
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Decode;

/// <summary>
/// Factory for creating video decoders: FFmpeg HEVC decode first, Media Foundation as an optional fallback.
/// </summary>
public static class DecoderFactory
{
    public static IVideoDecoder Create(nint d3d11Device)
    {
        Exception? ffmpegFailure = null;

        // Primary: FFmpeg's HEVC decoder.
        try
        {
            // When this returns false nothing throws, so ffmpegFailure stays null and the error
            // message below carries no parenthetical reason.
            if (FfmpegH265Decoder.TryLoadFfmpeg())
            {
                FfmpegH265Decoder ffmpeg = new();
                try
                {
                    ffmpeg.Initialize(d3d11Device);
                }
                catch
                {
                    try
                    {
                        ffmpeg.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }

                    throw;
                }

                Log.Video.Notice("decoder_create kind=ffmpeg");
                // A success clears the throttle key so that a later failure burst is logged from
                // its start.
                _ = LogThrottle.Reset("decoder_create_fail_ffmpeg");
                return ffmpeg;
            }
        }
        catch (Exception ffmpegEx)
        {
            ffmpegFailure = ffmpegEx;
            // Repeated creation failures share this key, so they do not flood the log.
            long? occurrences = LogThrottle.Gate("decoder_create_fail_ffmpeg", 10);
            if (occurrences is not null)
            {
                Log.Video.Error($"decoder_create_fail kind=ffmpeg {LogErrorFields.Fields(ffmpegEx)} occurrences={occurrences}");
            }
        }

        // Media Foundation fallback: only used when
        // AppConfig.Decode.AllowMediaFoundationFallback is set.
        if (!AppConfig.Decode.AllowMediaFoundationFallback)
        {
            // Reached both when FFmpeg threw and when its libraries did not load.
            throw new InvalidOperationException(
                "FFmpeg HEVC decoder unavailable" + (ffmpegFailure is not null ? " (" + ffmpegFailure.Message + ")" : "") +
                " — place the four FFmpeg 7.x DLLs in the Native folder (see README). "
                + "Media Foundation fallback is disabled pending hardware validation "
                + "(AppConfig.Decode.AllowMediaFoundationFallback).");
        }

        MfH265Decoder mf = new();
        try
        {
            mf.Initialize(d3d11Device);
        }
        catch
        {
            try
            {
                mf.Dispose();
            }
            catch
            {
                // ignore
            }

            throw;
        }

        Log.Video.Notice("decoder_create kind=mf reason=fallback");
        return mf;
    }
}
