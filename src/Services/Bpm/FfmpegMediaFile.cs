/*
 * Opens a media file through libavformat while a managed FileStream does the actual reads and
 * seeks through AVIO callbacks, then decodes audio for BPM analysis or one video frame as a
 * thumbnail. TryLoad decides once per process whether FFmpeg and the expected libavformat major
 * version are present, and Open and LicenseKind depend on that cached outcome. The callbacks
 * cannot throw into native code, so they store their first I/O failure and return an error code;
 * Check turns that code back into the stored exception. DecodeThumbnail seeks, decodes up to the
 * target time, and passes the frame to ScaleFrame, which uses DisplayRotation and Rotate to
 * produce an upright BGRA image.
 */
using System.IO;
using System.Runtime.ExceptionServices;

using FFmpeg.AutoGen;

using StreamMixDisplay.Decode;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services.Bpm;

/// <summary>In-process libavformat demux access for BPM analysis and local video thumbnails. A managed file stream performs the I/O through AVIO callbacks.</summary>
internal sealed unsafe partial class FfmpegMediaFile : IDisposable {
    private static readonly object LoadLock = new();
    /// <summary>
    /// Load outcome shared by all instances: 0 not yet tried, 1 loaded, 2 unavailable; once set to
    /// 1 or 2 it never changes.
    /// </summary>
    private static int _loadState;
    private readonly FileStream _file;
    /// <summary>
    /// The callback delegates are created once in the constructor and kept in fields, so they stay
    /// referenced as long as the instance does.
    /// </summary>
    private readonly avio_alloc_context_read_packet _readCallback;
    private readonly avio_alloc_context_seek _seekCallback;
    private AVIOContext* _io;
    private AVFormatContext* _format;
    /// <summary>
    /// AvSeekSize and AvSeekForce are flag bits tested in the seek callback's whence argument;
    /// AvErrorIo is the code the read callback returns on failure.
    /// </summary>
    private const int AvErrorIo = -5, AvSeekSize = 0x10000, AvSeekForce = 0x20000, AvIoBufferSize = 64 * 1024;
    private Exception? _ioError;

    public static bool TryLoad() {
        // Fast path without the lock; the second check inside the lock stops two threads from both
        // running the load.
        if (Volatile.Read(ref _loadState) != 0) return _loadState == 1;
        lock (LoadLock) {
            if (_loadState != 0) return _loadState == 1;
            var loaded = false;
            try {
                // An unavailable base FFmpeg load is cached as 2 here, so later calls return false
                // without logging again.
                if (!FfmpegH265Decoder.TryLoadFfmpeg()) { Log.Video.Error("avformat_load result=ffmpeg_unavailable"); _loadState = 2; return false; }
                // Only the libavformat major version the bindings were generated for is accepted.
                var version = (int)ffmpeg.avformat_version() >>> 16;
                if (version != 61) Log.Video.Error($"avformat_load result=version_mismatch avformat={version}/{61}");
                else { loaded = true; Log.Video.Notice($"avformat_load result=ok avformat={ffmpeg.avformat_version()}"); }
            } catch (Exception exception) when (exception is DllNotFoundException or NotSupportedException or EntryPointNotFoundException or BadImageFormatException or InvalidOperationException) {
                // A load exception leaves loaded false, so it is also cached as unavailable and
                // never retried.
                Log.Video.Notice("avformat_load result=missing " + LogErrorFields.Fields(exception));
            }
            _loadState = loaded ? 1 : 2;
            return loaded;
        }
    }

    public static string LicenseKind() {
        if (!TryLoad()) return "missing";
        try {
            // A null license string becomes empty and falls through to "unknown".
            var license = ffmpeg.avformat_license() ?? "";
            // Checked first so that a non-free build wins over its LGPL/GPL prefix.
            if (license.Contains("nonfree", StringComparison.OrdinalIgnoreCase)) return "nonfree";
            // Prefix checks are case-sensitive; "LGPL" is tested before "GPL" because "GPL" alone
            // would not match an LGPL string anyway, but order keeps intent plain.
            if (license.StartsWith("LGPL", StringComparison.Ordinal)) return "lgpl";
            if (license.StartsWith("GPL", StringComparison.Ordinal)) return "gpl";
            return "unknown";
        } catch (Exception exception) when (exception is DllNotFoundException or NotSupportedException or EntryPointNotFoundException) { return "missing"; }
    }

    private FfmpegMediaFile(FileStream file) {
        _file = file;
        _readCallback = ReadPacket;
        _seekCallback = Seek;
    }

