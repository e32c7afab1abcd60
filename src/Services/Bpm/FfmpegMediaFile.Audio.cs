using FFmpeg.AutoGen;

namespace StreamMixDisplay.Services.Bpm;

/// <summary>Opening and closing the demuxer on the managed stream, and the audio path for BPM analysis.</summary>
internal sealed unsafe partial class FfmpegMediaFile
{
    private bool _opened;
    private bool _disposed;

    /// <summary>Custom AVIO on the stream's read and seek callbacks, then the format context, opened and probed.</summary>
    private void OpenFormat()
    {
        var buffer = (byte*)ffmpeg.av_malloc(AvIoBufferSize);
        if (buffer == null) throw new OutOfMemoryException();
        _io = ffmpeg.avio_alloc_context(buffer, AvIoBufferSize, 0, null, _readCallback, null, _seekCallback);
        if (_io == null) { ffmpeg.av_free(buffer); throw new OutOfMemoryException(); }
        _format = ffmpeg.avformat_alloc_context();
        if (_format == null) throw new OutOfMemoryException();
        _format->pb = _io;
        // Custom I/O: closing the input leaves the AVIO context to Dispose.
        _format->flags |= ffmpeg.AVFMT_FLAG_CUSTOM_IO;
        var format = _format;
        var result = ffmpeg.avformat_open_input(&format, null, null, null);
        // On failure avformat_open_input frees the context it was given and nulls the pointer.
        _format = format;
        Check(result, "open_input");
        _opened = true;
        Check(ffmpeg.avformat_find_stream_info(_format, null), "find_stream_info");
    }

    /// <summary>Up to maxSeconds of the best audio stream, downmixed to mono float at sampleRate; null when there is no audio stream.</summary>
    public float[]? ReadMonoPcm(double maxSeconds, int sampleRate, CancellationToken ct)
    {
        AVCodec* codec = null;
        var index = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0);
        if (index < 0 || codec == null) return null;
        var stream = _format->streams[index];
        var codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (codecCtx == null) throw new OutOfMemoryException();
        var packet = ffmpeg.av_packet_alloc();
        var frame = ffmpeg.av_frame_alloc();
        SwrContext* swr = null;
        try
        {
            if (packet == null || frame == null) throw new OutOfMemoryException();
            Check(ffmpeg.avcodec_parameters_to_context(codecCtx, stream->codecpar), "audio_parameters");
            Check(ffmpeg.avcodec_open2(codecCtx, codec, null), "audio_open");
            var samples = new float[(int)Math.Min(int.MaxValue / 2, Math.Ceiling(Math.Max(0, maxSeconds) * sampleRate))];
            var convertBuffer = Array.Empty<float>();
            var count = 0;
            while (count < samples.Length)
            {
                ct.ThrowIfCancellationRequested();
                var read = ffmpeg.av_read_frame(_format, packet);
                if (read == ffmpeg.AVERROR_EOF) break;
                Check(read, "read_frame");
                if (packet->stream_index != index) { ffmpeg.av_packet_unref(packet); continue; }
                read = ffmpeg.avcodec_send_packet(codecCtx, packet);
                ffmpeg.av_packet_unref(packet);
                // As for thumbnails: a rejected packet is skipped unless an I/O error caused it.
                if (read < 0 && read != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    if (_ioError is null) continue;
                    Check(read, "audio_send_packet");
                }
                count = DrainAudio(codecCtx, frame, ref swr, samples, count, sampleRate, ref convertBuffer, ct);
            }
            if (count < samples.Length)
            {
                // End of stream: a null packet drains the frames the decoder still holds.
                ffmpeg.avcodec_send_packet(codecCtx, null);
                count = DrainAudio(codecCtx, frame, ref swr, samples, count, sampleRate, ref convertBuffer, ct);
            }
            Array.Resize(ref samples, count);
            return samples;
        }
        finally
        {
            if (swr != null) ffmpeg.swr_free(&swr);
            if (frame != null) ffmpeg.av_frame_free(&frame);
            if (packet != null) ffmpeg.av_packet_free(&packet);
            ffmpeg.avcodec_free_context(&codecCtx);
        }
    }

    /// <summary>A resampler from the frame's layout, format and rate to mono packed float at sampleRate.</summary>
    private SwrContext* CreateResampler(AVFrame* frame, int sampleRate)
    {
        AVChannelLayout outLayout, inLayout;
        ffmpeg.av_channel_layout_default(&outLayout, 1);
        // A stream without a channel order gets the default layout for its channel count.
        if (frame->ch_layout.order == AVChannelOrder.AV_CHANNEL_ORDER_UNSPEC)
            ffmpeg.av_channel_layout_default(&inLayout, Math.Max(1, frame->ch_layout.nb_channels));
        else
            Check(ffmpeg.av_channel_layout_copy(&inLayout, &frame->ch_layout), "audio_layout");
        SwrContext* swr = null;
        try
        {
            Check(ffmpeg.swr_alloc_set_opts2(&swr, &outLayout, AVSampleFormat.AV_SAMPLE_FMT_FLT, sampleRate,
                &inLayout, (AVSampleFormat)frame->format, frame->sample_rate, 0, null), "audio_resampler");
            Check(ffmpeg.swr_init(swr), "audio_resampler_init");
            return swr;
        }
        catch
        {
            if (swr != null) ffmpeg.swr_free(&swr);
            throw;
        }
        finally
        {
            ffmpeg.av_channel_layout_uninit(&inLayout);
        }
    }

    /// <summary>Releases the demuxer, the AVIO context and its buffer, and the file; safe on a half-opened file and when repeated.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_format != null)
        {
            var format = _format;
            if (_opened) ffmpeg.avformat_close_input(&format);
            else ffmpeg.avformat_free_context(format);
            _format = null;
        }
        if (_io != null)
        {
            // The buffer may have been replaced by AVIO since allocation, so it is freed through the context.
            var io = _io;
            ffmpeg.av_freep(&io->buffer);
            ffmpeg.avio_context_free(&io);
            _io = null;
        }
        _file.Dispose();
    }
}
