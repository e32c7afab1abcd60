/*
 * Decodes an H.265 (HEVC) Annex B stream with FFmpeg, using D3D11VA hardware decoding on a
 * caller-supplied Direct3D 11 device when it can be set up and system-memory frames otherwise.
 * Initialize loads the native libraries and opens the codec; SubmitNalUnit then caches parameter
 * sets, stamps each access unit with a rising timestamp and the caller's epoch, sends it and
 * drains the frames that are ready. Each decoded frame is either copied into pooled GPU textures
 * and converted to BGRA, or downloaded and converted to NV12 in a rented array, and is then raised
 * through OnFrameDecoded. Flush drains and resets the decoder state, and Dispose frees the native
 * objects this instance allocated.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Services.Bpm;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Decode;

/// <summary>
/// Not thread-safe: the packet, the frames and the cached parameter sets are shared by every call
/// without locking, so SubmitNalUnit, Flush and Dispose must be called one at a time.
/// </summary>
public class FfmpegH265Decoder : IVideoDecoder
{
    private unsafe AVCodecContext* _codecCtx;
    private unsafe AVBufferRef* _hwDeviceCtx;
    private unsafe AVFrame* _hwFrame;
    private unsafe AVFrame* _swFrame;
    private unsafe AVPacket* _packet;
    private bool _initialized;
    private bool _gpuPipelineAvailable;
    private nint _d3d11Device;
    private nint _d3d11Context;
    /// <summary>
    /// Snapshot of the device manager's generation, taken in Initialize and stamped on every frame,
    /// so consumers can tell which device a frame's textures belong to.
    /// </summary>
    private long _deviceGeneration;
    /// <summary>
    /// Created only when the GPU pipeline is available, and recreated on resolution change in
    /// TryProcessGpuPath.
    /// </summary>
    private D3D11VideoProcessor _videoProcessor;
    /// <summary>
    /// Both pools are sized to the current decode resolution and are replaced together by
    /// EnsureTexturePoolsCreated; the BGRA pool may also be rebuilt alone by the software path.
    /// </summary>
    private DxgiTexturePool _nv12Pool;
    private DxgiTexturePool _bgraPool;

    // Extra zeroed bytes FFmpeg requires after the packet payload.
    private const int AvInputBufferPaddingSize = 64;

    // Software fallback paths.
    private unsafe SwsContext* _swsCtx;

    // HEVC parameter sets cached across IDR frames
    private byte[] _vps;
    private byte[] _sps;
    private byte[] _pps;
    /// <summary>
    /// Becomes true once all three sets have been seen, and stays true until Flush clears them.
    /// </summary>
    private bool _parameterSetsReady;

    // Frame timestamp in 100 ns units, kept strictly increasing.
    private long _frameTimestamp;
    /// <summary>
    /// Starts on the first packet after construction or Flush; elapsed ticks become the packet pts.
    /// </summary>
    private readonly Stopwatch _ptsClock = new();
    /// <summary>
    /// 1000 units of 100 ns is 0.1 ms, the smallest gap allowed between consecutive packet
    /// timestamps.
    /// </summary>
    private const long MinPtsStepHns = 1000;

    // Decode resolution (may lag behind encoder resolution briefly)
    private int _width;
    /// <summary>
    /// Last resolution seen on a decoded frame; used only to log a change.
    /// </summary>
    private int _height;

    // Returns software NV12 buffers to the shared pool.
    private static readonly Action<byte[]> ReturnPooledNv12 = b => ArrayPool<byte>.Shared.Return(b);

    /// <summary>
    /// Subscribers take ownership of each frame and must dispose it to return its pooled textures
    /// or array; with no subscriber the frame is disposed here.
    /// </summary>
    public event Action<DecodedFrame> OnFrameDecoded;

    // ------------------------------------------------------------------ init

    private static readonly object _loadLock = new();
    /// <summary>
    /// Set only after every check passes, so a failed load is attempted again on the next call.
    /// </summary>
    private static bool _ffmpegLoaded;

    // Loads and version-checks the native ffmpeg components. Idempotent and
    // non-throwing: returns false if the DLLs are missing or the library
    // versions do not match the bindings.
    public static unsafe bool TryLoadFfmpeg()
    {
        // Serializes concurrent first-time loads across all decoder instances.
        lock (_loadLock)
        {
            if (_ffmpegLoaded) return true;
            try
            {
                // A "Native" subfolder under the app directory is preferred; otherwise the DLLs
                // are looked for beside the executable.
                var dir = Path.Combine(AppContext.BaseDirectory, "Native");
                if (!Directory.Exists(dir)) dir = AppContext.BaseDirectory;
                ffmpeg.RootPath = dir;
                DynamicallyLoadedBindings.Initialize();

                // Loading the DLLs is not enough; the build must also contain an HEVC decoder.
                if (ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_HEVC) == null)
                    return false;

                // FFmpeg packs versions as major << 16 | minor << 8 | micro, so shifting right by
                // 16 keeps the major; for example 61 << 16 | 3 << 8 | 100 gives 61.
                var avcodecMajor = unchecked((int)ffmpeg.avcodec_version()) >>> 16;
                var avutilMajor = unchecked((int)ffmpeg.avutil_version()) >>> 16;
                var swscaleMajor = unchecked((int)ffmpeg.swscale_version()) >>> 16;
                var swresampleMajor = unchecked((int)ffmpeg.swresample_version()) >>> 16;
                if (avcodecMajor != 61 || avutilMajor != 59 || swscaleMajor != 8 || swresampleMajor != 5)
                {
                    // Gate returns null when this message is being throttled, so the log is
                    // skipped but the result is still false.
                    var occurrences = LogThrottle.Gate("ffmpeg_load_version_mismatch", 10);
                    if (occurrences is not null)
                        Log.Video.Error(
                            "ffmpeg_load result=version_mismatch " +
                            $"avcodec={avcodecMajor}/{61} " +
                            $"avutil={avutilMajor}/{59} " +
                            $"swscale={swscaleMajor}/{8} " +
                            $"swresample={swresampleMajor}/{5} " +
                            $"occurrences={occurrences}");
                    return false;
                }

                _ffmpegLoaded = true;
                LogBuildLicense();
                // Clears both throttles so a later failure after recovery is logged again from the
                // start.
                LogThrottle.Reset("ffmpeg_load_fail");
                LogThrottle.Reset("ffmpeg_load_version_mismatch");
                Log.Video.Notice($"ffmpeg_load avcodec={ffmpeg.avcodec_version()}");
                return true;
            }
            catch (Exception ex)
            {
                // Missing DLLs or binding failures surface as exceptions here and are turned into
                // a false result rather than propagated.
                var occurrences = LogThrottle.Gate("ffmpeg_load_fail", 10);
                if (occurrences is not null)
                    Log.Video.Fault(
                        "ffmpeg_load_fail " +
                        $"{LogErrorFields.Fields(ex)} " +
                        $"inner={(ex.InnerException is null ? "none" : ex.InnerException.GetType().Name)} " +
                        $"occurrences={occurrences}");
                return false;
            }
        }
    }

    // The shipped DLL cluster must be the LGPL flavour; anything else is
    // reported as an error at runtime.
    private static void LogBuildLicense()
    {
        string license;
        bool nonfree;
        try
        {
            // Failures here only skip the license log; the load itself has already succeeded.
            license = ffmpeg.avcodec_license() ?? "";
            nonfree = (ffmpeg.avcodec_configuration() ?? "").Contains("--enable-nonfree",
                          StringComparison.Ordinal) ||
                      license.Contains("nonfree", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Video.Error("ffmpeg_license result=unknown " +
                            $"{LogErrorFields.Fields(ex)}");
            return;
        }

        // A nonfree configuration wins over the license string; otherwise the prefix decides, so
        // "LGPL version 2.1 or later" maps to lgpl.
        var kind = nonfree
            ? "nonfree"
            : license.StartsWith("LGPL", StringComparison.Ordinal) ? "lgpl"
            : license.StartsWith("GPL", StringComparison.Ordinal) ? "gpl"
            : "unknown";
        var avformat = FfmpegMediaFile.LicenseKind();

        // The codec build must be lgpl, and the format library must be lgpl or absent; any other
        // combination is logged as an error.
        if (kind == "lgpl" && (avformat == "lgpl" || avformat == "missing"))
            Log.Video.Notice($"ffmpeg_license result=lgpl avformat={avformat}");
        else
            Log.Video.Error($"ffmpeg_license result={kind} avformat={avformat}");
    }

    /// <summary>
    /// Throws if the libraries, the HEVC decoder or codec allocation or opening fail; a zero device
    /// handle skips hardware setup and gives a software-only decoder.
    /// </summary>
    public unsafe void Initialize(nint d3d11Device)
    {
        if (!TryLoadFfmpeg())
            throw new InvalidOperationException("FFmpeg DLLs not found");

        _d3d11Device = d3d11Device;
        _d3d11Context = D3D11DeviceManager.Context;
        _deviceGeneration = D3D11DeviceManager.Generation;

        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_HEVC);
        if (codec == null)
            throw new InvalidOperationException("HEVC decoder not found in FFmpeg");

        _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (_codecCtx == null)
            throw new InvalidOperationException("avcodec_alloc_context3 failed");

        // Try D3D11VA hardware acceleration
        if (d3d11Device != nint.Zero)
        {
            // Must run before avcodec_open2 because the hardware device context is read when the
            // codec is opened; a failure here leaves the decoder in software mode.
            TryInitD3D11VA(d3d11Device);
        }

        // Like the flag below, this must be set before the codec is opened.
        _codecCtx->thread_count = 1; // low latency
        // Carry each packet's epoch through to the decoded frame.
        _codecCtx->flags |= ffmpeg.AV_CODEC_FLAG_COPY_OPAQUE;

        // Context options given here are null, so only the fields set above configure the decoder.
        var ret = ffmpeg.avcodec_open2(_codecCtx, codec, null);
        if (ret < 0)
            throw new InvalidOperationException($"avcodec_open2 failed: {FfmpegError(ret)}");

        // These are allocated once and reused for every packet and frame; each frame is
        // unreferenced after use rather than freed.
        _hwFrame = ffmpeg.av_frame_alloc();
        _swFrame = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();

        // The video processor is only built when the hardware path and both D3D11 handles exist;
        // TryProcessGpuPath relies on this.
        if (_gpuPipelineAvailable && _d3d11Device != nint.Zero && _d3d11Context != nint.Zero)
        {
            _videoProcessor = new D3D11VideoProcessor();
        }

        _initialized = true;
        Log.Video.Notice($"decoder_create kind=ffmpeg hw={_gpuPipelineAvailable}");
    }

    /// <summary>
    /// Wraps the caller's existing D3D11 device in an FFmpeg hardware device context instead of
    /// letting FFmpeg create one, so decoded textures live on the same device as the rest of the
    /// pipeline.
    /// </summary>
    private unsafe void TryInitD3D11VA(nint d3d11Device)
    {
        try
        {
            var hwDeviceCtx = ffmpeg.av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
            if (hwDeviceCtx == null)
                throw new InvalidOperationException("av_hwdevice_ctx_alloc failed");

            var device_ctx = (AVHWDeviceContext*)hwDeviceCtx->data;
            var d3d11_ctx = (AVD3D11VADeviceContext*)device_ctx->hwctx;

            // FFmpeg releases the device when the context is freed, so it
            // gets its own reference.
            d3d11_ctx->device = (ID3D11Device*)d3d11Device;
            // Without this extra reference, freeing the FFmpeg context would drop a reference the
            // caller still owns.
            Marshal.AddRef(d3d11Device);

            var ret = ffmpeg.av_hwdevice_ctx_init(hwDeviceCtx);
            if (ret < 0)
            {
                ffmpeg.av_buffer_unref(&hwDeviceCtx);
                throw new InvalidOperationException($"av_hwdevice_ctx_init failed: {FfmpegError(ret)}");
            }

            // The codec context takes its own buffer reference; _hwDeviceCtx keeps the original,
            // and Dispose releases each separately.
            _codecCtx->hw_device_ctx = ffmpeg.av_buffer_ref(hwDeviceCtx);
            _hwDeviceCtx = hwDeviceCtx;
            _gpuPipelineAvailable = true;
        }
        catch (Exception ex)
        {
            Log.Video.Error("decoder_create_fail kind=ffmpeg reason=d3d11va hw=false " +
                            $"{LogErrorFields.Fields(ex)}");
            _gpuPipelineAvailable = false;
        }
    }

    // ---------------------------------------------------------------- decode

    public unsafe void SubmitNalUnit(Memory<byte> nalData, ulong epoch)
    {
        // Calls before Initialize or after Dispose are silently ignored.
        if (!_initialized || _codecCtx == null) return;

        try
        {
            // Parameter sets can arrive in any access unit; the newest of each kind replaces the
            // cached one.
            var scan = HevcNalScanner.Scan(nalData.Span);
            if (scan.Vps != null) _vps = scan.Vps;
            if (scan.Sps != null) _sps = scan.Sps;
            if (scan.Pps != null) _pps = scan.Pps;

            if (_vps != null && _sps != null && _pps != null)
                _parameterSetsReady = true;

            // Wait for the complete VPS/SPS/PPS set before decoding.
            if (!_parameterSetsReady) return;

            // Copy the access unit into a pooled Annex B buffer with the
            // padding FFmpeg requires.
            var (buffer, length) = HevcNalScanner.RentAnnexB(nalData.Span, AvInputBufferPaddingSize);
            try
            {
                // An access unit that yields no bytes is skipped, but the buffer is still returned
                // by the finally below.
                if (length == 0) return;

                fixed (byte* ptr = buffer)
                {
                    long pts;
                    // The first packet after start or Flush gets raw pts 0, which the step clamp
                    // below turns into 1000.
                    if (!_ptsClock.IsRunning)
                    {
                        _ptsClock.Start();
                        pts = 0L;
                    }
                    else
                    {
                        var ticks = _ptsClock.ElapsedTicks;
                        var frequency = Stopwatch.Frequency;
                        // Splitting into whole seconds and remainder avoids overflowing ticks *
                        // 10,000,000; with a 10 MHz frequency and 25,000,000 ticks this gives 2 *
                        // 10,000,000 + 5,000,000 = 25,000,000, that is 2.5 s.
                        pts = ticks / frequency * 10_000_000L +
                              ticks % frequency * 10_000_000L / frequency;
                    }

                    var step = pts - _frameTimestamp;
                    // Keeps timestamps strictly increasing: if the last pts was 500,000 and the
                    // clock reads 500,400, the step of 400 becomes 1000 and the pts becomes
                    // 501,000.
                    if (step < MinPtsStepHns)
                        step = MinPtsStepHns;
                    pts = _frameTimestamp + step;

                    _packet->data = ptr;
                    _packet->size = length;
                    _packet->pts = pts;
                    _packet->dts = pts;
                    // The key flag comes only from the scanner's IDR detection.
                    _packet->flags = scan.IsIdr ? ffmpeg.AV_PKT_FLAG_KEY : 0;
                    // The epoch travels in the opaque pointer and is copied onto the decoded frame
                    // because AV_CODEC_FLAG_COPY_OPAQUE is set.
                    _packet->opaque = (void*)epoch;

                    _frameTimestamp = pts;

                    // Retry EAGAIN up to 3 times after draining decoded frames.
                    var sendRet = ffmpeg.avcodec_send_packet(_codecCtx, _packet);
                    var retried = 0;
                    // EAGAIN means output frames must be read before more input is accepted; the
                    // post-increment allows at most three retries, so four sends in total.
                    while (sendRet == ffmpeg.AVERROR(ffmpeg.EAGAIN) && retried++ < 3)
                    {
                        DrainFrames();
                        sendRet = ffmpeg.avcodec_send_packet(_codecCtx, _packet);
                    }
                    // The packet is reused and its data points into a pinned pooled buffer that is
                    // returned below, so its fields are cleared before that happens.
                    _packet->data = null;
                    _packet->size = 0;
                    _packet->opaque = null;
                    if (sendRet < 0)
                    {
                        var occurrences = LogThrottle.Gate("decode_fail_send_packet", 60);
                        if (occurrences is not null)
                        {
                            // A send still reporting EAGAIN after all retries is logged as a full
                            // queue; any other negative code is a send failure.
                            var reason = sendRet == ffmpeg.AVERROR(ffmpeg.EAGAIN)
                                ? "queue_full"
                                : "send_packet";
                            Log.Video.Error(
                                $"decode_fail reason={reason} os_status={sendRet} " +
                                $"occurrences={occurrences}");
                        }
                        return;
                    }

                    // A packet may yield zero or more frames; each ready one is processed now.
                    DrainFrames();
                }
            }
            finally
            {
                // Runs for every exit from the block, including the early returns and a failed
                // send.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch (Exception ex)
        {
            var occurrences = LogThrottle.Gate("decode_fail_submit", 60);
            if (occurrences is not null)
                Log.Video.Error(
                    $"decode_fail reason=submit {LogErrorFields.Fields(ex)} " +
                    $"occurrences={occurrences}");
        }
    }

    /// <summary>
    /// Reads frames until the decoder needs more input or reports end of stream; each frame is
    /// handed to ProcessDecodedFrame and then unreferenced so _hwFrame can be reused.
    /// </summary>
    private unsafe void DrainFrames()
    {
        while (true)
        {
            var ret = ffmpeg.avcodec_receive_frame(_codecCtx, _hwFrame);
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                break;
            if (ret < 0)
            {
                var occurrences = LogThrottle.Gate("decode_fail_receive_frame", 60);
                // Either way a receive error ends the loop; only the logging depends on the
                // throttle.
                if (occurrences is null) break;
                Log.Video.Error($"decode_fail reason=receive_frame os_status={ret} " +
                                $"occurrences={occurrences}");
                return;
            }

            try
            {
                ProcessDecodedFrame(_hwFrame);
            }
            finally
            {
                // Releases the decoder's surface even if processing throws, so hardware surfaces
                // are not held across calls.
                ffmpeg.av_frame_unref(_hwFrame);
            }
        }
    }

    private unsafe void ProcessDecodedFrame(AVFrame* frame)
    {
        var width = frame->width;
        var height = frame->height;
        // Reverses the cast made when the packet was sent.
        var epoch = (ulong)frame->opaque;

        // Resolution change detection
        if (_width != width || _height != height)
        {
            _width = width;
            _height = height;
            Log.Video.Notice($"decoder_resolution kind=ffmpeg res={width}x{height}");
        }

        // GPU path: frame is in D3D11 hardware format
        if (frame->format == (int)AVPixelFormat.AV_PIX_FMT_D3D11 && _gpuPipelineAvailable)
        {
            var gpuResult = TryProcessGpuPath(frame, width, height, epoch);
            if (gpuResult is not null)
            {
                // With no subscriber the frame is disposed at once so its pooled textures go back
                // to the pools.
                if (OnFrameDecoded is null)
                    gpuResult.Dispose();
                else
                    OnFrameDecoded(gpuResult);
                return;
            }
            // Fall through to software path if GPU fails
        }

        // Software fallback path
        ProcessSoftwarePath(frame, width, height, epoch);
    }

    /// <summary>
    /// Returns a frame owning one NV12 and one BGRA pooled texture, or null on any failure so the
    /// caller falls back to software; on failure every texture checked out here is returned.
    /// </summary>
    private unsafe DecodedFrame TryProcessGpuPath(AVFrame* frame, int width, int height, ulong epoch)
    {
        nint pooledNv12 = nint.Zero;
        nint pooledBgra = nint.Zero;
        try
        {
            // For D3D11 frames FFmpeg puts the texture in data[0] and the array slice index in
            // data[1].
            var texPtr = (nint)frame->data[0];
            var arraySlice = (uint)(ulong)frame->data[1];

            if (texPtr == nint.Zero)
            {
                var occurrences = LogThrottle.Gate("decode_fail_null_texture", 60);
                if (occurrences is not null)
                    Log.Video.Error($"decode_fail reason=null_texture occurrences={occurrences}");
                return null;
            }

            // Copy from FFmpeg's decoder texture into a long-lived pool texture.
            EnsureTexturePoolsCreated(width, height);

            // The copy frees FFmpeg's decoder surface as soon as the frame is unreferenced, while
            // the pooled copy lives as long as the consumer holds it.
            pooledNv12 = _nv12Pool.Checkout();
            if (pooledNv12 == nint.Zero)
                return null; // Pool exhausted, fall through to software

            // A null source box copies the whole slice to the destination origin.
            CopySubresourceRegion(_d3d11Context, pooledNv12, 0, 0, 0, 0, texPtr, arraySlice, nint.Zero);

            // VideoProcessor: NV12 → BGRA
            if (_videoProcessor.NeedsResize(width, height))
            {
                _videoProcessor.Dispose();
                _videoProcessor = new D3D11VideoProcessor();
                _videoProcessor.Initialize(_d3d11Device, _d3d11Context, width, height);
            }

            pooledBgra = _bgraPool.Checkout();
            if (pooledBgra == nint.Zero)
            {
                // The NV12 texture already holds this frame, but it is returned because the frame
                // cannot be completed without a BGRA target.
                _nv12Pool.Return(pooledNv12);
                pooledNv12 = nint.Zero;
                return null;
            }

            _videoProcessor.Convert(pooledNv12, pooledBgra);

            var decoded = new DecodedFrame(
                pooledNv12,
                pooledBgra,
                width,
                height,
                frame->pts,
                epoch,
                _deviceGeneration,
                returnNv12: _nv12Pool.Return,
                returnBgra: _bgraPool.Return);

            // Ownership has moved into the frame, so the catch below must not return these
            // textures to their pools.
            pooledNv12 = nint.Zero;
            pooledBgra = nint.Zero;
            return decoded;
        }
        catch (Exception ex)
        {
            if (pooledNv12 != nint.Zero) _nv12Pool?.Return(pooledNv12);
            if (pooledBgra != nint.Zero) _bgraPool?.Return(pooledBgra);

            var occurrences = LogThrottle.Gate("decode_fail_gpu_path", 60);
            if (occurrences is not null)
                Log.Video.Error(
                    $"decode_fail reason=gpu_path {LogErrorFields.Fields(ex)} " +
                    $"occurrences={occurrences}");
            return null;
        }
    }

    /// <summary>
    /// Produces an NV12 byte array in system memory, downloading hardware frames first and
    /// converting other pixel formats, then wraps it in a frame via CreateSoftwareDecodedFrame.
    /// </summary>
    private unsafe void ProcessSoftwarePath(AVFrame* frame, int width, int height, ulong epoch)
    {
        var srcFrame = frame;
        var usingHwTransfer = false;

        if (frame->format == (int)AVPixelFormat.AV_PIX_FMT_D3D11)
        {
            // Transfer from GPU to system memory
            var ret = ffmpeg.av_hwframe_transfer_data(_swFrame, frame, 0);
            if (ret < 0)
            {
                var occurrences = LogThrottle.Gate("decode_fail_hwframe_transfer", 60);
                if (occurrences is not null)
                    Log.Video.Error(
                        $"decode_fail reason=hwframe_transfer os_status={ret} " +
                        $"occurrences={occurrences}");
                return;
            }
            srcFrame = _swFrame;
            usingHwTransfer = true;
        }

        // Convert to NV12 if needed
        var byteCount = width * height * 3 / 2;
        // The rented array may be larger than byteCount; only the first byteCount bytes are
        // written.
        var nv12 = ArrayPool<byte>.Shared.Rent(byteCount);
        var ownedBySoftwarePool = true;
        try
        {
            if ((AVPixelFormat)srcFrame->format == AVPixelFormat.AV_PIX_FMT_NV12)
            {
                // Already NV12 — copy Y and UV planes directly
                var yStride = srcFrame->linesize[0];
                var uvStride = srcFrame->linesize[1];

                // Source rows may be padded to the stride, so each row is copied separately,
                // dropping the padding to leave a tightly packed buffer.
                for (var y = 0; y < height; y++)
                    Marshal.Copy((nint)(srcFrame->data[0] + y * yStride), nv12, y * width, width);

                var ySize = width * height;
                var uvHeight = height / 2;
                // Each chroma row holds width bytes of interleaved U and V for half the rows.
                for (var y = 0; y < uvHeight; y++)
                    Marshal.Copy((nint)(srcFrame->data[1] + y * uvStride), nv12, ySize + y * width, width);
            }
            else if (!ConvertFrameToNv12(srcFrame, width, height, nv12))
            {
                return;
            }

            var decoded = CreateSoftwareDecodedFrame(nv12, frame->pts, width, height, epoch);
            // If the frame carries the NV12 array it now owns it and returns it on dispose; if it
            // only holds a BGRA texture, the array is returned in the finally below.
            if (decoded.NV12Data is not null)
                ownedBySoftwarePool = false;

            if (OnFrameDecoded is null)
                decoded.Dispose();
            else
                OnFrameDecoded(decoded);
        }
        finally
        {
            // The downloaded copy is released on every exit, including conversion failure.
            if (usingHwTransfer)
                ffmpeg.av_frame_unref(_swFrame);
            if (ownedBySoftwarePool)
                ArrayPool<byte>.Shared.Return(nv12);
        }
    }

    private unsafe bool ConvertFrameToNv12(AVFrame* frame, int width, int height, byte[] nv12Dst)
    {
        // Reuses the cached scaler while source size, source format and target stay the same,
        // otherwise builds a new one; source and target sizes are the same here, so only the pixel
        // format changes.
        _swsCtx = ffmpeg.sws_getCachedContext(_swsCtx, frame->width, frame->height,
            (AVPixelFormat)frame->format, width, height, AVPixelFormat.AV_PIX_FMT_NV12, ffmpeg.SWS_BILINEAR, null, null, null);
        if (_swsCtx == null)
        {
            var occurrences = LogThrottle.Gate("decode_fail_sws_context", 60);
            if (occurrences is not null)
                Log.Video.Error(
                    $"decode_fail reason=sws_context pix_fmt={(AVPixelFormat)frame->format} " +
                    $"occurrences={occurrences}");
            return false;
        }

        fixed (byte* dstPtr = nv12Dst)
        {
            var srcData = new[] { frame->data[0], frame->data[1], frame->data[2], frame->data[3] };
            var srcLinesize = new[] { frame->linesize[0], frame->linesize[1], frame->linesize[2], frame->linesize[3] };
            // Writes a packed NV12 layout: luma at the start and interleaved chroma right after
            // width * height bytes, both with a row pitch of width.
            var dstData = new[] { dstPtr, dstPtr + width * height, (byte*)null, null };
            var dstLinesize = new[] { width, width, 0, 0 };

            var ret = ffmpeg.sws_scale(_swsCtx, srcData, srcLinesize, 0, frame->height, dstData, dstLinesize);
            // A result of zero or less means no output rows were produced.
            if (ret <= 0)
            {
                var occurrences = LogThrottle.Gate("decode_fail_sws_scale", 60);
                if (occurrences is not null)
                    Log.Video.Error($"decode_fail reason=sws_scale os_status={ret} " +
                                    $"occurrences={occurrences}");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Used only by the software path; rebuilds the BGRA pool at the new size, swapping in the
    /// replacement before disposing the old pool.
    /// </summary>
    private void EnsureBgraPoolForSoftware(int width, int height)
    {
        if (_bgraPool is null || _bgraPool.IsDisposed || _bgraPool.Width != width || _bgraPool.Height != height)
        {
            var replacement = new DxgiTexturePool(_d3d11Device, width, height,
                DxgiTexturePool.FormatB8G8R8A8Unorm, true);
            var old = _bgraPool;
            _bgraPool = replacement;
            old?.Dispose();
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UpdateSubresourceDelegate(
        nint pThis, nint pDstResource, uint DstSubresource,
        nint pDstBox, nint pSrcData, uint SrcRowPitch, uint SrcDepthPitch);

    /// <summary>
    /// Writes a whole CPU buffer into the destination texture's subresource 0 through a raw call on
    /// the context's COM vtable.
    /// </summary>
    private static unsafe void UpdateSubresource(nint context, nint dst, byte[] src, uint rowPitch)
    {
        // ID3D11DeviceContext vtable: slot 48
        var vtable = Marshal.ReadIntPtr(context);
        var fn = Marshal.ReadIntPtr(vtable, 48 * nint.Size);
        var del = VtableDelegateCache<UpdateSubresourceDelegate>.For(fn);
        fixed (byte* ptr = src)
        {
            // A null box targets the whole subresource, and depth pitch 0 fits a 2D texture.
            del(context, dst, 0, nint.Zero, (nint)ptr, rowPitch, 0);
        }
    }

    /// <summary>
    /// Returns a BGRA texture frame when a device is available and the upload works; otherwise
    /// returns a frame holding the NV12 array, whose disposal returns the array to the shared pool.
    /// </summary>
    private DecodedFrame CreateSoftwareDecodedFrame(byte[] nv12Data, long timestamp,
        int width, int height, ulong epoch)
    {
        // Without D3D11, just carry the data
        if (_d3d11Device == nint.Zero || _d3d11Context == nint.Zero)
            return new DecodedFrame(width, height, timestamp, epoch, _deviceGeneration, nv12Data, ReturnPooledNv12);

        nint pooledBgra = nint.Zero;
        try
        {
            EnsureBgraPoolForSoftware(width, height);
            pooledBgra = _bgraPool.Checkout();
            if (pooledBgra == nint.Zero)
                return new DecodedFrame(width, height, timestamp, epoch, _deviceGeneration, nv12Data, ReturnPooledNv12);

            var bgraSize = width * height * 4;
            var bgra = ArrayPool<byte>.Shared.Rent(bgraSize);
            try
            {
                Nv12ToBgra.Convert(nv12Data, width, height, bgra);
                // BGRA rows are 4 bytes per pixel.
                UpdateSubresource(_d3d11Context, pooledBgra, bgra, (uint)(width * 4));
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(bgra);
            }

            // BGRA GPU path with no NV12 component.
            var decoded = new DecodedFrame(
                nint.Zero, pooledBgra,
                width, height, timestamp, epoch, _deviceGeneration,
                returnNv12: null, returnBgra: _bgraPool.Return);
            // Ownership has moved into the frame, so the catch must not return this texture.
            pooledBgra = nint.Zero;
            return decoded;
        }
        catch (Exception ex)
        {
            if (pooledBgra != nint.Zero) _bgraPool?.Return(pooledBgra);
            var occurrences = LogThrottle.Gate("decode_fail_sw_upload", 60);
            if (occurrences is not null)
                Log.Video.Error(
                    $"decode_fail reason=sw_bgra_upload {LogErrorFields.Fields(ex)} " +
                    $"occurrences={occurrences}");

            // Fall back to carrying the NV12 data in system memory.
            return new DecodedFrame(width, height, timestamp, epoch, _deviceGeneration, nv12Data, ReturnPooledNv12);
        }
    }

    /// <summary>
    /// Rebuilds both pools together when either is missing, disposed or the wrong size, so NV12 and
    /// BGRA textures always match the decode resolution.
    /// </summary>
    private void EnsureTexturePoolsCreated(int width, int height)
    {
        if (_nv12Pool is not null && !_nv12Pool.IsDisposed &&
            _nv12Pool.Width == width && _nv12Pool.Height == height &&
            _bgraPool is not null && !_bgraPool.IsDisposed &&
            _bgraPool.Width == width && _bgraPool.Height == height)
        {
            return;
        }

        var replacementNv12 = new DxgiTexturePool(_d3d11Device, width, height,
            DxgiTexturePool.FormatNv12, shared: false);
        // Only the BGRA pool is created shared, since those textures are what leave the decoder.
        DxgiTexturePool replacementBgra;
        try
        {
            replacementBgra = new DxgiTexturePool(_d3d11Device, width, height,
                DxgiTexturePool.FormatB8G8R8A8Unorm, shared: true);
        }
        catch
        {
            // Disposes the new NV12 pool if the BGRA pool cannot be built, so nothing leaks and
            // the old pools stay in place.
            replacementNv12.Dispose();
            throw;
        }

        var oldNv12 = _nv12Pool;
        var oldBgra = _bgraPool;
        _nv12Pool = replacementNv12;
        _bgraPool = replacementBgra;
        // Old pools are disposed only after both replacements are installed.
        oldNv12?.Dispose();
        oldBgra?.Dispose();
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopySubresourceRegionDelegate(
        nint pThis, nint pDstResource, uint DstSubresource,
        uint DstX, uint DstY, uint DstZ,
        nint pSrcResource, uint SrcSubresource, nint pSrcBox);

    /// <summary>
    /// Calls CopySubresourceRegion directly through the context's COM vtable; the delegate built
    /// for each function pointer is cached.
    /// </summary>
    private static void CopySubresourceRegion(
        nint context, nint dst, uint dstSubresource, uint dstX, uint dstY, uint dstZ,
        nint src, uint srcSubresource, nint srcBox)
    {
        // ID3D11DeviceContext vtable: slot 46
        var vtable = Marshal.ReadIntPtr(context);
        var fn = Marshal.ReadIntPtr(vtable, 46 * nint.Size);
        var del = VtableDelegateCache<CopySubresourceRegionDelegate>.For(fn);
        del(context, dst, dstSubresource, dstX, dstY, dstZ, src, srcSubresource, srcBox);
    }

    private static unsafe string FfmpegError(int error)
    {
        const int bufferSize = 256;
        // The message is written into stack memory and copied into a managed string before
        // returning.
        var buffer = stackalloc byte[bufferSize];
        ffmpeg.av_strerror(error, buffer, bufferSize);
        return Marshal.PtrToStringAnsi((nint)buffer) ?? $"error {error}";
    }

    // ----------------------------------------------------------------- flush

    public unsafe void Flush()
    {
        if (_codecCtx != null)
        {
            // A null packet puts the decoder into draining mode so frames it still holds are
            // returned.
            ffmpeg.avcodec_send_packet(_codecCtx, null); // flush decoder
            // Frames still held by the decoder are emitted through OnFrameDecoded before the
            // reset.
            DrainFrames();
            // Leaves draining mode so the decoder accepts packets again.
            ffmpeg.avcodec_flush_buffers(_codecCtx);
        }
        // After a flush, decoding waits for a fresh VPS/SPS/PPS set.
        _vps = _sps = _pps = null;
        _parameterSetsReady = false;
        _frameTimestamp = 0;
        // The next packet restarts the clock, and with _frameTimestamp at 0 its pts becomes 1000
        // again.
        _ptsClock.Reset();
        Log.Video.Notice("decoder_reset kind=ffmpeg");
    }

    // -------------------------------------------------------------- dispose 

    public unsafe void Dispose()
    {
        // GPU objects go first, then the frames and packet, then the codec context, which holds
        // its own reference to the hardware device context that is released last.
        _videoProcessor?.Dispose();
        _videoProcessor = null;

        _nv12Pool?.Dispose();
        _nv12Pool = null;

        _bgraPool?.Dispose();
        _bgraPool = null;

        if (_swsCtx != null)
        {
            ffmpeg.sws_freeContext(_swsCtx);
            _swsCtx = null;
        }

        if (_hwFrame != null)
        {
            var frame = _hwFrame;
            // The free calls take the address of a local copy, which they null; the field is
            // cleared separately.
            ffmpeg.av_frame_free(&frame);
            _hwFrame = null;
        }

        if (_swFrame != null)
        {
            var frame = _swFrame;
            ffmpeg.av_frame_free(&frame);
            _swFrame = null;
        }

        if (_packet != null)
        {
            var pkt = _packet;
            ffmpeg.av_packet_free(&pkt);
            _packet = null;
        }

        if (_codecCtx != null)
        {
            var ctx = _codecCtx;
            ffmpeg.avcodec_free_context(&ctx);
            _codecCtx = null;
        }

        if (_hwDeviceCtx != null)
        {
            var hw = _hwDeviceCtx;
            ffmpeg.av_buffer_unref(&hw);
            _hwDeviceCtx = null;
        }

        // Note: d3d11Device and d3d11Context are NOT released here —
        // they are owned by the caller.

        _initialized = false;
    }
}