    public static FfmpegMediaFile Open(string path) {
        if (!TryLoad()) throw new InvalidOperationException("libavformat is not available");
        // Sharing ReadWrite and Delete lets other processes keep writing, renaming or deleting the
        // file while it is open; BufferSize 0 turns off FileStream's own buffering, so each
        // callback reads straight from the file.
        var media = new FfmpegMediaFile(new FileStream(path, new FileStreamOptions {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.ReadWrite | FileShare.Delete,
            Options = FileOptions.RandomAccess,
            BufferSize = 0
        }));
        // If opening the format fails, the half-built instance is disposed before the exception
        // propagates, so its file handle is released.
        try { media.OpenFormat(); return media; }
        catch { media.Dispose(); throw; }
    }

    private int ReadPacket(void* opaque, byte* buffer, int size) {
        try {
            var read = _file.Read(new Span<byte>(buffer, size));
            // A read of 0 bytes is reported as AVERROR_EOF instead of 0, which tells libavformat
            // that the input has ended.
            return read == 0 ? ffmpeg.AVERROR_EOF : read;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ObjectDisposedException) {
            // Only the first error is kept; later ones during the same failing operation do not
            // overwrite it.
            _ioError ??= exception; return AvErrorIo;
        }
    }

    private long Seek(void* opaque, long offset, int whence) {
        try {
            // A size query returns the file length and leaves the position unchanged.
            if ((whence & AvSeekSize) != 0) return _file.Length;
            // The force bit is masked off, then 0, 1 and 2 select seeking from the start, the
            // current position and the end; any other mode fails with -1.
            return (whence & ~AvSeekForce) switch {
                0 => _file.Seek(offset, SeekOrigin.Begin), 1 => _file.Seek(offset, SeekOrigin.Current),
                2 => _file.Seek(offset, SeekOrigin.End), _ => -1
            };
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ObjectDisposedException or ArgumentException) {
            _ioError ??= exception; return -1;
        }
    }

    private void Check(int result, string stage) {
        if (result >= 0) return;
        // A callback cannot throw across native frames; the first I/O error it latched is rethrown here.
        var io = _ioError; if (io is not null) { _ioError = null; ExceptionDispatchInfo.Capture(io).Throw(); }
        throw new FfmpegMediaException(stage, result);
    }

    public double? DurationSeconds {
        get {
            var raw = _format->duration;
            if (raw <= 0 || raw == ffmpeg.AV_NOPTS_VALUE) return null;
            // The raw duration is in AV_TIME_BASE units (microseconds), so a raw value of
            // 183500000 gives 183.5 seconds.
            var seconds = raw / (double)ffmpeg.AV_TIME_BASE;
            return double.IsFinite(seconds) ? seconds : null;
        }
    }

    /// <summary>Decodes and resamples until <c>samples</c> holds samples.Length mono floats or the decoder has no frame ready. Returns the total count written. <c>convertBuffer</c> grows to the largest output bound seen.</summary>
    private int DrainAudio(AVCodecContext* codecCtx, AVFrame* frame, ref SwrContext* swr,
        float[] samples, int count, int sampleRate, ref float[] convertBuffer, CancellationToken ct) {
        while (count < samples.Length) {
            ct.ThrowIfCancellationRequested();
            var r = ffmpeg.avcodec_receive_frame(codecCtx, frame);
            // EAGAIN: needs more input (next read_frame round). EOF: after the flush pass, definitive end.
            if (r == ffmpeg.AVERROR(ffmpeg.EAGAIN) || r == ffmpeg.AVERROR_EOF || r < 0) break;
            // The resampler is created from the first frame received and reused for all later
            // frames.
            if (swr == null) swr = CreateResampler(frame, sampleRate);
            // Output bound: the resampler's buffered delay plus this frame's samples, rescaled to the target rate.
            var outBound = (int)ffmpeg.av_rescale_rnd(ffmpeg.swr_get_delay(swr, frame->sample_rate) + frame->nb_samples, sampleRate, frame->sample_rate, AVRounding.AV_ROUND_UP);
            // The scratch buffer only grows, so later frames reuse it without allocating.
            if (outBound > convertBuffer.Length) convertBuffer = new float[outBound];
            int converted;
            fixed (float* outBuffer = convertBuffer) {
                // Mono float output is one packed plane, so a single output pointer is passed.
                var out0 = (byte*)outBuffer;
                converted = ffmpeg.swr_convert(swr, &out0, outBound, frame->extended_data, frame->nb_samples);
            }
            // The frame is unreferenced before the error check, so it can be reused even when this
            // call throws.
            ffmpeg.av_frame_unref(frame);
            if (converted < 0) throw new FfmpegMediaException("audio_resample", converted);
            // Converted samples beyond the remaining capacity of samples are dropped; for example,
            // 1033 converted with 500 slots left copies 500.
            var chunk = Math.Min(converted, samples.Length - count);
            Array.Copy(convertBuffer, 0, samples, count, chunk); count += chunk;
        }
        return count;
    }

    /// <summary>Decodes one video frame onto a display-upright BGRA image (coded rotation applied): the first decoded frame at or after atSeconds. Packets the decoder rejects are skipped. Stops after 300 decoded frames or at the end of the stream.</summary>
    public BgraImage? DecodeThumbnail(double atSeconds, int maxWidth, int maxHeight, CancellationToken ct) {
        AVCodec* codec = null;
        var index = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
        // A file with no video stream, or none with a usable decoder, has no thumbnail.
        if (index < 0 || codec == null) return null;
        var stream = _format->streams[index];
        var codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (codecCtx == null) throw new OutOfMemoryException();
        var packet = ffmpeg.av_packet_alloc();
        var frame = ffmpeg.av_frame_alloc();
        SwsContext* sws = null;
        try {
            // This check sits inside the try so the finally block still frees whatever was
            // allocated.
            if (packet == null || frame == null) throw new OutOfMemoryException();
            Check(ffmpeg.avcodec_parameters_to_context(codecCtx, stream->codecpar), "video_parameters");
            Check(ffmpeg.avcodec_open2(codecCtx, codec, null), "video_open");

            // A target at or past the known duration falls back to the first frame.
            if (DurationSeconds is {} duration && duration <= atSeconds) atSeconds = 0;
            if (atSeconds > 0) {
                // Backward: to a keyframe at or before the target, then decode forward from there.
                var time = (long)(atSeconds * stream->time_base.den / Math.Max(1, stream->time_base.num));
                if (ffmpeg.av_seek_frame(_format, index, time, ffmpeg.AVSEEK_FLAG_BACKWARD) < 0) {
                    // A seek failure caused by a stored I/O error is rethrown through Check; any
                    // other seek failure falls back to decoding from the start.
                    if (_ioError is not null) Check(-1, "video_seek");
                    atSeconds = 0;
                }
            }
            // Frames before the target timestamp are skipped; long.MinValue takes the first decoded frame.
            var target = atSeconds > 0 ? (long)(atSeconds * stream->time_base.den / Math.Max(1, stream->time_base.num)) : long.MinValue;

            var decoded = 0;
            var flushed = false;
            while (!flushed) {
                ct.ThrowIfCancellationRequested();
                var read = ffmpeg.av_read_frame(_format, packet);
                if (read == ffmpeg.AVERROR_EOF) break;
                Check(read, "read_frame");
                // Packets from other streams are dropped without reaching the decoder.
                if (packet->stream_index != index) { ffmpeg.av_packet_unref(packet); continue; }
                read = ffmpeg.avcodec_send_packet(codecCtx, packet);
                ffmpeg.av_packet_unref(packet);
                if (read < 0 && read != ffmpeg.AVERROR(ffmpeg.EAGAIN)) {
                    // Without a stored I/O error, a rejected packet is skipped and reading
                    // continues.
                    if (_ioError is null) continue;
                    Check(read, "video_send_packet");
                }
                while (ffmpeg.avcodec_receive_frame(codecCtx, frame) >= 0) {
                    decoded++;
                    var stamp = frame->best_effort_timestamp;
                    // Decoding stops when no target is set, the frame has no timestamp, the target
                    // is reached, or 300 frames have been decoded; the frame is kept for scaling
                    // and not unreferenced.
                    if (target == long.MinValue || stamp == ffmpeg.AV_NOPTS_VALUE || stamp >= target || decoded >= 300) { flushed = true; break; }
                    ffmpeg.av_frame_unref(frame);
                }
            }
            if (!flushed) {
                // Sending a null packet puts the decoder into draining mode, so a frame it still
                // holds can be received once the input has ended.
                ffmpeg.avcodec_send_packet(codecCtx, null);
                flushed = ffmpeg.avcodec_receive_frame(codecCtx, frame) >= 0;
            }
            if (!flushed) return null;
            return ScaleFrame(frame, stream, maxWidth, maxHeight, ref sws);
        } finally {
            // Native objects are freed in this finally block on every path, including exceptions
            // and early returns.
            if (sws != null) ffmpeg.sws_freeContext(sws);
            if (frame != null) ffmpeg.av_frame_free(&frame);
            if (packet != null) ffmpeg.av_packet_free(&packet);
            ffmpeg.avcodec_free_context(&codecCtx);
        }
    }

    private static BgraImage? ScaleFrame(AVFrame* frame, AVStream* stream, int maxWidth, int maxHeight, ref SwsContext* sws) {
        var codedW = frame->width;
        var codedH = frame->height;
        if (codedW <= 0 || codedH <= 0) return null;
        // Rotation is display metadata: scale to the upright size with swapped sides, then rotate the pixels.
        var rotation = DisplayRotation(stream);
        var uprightW = rotation is 90 or 270 ? codedH : codedW;
        var uprightH = rotation is 90 or 270 ? codedW : codedH;
        // The scale is never above 1, so small frames are not enlarged. For example, 1920×1080
        // with 90° rotation gives an upright size of 1080×1920; with a 320×320 limit the scale is
        // 320/1920, giving 180×320.
        var scale = Math.Min(1.0, Math.Min(maxWidth / (double)uprightW, maxHeight / (double)uprightH));
        var outW = Math.Max(1, (int)Math.Round(uprightW * scale));
        var outH = Math.Max(1, (int)Math.Round(uprightH * scale));
        // The scaler works in coded orientation, so the sides are swapped back: 320×180 in the
        // example, which Rotate then turns into 180×320.
        var srcW = rotation is 90 or 270 ? outH : outW;
        var srcH = rotation is 90 or 270 ? outW : outH;
        sws = ffmpeg.sws_getCachedContext(sws, codedW, codedH, (AVPixelFormat)frame->format,
            srcW, srcH, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
        if (sws == null) return null;
        // Rows are tightly packed at 4 bytes per pixel with no padding, which Rotate's index
        // arithmetic depends on.
        var stride = srcW * 4;
        var buffer = new byte[stride * srcH];
        fixed (byte* dst = buffer) {
            byte*[] dstData = [dst]; int[] dstStride = [stride];
            var srcData = frame->data.ToArray(); var srcStride = frame->linesize.ToArray();
            // All source rows from 0 to codedH are scaled in a single call.
            if (ffmpeg.sws_scale(sws, srcData, srcStride, 0, codedH, dstData, dstStride) <= 0) return null;
        }
        return rotation == 0 ? new BgraImage(srcW, srcH, buffer) : Rotate(buffer, srcW, srcH, rotation);
    }

    /// <summary>The display rotation held in a stream's display-matrix side data (a 3x3 16.16 fixed-point matrix), rounded to 0, 90, 180 or 270 degrees counter-clockwise; 0 when there is none.</summary>
    private static int DisplayRotation(AVStream* stream) {
        static double Fixed(int v) => v / 65536.0;
        var sd = ffmpeg.av_packet_side_data_get(stream->codecpar->coded_side_data, stream->codecpar->nb_coded_side_data, AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX);
        // Side data shorter than nine 32-bit entries is treated as having no rotation.
        if (sd == null || sd->size < sizeof(int) * 9) return 0;
        var m = (int*)sd->data;
        // Each scale is the length of one column of the matrix's 2×2 part, used to normalise the
        // angle terms.
        var scaleX = Math.Sqrt(Fixed(m[0]) * Fixed(m[0]) + Fixed(m[3]) * Fixed(m[3]));
        var scaleY = Math.Sqrt(Fixed(m[1]) * Fixed(m[1]) + Fixed(m[4]) * Fixed(m[4]));
        if (scaleX == 0 || scaleY == 0) return 0;
        // For example, m[0] = 0 and m[1] = 65536 give scales of 1 and an angle of −atan2(1, 0) =
        // −90°.
        var angle = -Math.Atan2(Fixed(m[1]) / scaleY, Fixed(m[0]) / scaleX);
        // The angle is rounded to a multiple of 90 and made non-negative: −90 becomes (−90 % 360 +
        // 360) % 360 = 270.
        return (((int)Math.Round(angle * 180 / Math.PI / 90) * 90) % 360 + 360) % 360;
    }

    /// <summary>90/180/270 counter-clockwise, the value <see cref="DisplayRotation"/> returns.</summary>
    private static BgraImage Rotate(byte[] pixels, int width, int height, int ccwDegrees) {
        var newW = ccwDegrees is 90 or 270 ? height : width;
        var newH = ccwDegrees is 90 or 270 ? width : height;
        var rotated = new byte[pixels.Length];
        // Each source pixel is copied as four bytes to its new position; the pixel count stays the
        // same, so the output buffer has the same length.
        for (var y = 0; y < height; y++) for (var x = 0; x < width; x++) {
            int nx, ny;
            // For 90°, a pixel at (x, y) moves to (y, width − 1 − x); for example, in a
            // 4-pixel-wide image the top-right pixel (3, 0) moves to (0, 0).
            switch (ccwDegrees) { case 90: nx = y; ny = width - 1 - x; break; case 180: nx = width - 1 - x; ny = height - 1 - y; break; default: nx = height - 1 - y; ny = x; break; }
            Buffer.BlockCopy(pixels, (y * width + x) * 4, rotated, (ny * newW + nx) * 4, 4);
        }
        return new BgraImage(newW, newH, rotated);
    }
}
