/*
 * Decodes an HEVC stream with a Media Foundation decoder transform and raises each decoded picture
 * as a DecodedFrame. Initialize starts Media Foundation, activates the first enumerated HEVC
 * decoder (with the given D3D11 device, then without it if that attempt throws) and sets HEVC
 * input and NV12 output. SubmitNalUnit caches VPS, SPS and PPS. Once all three have been seen, it
 * converts each unit to Annex B, stamps it with a strictly increasing synthetic timestamp, records
 * the caller's epoch under that timestamp, and pulls every ready output. Each output picture goes
 * through either the GPU path (copy into a pooled NV12 texture, convert to a pooled BGRA texture)
 * or the software path (copy NV12 bytes, convert on the CPU, upload to a pooled BGRA texture when
 * a device exists). Flush clears cached parameter sets, timestamps and the epoch map, and Dispose
 * releases everything and shuts Media Foundation down.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Decode;

public partial class MfH265Decoder : IVideoDecoder
{
    /// <summary>
    /// Null before Initialize and after Dispose; SubmitNalUnit and DrainOutput do nothing while it
    /// is null.
    /// </summary>
    private IMFTransform? _decoder;
    /// <summary>
    /// Set last in Initialize, so SubmitNalUnit ignores input until the decoder, device handles and
    /// video processor are in place.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Pairs the MFStartup call in Initialize with the MFShutdown in Dispose, which runs only if
    /// startup succeeded.
    /// </summary>
    private bool _mfStarted;
    /// <summary>
    /// True only when the first CreateDecoder call, made with the caller's device, returned without
    /// throwing; the GPU output path also needs _gpuPipelineAvailable.
    /// </summary>
    private bool _hardwareAccelerated;
    /// <summary>
    /// Timestamp, in 100-nanosecond units, of the last sample submitted; each new timestamp is this
    /// value plus at least MinPtsStepHns.
    /// </summary>
    private long _frameTimestamp;
    /// <summary>
    /// Started by the first submission after construction or Flush; its elapsed time is the target
    /// for the next sample timestamp.
    /// </summary>
    private readonly Stopwatch _ptsClock = new();
    /// <summary>
    /// Smallest timestamp step, 1000 units of 100 ns (0.1 ms), which keeps submitted timestamps
    /// strictly increasing and so unique as dictionary keys.
    /// </summary>
    private const long MinPtsStepHns = 1000;
    /// <summary>
    /// Cap on pending timestamp-to-epoch entries; beyond it RememberEpoch drops the entry with the
    /// smallest timestamp.
    /// </summary>
    private const int MaxEpochMapEntries = 64;
    /// <summary>
    /// Maps each submitted sample timestamp to the epoch passed with it, so an output sample
    /// carrying that timestamp can report the same epoch.
    /// </summary>
    private readonly Dictionary<long, ulong> _epochByPts = new();
    /// <summary>
    /// Latest parameter sets reported by HevcNalScanner; here they only decide readiness, and Flush
    /// clears them.
    /// </summary>
    private byte[]? _vps;
    private byte[]? _sps;
    private byte[]? _pps;
    /// <summary>
    /// Becomes true once all three parameter sets have been seen and stays true until Flush; before
    /// that, submitted units are dropped.
    /// </summary>
    private bool _parameterSetsReady;
    /// <summary>
    /// Frame size from the decoder's current output type; zero until the first successful query, in
    /// which case ProcessOutputSample uses 1920x1080.
    /// </summary>
    private int _width;
    private int _height;
    /// <summary>
    /// Raw reference from MFCreateDXGIDeviceManager, released in Dispose; stays zero when no device
    /// was given.
    /// </summary>
    private IntPtr _dxgiDeviceManager;
    /// <summary>
    /// Token returned with the manager; ResetDevice requires it to bind a device.
    /// </summary>
    private uint _resetToken;
    /// <summary>
    /// False until the frame size has been read from the output type; Flush and a stream format
    /// change reset it so the next output sample reads the size again.
    /// </summary>
    private bool _resolutionQueried;

    /// <summary>
    /// Device and immediate context captured at Initialize; the context is the target of the raw
    /// vtable calls that copy and upload textures.
    /// </summary>
    private IntPtr _d3d11Device;
    private IntPtr _d3d11Context;
    /// <summary>
    /// Captured at Initialize and stamped on every frame this decoder produces.
    /// </summary>
    private long _deviceGeneration;
    /// <summary>
    /// Converts NV12 textures to BGRA on the GPU; replaced when NeedsResize reports a different
    /// size.
    /// </summary>
    private D3D11VideoProcessor? _videoProcessor;
    /// <summary>
    /// Pools for the per-frame NV12 copy and BGRA result; a frame holds one texture from each and
    /// gives it back through the pool's Return delegate.
    /// </summary>
    private DxgiTexturePool? _nv12Pool;
    private DxgiTexturePool? _bgraPool;
    /// <summary>
    /// Set in Initialize when both device and context exist; cleared for the decoder's lifetime if
    /// an output buffer has no DXGI interface.
    /// </summary>
    private bool _gpuPipelineAvailable;

    #region GUIDs

    /// <summary>
    /// Attribute keys used on media types: major type and subtype to negotiate formats, frame size
    /// to read the decoded resolution.
    /// </summary>
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");

    /// <summary>
    /// Major type and subtypes that describe the HEVC input and the NV12 output.
    /// </summary>
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_HEVC = new("43564548-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71");

    /// <summary>
    /// Sample attribute set to 1 for IDR units and 0 for all others.
    /// </summary>
    private static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

    /// <summary>
    /// Category passed to MFTEnumEx to list decoder transforms.
    /// </summary>
    private static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    private static readonly Guid MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING = new("f81da2c5-b89a-4f8a-ae35-0d11a5c5b2e3");
    private static readonly Guid CODECAPI_AVDecVideoAcceleration_H264 = new("f7db8a2f-4f48-4ee8-ae31-8b6ebef9bf1c");

    private static readonly Guid IID_IMFDXGIBuffer = new("e7174cfa-1c9e-48b1-8866-626226bfc258");
    /// <summary>
    /// Interface ID requested from an output buffer's GetResource to get the decoded texture.
    /// </summary>
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    #endregion

    /// <summary>
    /// Must succeed before any other Media Foundation call here; Dispose calls MFShutdown only when
    /// it did.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static extern int MFStartup(uint version, uint flags = 0);

    [DllImport("mfplat.dll", EntryPoint = "MFShutdown")]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
    private static extern int MFCreateMediaType(out IMFMediaType mediaType);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateSample")]
    private static extern int MFCreateSample(out IMFSample sample);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateMemoryBuffer")]
    private static extern int MFCreateMemoryBuffer(uint cbMaxLength, out IMFMediaBuffer buffer);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateDXGIDeviceManager")]
    private static extern int MFCreateDXGIDeviceManager(out uint resetToken, out IntPtr ppDeviceManager);

    /// <summary>
    /// Returns a CoTaskMem-allocated array of activation pointers, which CreateDecoder frees with
    /// CoTaskMemFree after releasing each entry.
    /// </summary>
    [DllImport("mfplat.dll", EntryPoint = "MFTEnumEx", ExactSpelling = true)]
    private static extern int MFTEnumEx(
        Guid category,
        uint flags,
        IntPtr pInputType,
        IntPtr pOutputType,
        out IntPtr pppMFTActivate,
        out uint pnumMFTActivate);

    [DllImport("ole32.dll", EntryPoint = "CoTaskMemFree")]
    private static extern void CoTaskMemFree(IntPtr pv);

    /// <summary>
    /// Raised synchronously during SubmitNalUnit's drain for every decoded frame; with no handler
    /// attached, the frame is disposed at once so its pooled textures go back.
    /// </summary>
    public event Action<DecodedFrame>? OnFrameDecoded;

    /// <summary>
    /// Throws if MFStartup fails or if no HEVC decoder can be created even without the device;
    /// otherwise leaves the decoder ready for SubmitNalUnit.
    /// </summary>
    public void Initialize(IntPtr d3d11Device)
    {
        // A negative HRESULT stops initialization before anything else is created.
        int hr = MFStartup(0x00020070u);
        if (hr < 0)
            throw new InvalidOperationException($"MFStartup failed: 0x{hr:X8}");
        _mfStarted = true;

        _d3d11Device = d3d11Device;
        // The context comes from D3D11DeviceManager, not from the device argument, so both must be
        // nonzero before the GPU output pipeline is enabled.
        _d3d11Context = D3D11DeviceManager.Context;
        _deviceGeneration = D3D11DeviceManager.Generation;

        InitializeDecoder(d3d11Device);

        // Without both handles the GPU path stays off and CreateSoftwareDecodedFrame returns
        // CPU-only frames.
        if (_d3d11Device != IntPtr.Zero && _d3d11Context != IntPtr.Zero)
        {
            _videoProcessor = new D3D11VideoProcessor();
            _gpuPipelineAvailable = true;
        }

        _initialized = true;
        Log.Video.Notice($"decoder_create kind=mf hw={_hardwareAccelerated} gpu={_gpuPipelineAvailable}");
    }

    /// <summary>
    /// Tries the given device first; if anything in CreateDecoder throws, it retries with
    /// IntPtr.Zero, which skips the device manager setup. A throw from the second attempt
    /// propagates out of Initialize.
    /// </summary>
    private void InitializeDecoder(IntPtr d3d11Device)
    {
        try
        {
            CreateDecoder(d3d11Device);
            _hardwareAccelerated = true;
        }
        catch (Exception ex)
        {
            Log.Video.Error($"decoder_create_fail kind=mf reason=hw_decode hw=false {LogErrorFields.Fields(ex)}");
            // A transform activated before the failure is released before the second one replaces it.
            if (_decoder != null)
            {
                Marshal.ReleaseComObject(_decoder);
                _decoder = null;
            }
            CreateDecoder(IntPtr.Zero);
            _hardwareAccelerated = false;
        }
    }

    /// <summary>
    /// Enumerates HEVC decoder transforms, activates the first, optionally attaches a DXGI device
    /// manager, sets HEVC input and NV12 output types, then sends the streaming notifications. The
    /// input type carries only major type and subtype, so the decoder learns the frame size from
    /// the parameter sets and reports it through the stream change handled in DrainOutput.
    /// </summary>
    private void CreateDecoder(IntPtr d3d11Device)
    {
        var inputType = new MFT_REGISTER_TYPE_INFO
        {
            guidMajorType = MFMediaType_Video,
            guidSubtype = MFVideoFormat_HEVC,
        };
        // MFTEnumEx takes the input filter by pointer, so the struct is copied to unmanaged
        // memory, which the finally frees whether or not enumeration succeeds.
        IntPtr inputPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MFT_REGISTER_TYPE_INFO>());
        Marshal.StructureToPtr(inputType, inputPtr, false);

        IntPtr activatePtr = IntPtr.Zero;
        uint activateCount = 0;
        int hr;
        try
        {
            hr = MFTEnumEx(
                MFT_CATEGORY_VIDEO_DECODER,
                0x00000001 | 0x00000040,
                inputPtr, IntPtr.Zero,
                out activatePtr, out activateCount);
        }
        finally
        {
            Marshal.FreeHGlobal(inputPtr);
        }

        // A failing HRESULT, zero matches or a null array all mean no decoder; the exception sends
        // InitializeDecoder to its retry, or leaves Initialize on the second attempt.
        if (hr < 0 || activateCount == 0 || activatePtr == IntPtr.Zero)
            throw new InvalidOperationException($"No HEVC decoder found (hr=0x{hr:X8})");

        var activates = new IMFActivate[activateCount];
        try
        {
            for (int i = 0; i < activateCount; i++)
            {
                // Entry i is the pointer stored at offset i times the pointer size in the returned
                // array.
                IntPtr itemPtr = Marshal.ReadIntPtr(activatePtr, i * IntPtr.Size);
                if (itemPtr != IntPtr.Zero)
                {
                    // GetObjectForIUnknown yields a runtime wrapper holding its own reference, so
                    // the raw reference from the array is released right away.
                    activates[i] = (IMFActivate)Marshal.GetObjectForIUnknown(itemPtr);
                    Marshal.Release(itemPtr);
                }
            }

            // Only the first entry, the one MFTEnumEx listed first, is activated.
            if (activates[0] == null)
                throw new InvalidOperationException("MFTEnumEx returned null IMFActivate at index 0");

            activates[0].ActivateObject(typeof(IMFTransform).GUID, out var o);
            _decoder = (IMFTransform)o;
        }
        finally
        {
            // Every wrapper is released and the array freed even when activation throws; the
            // activated transform is held through _decoder.
            for (int i = 0; i < activateCount; i++)
            {
                if (activates[i] != null)
                    Marshal.ReleaseComObject(activates[i]);
            }
            CoTaskMemFree(activatePtr);
        }

        // The device manager is set up only for a nonzero device; the retry from InitializeDecoder
        // passes zero and skips this block.
        if (d3d11Device != IntPtr.Zero)
        {
            try
            {
                // ResetDevice then binds the caller's device to the new manager using the token
                // returned here.
                hr = MFCreateDXGIDeviceManager(out _resetToken, out _dxgiDeviceManager);
                if (hr >= 0 && _dxgiDeviceManager != IntPtr.Zero)
                {
                    var dxgiManager = (IMFDXGIDeviceManager)Marshal.GetObjectForIUnknown(_dxgiDeviceManager);
                    try
                    {
                        dxgiManager.ResetDevice(d3d11Device, _resetToken);
                    }
                    finally
                    {
                        // Only the wrapper is released; the raw reference stays in
                        // _dxgiDeviceManager, is passed to the decoder next, and is released in
                        // Dispose.
                        Marshal.ReleaseComObject(dxgiManager);
                    }

                    const int MFT_MESSAGE_SET_D3D_MANAGER = 0x00000002;
                    // The manager pointer travels as the message parameter.
                    _decoder.ProcessMessage(MFT_MESSAGE_SET_D3D_MANAGER, (UIntPtr)(ulong)_dxgiDeviceManager);
                }
                else
                {
                    Log.Video.Error($"decoder_create_fail kind=mf reason=dxgi_device_manager os_status=0x{hr:X8}");
                }
            }
            catch (Exception ex)
            {
                // Failures in the device manager setup are logged and not rethrown, so creation
                // continues without a manager and InitializeDecoder still counts the attempt as
                // successful.
                Log.Video.Error($"decoder_create_fail kind=mf reason=dxva2_setup {LogErrorFields.Fields(ex)}");
            }
        }

        MFCreateMediaType(out var inType);
        try
        {
            inType.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Video);
            inType.SetGUID(MF_MT_SUBTYPE, MFVideoFormat_HEVC);
            // The input type is set before the output type; a stream change later replaces the
            // output type through SetNv12OutputType.
            _decoder.SetInputType(0, inType, 0);
        }
        finally
        {
            Marshal.ReleaseComObject(inType);
        }

        MFCreateMediaType(out var outType);
        try
        {
            outType.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Video);
            outType.SetGUID(MF_MT_SUBTYPE, MFVideoFormat_NV12);
            _decoder.SetOutputType(0, outType, 0);
        }
        finally
        {
            Marshal.ReleaseComObject(outType);
        }

        const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
        const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;
        // Failures of these two notifications are ignored and do not stop creation.
        try
        {
            _decoder.ProcessMessage(MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, UIntPtr.Zero);
            _decoder.ProcessMessage(MFT_MESSAGE_NOTIFY_START_OF_STREAM, UIntPtr.Zero);
        }
        catch (Exception)
        {
            // optional notifications
        }
    }

    /// <summary>
    /// Takes length-prefixed NAL data with the caller's epoch, updates the cached parameter sets,
    /// then submits and drains. Exceptions from anything below are caught and logged through
    /// LogThrottle, which is asked once per failure and logs only when it returns a count, so a bad
    /// unit never throws to the caller.
    /// </summary>
    public void SubmitNalUnit(Memory<byte> nalData, ulong epoch)
    {
        if (!_initialized || _decoder == null) return;

        try
        {
            var scan = HevcNalScanner.Scan(nalData.Span);

            // A unit carrying a parameter set replaces the cached one; units without one leave the
            // cache unchanged.
            if (scan.Vps != null) _vps = scan.Vps;
            if (scan.Sps != null) _sps = scan.Sps;
            if (scan.Pps != null) _pps = scan.Pps;
            if (_vps != null && _sps != null && _pps != null)
                _parameterSetsReady = true;

            // Units arriving before all three sets are cached are discarded, not queued; the unit
            // that completes the set is the first one submitted.
            if (!_parameterSetsReady) return;

            SubmitToDecoder(nalData, scan.IsIdr, epoch);
            // Draining after every submission delivers any ready frames on this call and on this
            // thread.
            DrainOutput();
        }
        catch (Exception ex)
        {
            long? occurrences = LogThrottle.Gate("decode_fail_mf_submit");
            if (occurrences != null)
                Log.Video.Error($"decode_fail reason=submit {LogErrorFields.Fields(ex)} occurrences={occurrences}");
        }
    }

    /// <summary>
    /// Wraps one converted unit in a sample with timestamp, duration and clean-point flag, records
    /// its epoch, and feeds it to the decoder, retrying once after a drain.
    /// </summary>
    private unsafe void SubmitToDecoder(Memory<byte> nalData, bool isIdr, ulong epoch)
    {
        if (_decoder == null) return;

        (byte[] annexB, int length) = HevcNalScanner.ConvertLengthPrefixedToAnnexB(nalData.Span);
        // A conversion that yields no bytes submits nothing and leaves the timestamps untouched.
        if (length == 0) return;

        int hr = MFCreateSample(out var sample);
        if (hr < 0) return;

        IMFMediaBuffer? buffer = null;
        try
        {
            // The buffer is sized exactly to the Annex B length, and SetCurrentLength after the
            // copy marks all of it as valid data.
            hr = MFCreateMemoryBuffer((uint)length, out buffer);
            if (hr < 0) return;

            buffer.Lock(out var destBuffer, out _, out _);
            try
            {
                new ReadOnlySpan<byte>(annexB, 0, length).CopyTo(
                    new Span<byte>(destBuffer.ToPointer(), length));
            }
            finally
            {
                buffer.Unlock();
            }

            buffer.SetCurrentLength((uint)length);

            long currentNow;
            // On the first submission after construction or Flush, the clock starts and the target
            // time is 0.
            if (!_ptsClock.IsRunning)
            {
                _ptsClock.Start();
                currentNow = 0;
            }
            else
            {
                long freq = Stopwatch.Frequency;
                long ticks = _ptsClock.ElapsedTicks;
                // Converts stopwatch ticks to 100-ns units, scaling whole seconds and the
                // remainder separately so ticks is never multiplied by 10,000,000 directly. With a
                // frequency of 3,000,000 and 4,500,000 ticks: 1 * 10,000,000 + 1,500,000 *
                // 10,000,000 / 3,000,000 = 15,000,000, or 1.5 s.
                currentNow = (ticks / freq) * 10_000_000L + (ticks % freq) * 10_000_000L / freq;
            }

            // Duration is the wall time since the previous timestamp, raised to at least
            // MinPtsStepHns. First sample: target 0, previous 0, so duration 1000 and timestamp
            // 1000. A sample at target 15,000,000 then gets duration 14,999,000 and timestamp
            // 15,000,000, and one in the same tick gets 15,001,000.
            long duration = currentNow - _frameTimestamp;
            if (duration < MinPtsStepHns)
                duration = MinPtsStepHns;
            long submittedTimestamp = _frameTimestamp + duration;

            // AddBuffer makes the sample hold the buffer, so releasing the local buffer reference
            // in the finally leaves the data with the sample.
            sample.AddBuffer(buffer);
            sample.SetSampleTime(submittedTimestamp);
            sample.SetSampleDuration(duration);
            sample.SetUINT32(MFSampleExtension_CleanPoint, isIdr ? 1u : 0u);

            _frameTimestamp = submittedTimestamp;
            // The epoch is recorded before ProcessInput, so output drained during the retry below
            // can already find it.
            RememberEpoch(submittedTimestamp, epoch);

            hr = _decoder.ProcessInput(0, sample, 0);
            // On this status, pending output is drained and the same sample is offered once more.
            // A second failure is logged, and the unit is not submitted while its epoch stays in
            // the map.
            if (hr == unchecked((int)0xC00D36B5))
            {
                DrainOutput();
                hr = _decoder.ProcessInput(0, sample, 0);
            }
            if (hr < 0)
            {
                long? occurrences = LogThrottle.Gate("decode_fail_mf_process_input");
                if (occurrences != null)
                    Log.Video.Error($"decode_fail reason=process_input os_status=0x{hr:X8} occurrences={occurrences}");
            }
        }
        finally
        {
            // Both local references are released on every exit, including the early returns above.
            if (buffer != null)
                Marshal.ReleaseComObject(buffer);
            Marshal.ReleaseComObject(sample);
        }
    }

    /// <summary>
    /// Pulls output samples until ProcessOutput returns a failure other than a stream change; each
    /// returned sample goes through ProcessOutputSample and is released. Exceptions from the
    /// interop calls propagate to SubmitNalUnit's handler.
    /// </summary>
    private void DrainOutput()
    {
        if (_decoder == null) return;

        while (true)
        {
            // The array is fresh on each pass, so pSample starts null. A transform that neither
            // provides nor can provide output samples (the software decoder) gets one allocated
            // here at the size it asks for; a null sample after a success return is skipped.
            var outputBuffers = new MFT_OUTPUT_DATA_BUFFER[1];
            outputBuffers[0].dwStreamID = 0;
            // Stream info is read on each pass, so after a stream change the flags and buffer size
            // of the new output type are used.
            _decoder.GetOutputStreamInfo(0, out var streamInfo);
            if ((streamInfo.dwFlags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) == 0)
                outputBuffers[0].pSample = CreateOutputSample(streamInfo.cbSize);

            // ProcessOutput returns its HRESULT instead of throwing because it is declared with
            // PreserveSig.
            int hr = _decoder.ProcessOutput(0, 1, outputBuffers, out _);
            // A sample allocated here and left unfilled is released before leaving or renegotiating.
            if (hr < 0 && outputBuffers[0].pSample != null)
                Marshal.ReleaseComObject(outputBuffers[0].pSample);

            // 0xC00D6D61 (MF_E_TRANSFORM_STREAM_CHANGE) means the decoder found the stream's
            // format in the parameter sets. The output type is set again from the types it now
            // offers, and the frame size is read again from the first sample that follows.
            if (hr == unchecked((int)0xC00D6D61))
            {
                // SetNv12OutputType throws if no NV12 type is offered, which ends the drain
                // through SubmitNalUnit's handler.
                SetNv12OutputType();
                _resolutionQueried = false;
                continue;
            }

            // This status and every other failure below both end the loop; only the stream change
            // above continues it.
            if (hr == unchecked((int)0xC00D6D72))
                break;

            if (hr < 0)
                break;

            // On success the sample is either the decoder's own or the one allocated above; either
            // way this loop holds a reference and releases it after processing.
            var sample = outputBuffers[0].pSample;
            if (sample != null)
            {
                // The frame size is read from the first output sample, and is read again after
                // Flush or a stream format change.
                if (!_resolutionQueried)
                {
                    IMFMediaType? outType = null;
                    try
                    {
                        _decoder.GetOutputCurrentType(0, out outType);
                        // The frame size packs width in the high 32 bits and height in the low 32;
                        // 0x0000078000000438 gives 1920 wide and 1080 high.
                        outType.GetUINT64(MF_MT_FRAME_SIZE, out ulong size);
                        _width = (int)(size >> 32);
                        _height = (int)(size & 0xFFFFFFFF);
                        _resolutionQueried = true;
                        Log.Video.Notice($"decoder_resolution kind=mf res={_width}x{_height}");
                    }
                    catch (Exception ex)
                    {
                        // After a failed query, _resolutionQueried stays false, so the next sample
                        // tries again while this one uses the last known size or the 1920x1080
                        // fallback.
                        Log.Video.Error($"decode_fail reason=resolution_query {LogErrorFields.Fields(ex)}");
                    }
                    finally
                    {
                        if (outType != null)
                            Marshal.ReleaseComObject(outType);
                    }
                }

                try
                {
                    // The GPU path copies the decoder's texture into a pooled one and the software
                    // path copies the bytes, so the frame no longer needs this sample when it is
                    // released.
                    ProcessOutputSample(sample);
                }
                finally
                {
                    Marshal.ReleaseComObject(sample);
                }
            }
        }
    }

    /// <summary>
    /// Output stream flags; when neither is set, the caller must supply the output sample, which
    /// DrainOutput allocates with CreateOutputSample.
    /// </summary>
    private const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
    private const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x200;

    /// <summary>
    /// Builds an empty sample holding one memory buffer of the requested size. Failing HRESULTs
    /// become exceptions, and on failure the half-built sample is released. The local buffer
    /// reference is always released, since the sample holds its own.
    /// </summary>
    private static IMFSample CreateOutputSample(uint size)
    {
        Marshal.ThrowExceptionForHR(MFCreateSample(out var sample));
        IMFMediaBuffer? buffer = null;
        try
        {
            Marshal.ThrowExceptionForHR(MFCreateMemoryBuffer(size, out buffer));
            sample.AddBuffer(buffer);
            return sample;
        }
        catch
        {
            Marshal.ReleaseComObject(sample);
            throw;
        }
        finally
        {
            if (buffer != null)
                Marshal.ReleaseComObject(buffer);
        }
    }

    // Picks the first NV12 type that the decoder offers for its output stream.
    private void SetNv12OutputType()
    {
        // Indices are tried from 0 upward; GetOutputAvailableType throws once the index passes the
        // last type, so the loop ends either by setting an NV12 type or with that exception. Each
        // type is released after the check, including the one just set.
        for (uint i = 0; ; i++)
        {
            _decoder!.GetOutputAvailableType(0, i, out var type);
            try
            {
                type.GetGUID(MF_MT_SUBTYPE, out var subtype);
                if (subtype == MFVideoFormat_NV12)
                {
                    _decoder.SetOutputType(0, type, 0);
                    return;
                }
            }
            finally
            {
                Marshal.ReleaseComObject(type);
            }
        }
    }

    /// <summary>
    /// Records the epoch for a timestamp; above 64 entries, the entry with the smallest timestamp
    /// is removed. Because timestamps only rise until Flush, that is the earliest submission still
    /// pending. Example: inserting a 65th entry gives a count of 65, so the smallest key goes and
    /// 64 remain.
    /// </summary>
    private void RememberEpoch(long pts, ulong epoch)
    {
        _epochByPts[pts] = epoch;
        if (_epochByPts.Count <= MaxEpochMapEntries) return;

        long oldest = long.MaxValue;
        foreach (long key in _epochByPts.Keys)
            if (key < oldest) oldest = key;
        _epochByPts.Remove(oldest);
    }

    /// <summary>
    /// Looks up the epoch for an output timestamp, returning 0 with a throttled log when it is
    /// missing. Then it removes that entry and every entry with a smaller or equal timestamp.
    /// Example: with entries 1000, 2000 and 3000, output 2000 returns its epoch and leaves only
    /// 3000; an output later stamped 1000 then finds nothing and gets epoch 0.
    /// </summary>
    private ulong EpochForOutput(long timestamp)
    {
        if (!_epochByPts.TryGetValue(timestamp, out ulong epoch))
        {
            epoch = 0;
            long? occurrences = LogThrottle.Gate("decode_fail_mf_epoch_lookup");
            if (occurrences != null)
                Log.Video.Error($"decode_fail reason=epoch_lookup occurrences={occurrences}");
        }

        if (_epochByPts.Count > 0)
        {
            List<long>? stale = null;
            foreach (long key in _epochByPts.Keys)
            {
                if (key <= timestamp)
                    (stale ??= new List<long>()).Add(key);
            }
            if (stale != null)
                foreach (long key in stale)
                    _epochByPts.Remove(key);
        }

        return epoch;
    }

    /// <summary>
    /// Uses the GPU path only when both flags are set. A null result from it sends the same sample
    /// down the software path. Any exception is logged through LogThrottle and the frame is
    /// dropped.
    /// </summary>
    private void ProcessOutputSample(IMFSample sample)
    {
        try
        {
            sample.GetSampleTime(out long sampleTime);
            ulong epoch = EpochForOutput(sampleTime);
            // Until the first successful resolution query, the size falls back to 1920x1080.
            int w = _width > 0 ? _width : 1920;
            int h = _height > 0 ? _height : 1080;

            if (_gpuPipelineAvailable && _hardwareAccelerated)
            {
                var gpuFrame = TryProcessGpuPath(sample, sampleTime, w, h, epoch);
                if (gpuFrame != null)
                {
                    if (OnFrameDecoded == null)
                        gpuFrame.Dispose();
                    else
                        OnFrameDecoded(gpuFrame);
                    return;
                }
            }

            ProcessSoftwarePath(sample, sampleTime, w, h, epoch);
        }
        catch (Exception ex)
        {
            long? occurrences = LogThrottle.Gate("decode_fail_mf_output");
            if (occurrences != null)
                Log.Video.Error($"decode_fail reason=process_output {LogErrorFields.Fields(ex)} occurrences={occurrences}");
        }
    }

    /// <summary>
    /// Turns one hardware output sample into a frame owning pooled NV12 and BGRA textures, or
    /// returns null so the caller falls back to the software path. It returns null when the buffer
    /// lacks the DXGI interface, when the texture is null, when a pool is empty, or on any
    /// exception. In each case every pooled texture still held here is returned first.
    /// </summary>
    private DecodedFrame? TryProcessGpuPath(IMFSample sample, long timestamp, int width, int height, ulong epoch)
    {
        IMFMediaBuffer? buffer = null;
        IntPtr pooledNv12Ptr = IntPtr.Zero;
        IntPtr pooledBgraPtr = IntPtr.Zero;

        try
        {
            sample.GetBufferByIndex(0, out buffer);

            IMFDXGIBuffer? dxgiBuffer;
            try
            {
                // The cast queries the buffer for IMFDXGIBuffer. A buffer without it has no
                // texture to copy, so the GPU path is turned off and this and later samples use
                // the software path.
                dxgiBuffer = (IMFDXGIBuffer)buffer;
            }
            catch (InvalidCastException)
            {
                _gpuPipelineAvailable = false;
                Log.Video.Error($"decode_fail reason=dxgi_buffer_qi hw=false");
                return null;
            }

            // GetResource returns a counted texture reference, which the inner finally releases on
            // every exit.
            dxgiBuffer.GetResource(IID_ID3D11Texture2D, out var ppvObject);
            if (ppvObject == IntPtr.Zero)
            {
                long? occurrences = LogThrottle.Gate("decode_fail_mf_null_texture");
                if (occurrences != null)
                    Log.Video.Error($"decode_fail reason=null_texture occurrences={occurrences}");
                return null;
            }

            // The decoded picture can be one slice of a texture array; this index selects it for
            // the copy.
            dxgiBuffer.GetSubresource(out uint subresourceIndex);

            try
            {
                EnsureTexturePoolsCreated(width, height);

                // An exhausted pool returns zero, and the sample then goes to the software path.
                pooledNv12Ptr = _nv12Pool!.Checkout();
                if (pooledNv12Ptr == IntPtr.Zero)
                    return null;

                // Copies the whole source subresource (null box) to the origin of subresource 0 in
                // the pooled texture, so the decoder's texture can be released along with the
                // sample.
                CopySubresourceRegion(_d3d11Context, pooledNv12Ptr, 0, 0, 0, 0, ppvObject, subresourceIndex, IntPtr.Zero);

                // The processor is rebuilt for a new size before conversion.
                if (_videoProcessor!.NeedsResize(width, height))
                {
                    _videoProcessor.Dispose();
                    _videoProcessor = new D3D11VideoProcessor();
                    _videoProcessor.Initialize(_d3d11Device, _d3d11Context, width, height);
                }

                pooledBgraPtr = _bgraPool!.Checkout();
                if (pooledBgraPtr == IntPtr.Zero)
                {
                    // The NV12 texture checked out above goes back before returning null, since no
                    // frame will own it.
                    _nv12Pool!.Return(pooledNv12Ptr);
                    pooledNv12Ptr = IntPtr.Zero;
                    return null;
                }

                _videoProcessor.Convert(pooledNv12Ptr, pooledBgraPtr);

                // The frame takes ownership of both textures and returns them through the pools'
                // Return delegates; zeroing the locals keeps the catch below from returning them a
                // second time.
                var frame = new DecodedFrame(pooledNv12Ptr, pooledBgraPtr, width, height, timestamp, epoch, _deviceGeneration,
                    _nv12Pool.Return, _bgraPool.Return);
                pooledNv12Ptr = IntPtr.Zero;
                pooledBgraPtr = IntPtr.Zero;
                return frame;
            }
            finally
            {
                if (ppvObject != IntPtr.Zero)
                    Marshal.Release(ppvObject);
            }
        }
        catch (Exception ex)
        {
            // Textures still held locally when a failure occurs go back to the pools that issued
            // them.
            if (pooledNv12Ptr != IntPtr.Zero)
                _nv12Pool?.Return(pooledNv12Ptr);
            if (pooledBgraPtr != IntPtr.Zero)
                _bgraPool?.Return(pooledBgraPtr);

            long? occurrences = LogThrottle.Gate("decode_fail_mf_gpu_path");
            if (occurrences != null)
                Log.Video.Error($"decode_fail reason=gpu_path {LogErrorFields.Fields(ex)} occurrences={occurrences}");
            return null;
        }
        finally
        {
            if (buffer != null)
                Marshal.ReleaseComObject(buffer);
        }
    }

    /// <summary>
    /// Keeps both pools when both are live and match the size; otherwise builds a new pair. If the
    /// BGRA pool cannot be made, the new NV12 pool is disposed and the exception propagates with
    /// the old pools untouched. Old pools are disposed only after the fields point at the new ones.
    /// </summary>
    private void EnsureTexturePoolsCreated(int width, int height)
    {
        if (_nv12Pool != null && !_nv12Pool.IsDisposed && _nv12Pool.Width == width && _nv12Pool.Height == height &&
            _bgraPool != null && !_bgraPool.IsDisposed && _bgraPool.Width == width && _bgraPool.Height == height)
            return;

        var newNv12 = new DxgiTexturePool(_d3d11Device, width, height,
            (int)DxgiTexturePool.DXGIFormat.DXGI_FORMAT_NV12, false);
        DxgiTexturePool? newBgra;
        try
        {
            newBgra = new DxgiTexturePool(_d3d11Device, width, height,
                (int)DxgiTexturePool.DXGIFormat.DXGI_FORMAT_B8G8R8A8_UNORM, true);
        }
        catch
        {
            newNv12.Dispose();
            throw;
        }

        var oldNv12 = _nv12Pool;
        var oldBgra = _bgraPool;
        _nv12Pool = newNv12;
        _bgraPool = newBgra;
        oldNv12?.Dispose();
        oldBgra?.Dispose();
    }

    /// <summary>
    /// Calls the context's method through its vtable: reads the function pointer at slot 46 (46
    /// times the pointer size) and invokes it with the CopySubresourceRegion signature below,
    /// passing the context as the first argument.
    /// </summary>
    private static void CopySubresourceRegion(IntPtr context, IntPtr dst, uint dstSubresource,
        uint dstX, uint dstY, uint dstZ,
        IntPtr src, uint srcSubresource, IntPtr srcBox)
    {
        nint vtable = Marshal.ReadIntPtr(context);
        int offset = 46 * IntPtr.Size;
        nint fnPtr = Marshal.ReadIntPtr(vtable + offset);
        var fn = Marshal.GetDelegateForFunctionPointer<CopySubresourceRegionDelegate>(fnPtr);
        fn(context, dst, dstSubresource, dstX, dstY, dstZ, src, srcSubresource, srcBox);
    }

    /// <summary>
    /// Signatures for the two raw context calls; the first parameter is the context itself, as a
    /// COM method receives it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UpdateSubresourceDelegate(
        IntPtr pThis,
        IntPtr pDstResource,
        uint DstSubresource,
        IntPtr pDstBox,
        IntPtr pSrcData,
        uint SrcRowPitch,
        uint SrcDepthPitch);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopySubresourceRegionDelegate(
        IntPtr pThis,
        IntPtr pDstResource,
        uint DstSubresource,
        uint DstX,
        uint DstY,
        uint DstZ,
        IntPtr pSrcResource,
        uint SrcSubresource,
        IntPtr pSrcBox);

    /// <summary>
    /// Uploads a whole CPU byte array to subresource 0 of the destination with the given row pitch.
    /// The array is pinned by fixed only for the call, and the null box means the full resource.
    /// </summary>
    private static unsafe void UpdateSubresource(IntPtr context, IntPtr dst, byte[] src, uint rowPitch)
    {
        nint vtable = Marshal.ReadIntPtr(context);
        int offset = 48 * IntPtr.Size; // UpdateSubresource vtable slot index in ID3D11DeviceContext
        nint fnPtr = Marshal.ReadIntPtr(vtable + offset);
        var fn = Marshal.GetDelegateForFunctionPointer<UpdateSubresourceDelegate>(fnPtr);
        fixed (byte* srcPtr = src)
        {
            fn(context, dst, 0, IntPtr.Zero, (IntPtr)srcPtr, rowPitch, 0);
        }
    }

    /// <summary>
    /// Works like the pair check in EnsureTexturePoolsCreated but covers only the BGRA pool, since
    /// software frames carry no NV12 texture; the NV12 pool is left as it is.
    /// </summary>
    private void EnsureBgraPoolForSoftware(int width, int height)
    {
        if (_bgraPool != null && !_bgraPool.IsDisposed && _bgraPool.Width == width && _bgraPool.Height == height)
            return;

        var newBgra = new DxgiTexturePool(
            _d3d11Device,
            width,
            height,
            (int)DxgiTexturePool.DXGIFormat.DXGI_FORMAT_B8G8R8A8_UNORM,
            true);

        var oldBgra = _bgraPool;
        _bgraPool = newBgra;
        oldBgra?.Dispose();
    }

    /// <summary>
    /// ConvertToContiguousBuffer yields a single buffer even when the sample has several. Its valid
    /// bytes are copied into a managed array so the buffer can be unlocked and released before
    /// conversion.
    /// </summary>
    private unsafe void ProcessSoftwarePath(IMFSample sample, long timestamp, int width, int height, ulong epoch)
    {
        sample.ConvertToContiguousBuffer(out var mediaBuffer);
        byte[] pixelData;
        try
        {
            mediaBuffer.Lock(out var dataPtr, out uint maxLen, out uint curLen);
            try
            {
                // Only the current length is copied, not the buffer's maximum length.
                pixelData = new byte[curLen];
                new Span<byte>(dataPtr.ToPointer(), (int)curLen).CopyTo(pixelData);
            }
            finally
            {
                mediaBuffer.Unlock();
            }
        }
        finally
        {
            Marshal.ReleaseComObject(mediaBuffer);
        }

        // Delivery follows the GPU path's rule: with no handler attached, the frame is disposed at
        // once.
        var frame = CreateSoftwareDecodedFrame(pixelData, timestamp, width, height, epoch);
        if (OnFrameDecoded == null)
            frame.Dispose();
        else
            OnFrameDecoded(frame);
    }

    /// <summary>
    /// Returns a CPU-only frame holding the NV12 bytes when there is no device or context, when no
    /// BGRA texture is free, or when the upload fails. Otherwise it converts on the CPU, uploads to
    /// a pooled BGRA texture, and returns a frame owning only that texture.
    /// </summary>
    private DecodedFrame CreateSoftwareDecodedFrame(byte[] nv12Data, long timestamp, int width, int height, ulong epoch)
    {
        if (_d3d11Device == IntPtr.Zero || _d3d11Context == IntPtr.Zero)
            return new DecodedFrame(width, height, timestamp, epoch, _deviceGeneration, nv12Data);

        IntPtr pooledBgraPtr = IntPtr.Zero;
        try
        {
            EnsureBgraPoolForSoftware(width, height);

            pooledBgraPtr = _bgraPool!.Checkout();
            if (pooledBgraPtr == IntPtr.Zero)
                return new DecodedFrame(width, height, timestamp, epoch, _deviceGeneration, nv12Data);

            // Four bytes per pixel, so 1920x1080 needs 8,294,400 bytes and a row pitch of 7,680.
            // The rented array may be longer than bgraSize.
            int bgraSize = width * height * 4;
            byte[] bgraBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(bgraSize);
            try
            {
                Nv12ToBgra.Convert(nv12Data, width, height, bgraBuffer);
                UpdateSubresource(_d3d11Context, pooledBgraPtr, bgraBuffer, (uint)(width * 4));
            }
            finally
            {
                // The rented array goes back to the shared pool after the upload, on success or
                // failure.
                System.Buffers.ArrayPool<byte>.Shared.Return(bgraBuffer);
            }

            // A zero NV12 handle and a null NV12 return callback mean the frame owns only the BGRA
            // texture.
            var frame = new DecodedFrame(IntPtr.Zero, pooledBgraPtr, width, height, timestamp, epoch, _deviceGeneration,
                null, _bgraPool.Return);
            pooledBgraPtr = IntPtr.Zero;
            return frame;
        }
        catch (Exception ex)
        {
            if (pooledBgraPtr != IntPtr.Zero)
                _bgraPool?.Return(pooledBgraPtr);
            long? occurrences = LogThrottle.Gate("decode_fail_mf_sw_upload");
            if (occurrences != null)
                Log.Video.Error($"decode_fail reason=sw_bgra_upload {LogErrorFields.Fields(ex)} occurrences={occurrences}");
            return new DecodedFrame(width, height, timestamp, epoch, _deviceGeneration, nv12Data);
        }
    }

    /// <summary>
    /// Tells the decoder to discard pending data, then resets everything the submission path
    /// depends on. The next unit must bring fresh VPS, SPS and PPS, its timestamp starts again at
    /// 1000, and the next output rereads the frame size. Epochs recorded for samples the flush
    /// discarded are forgotten with the map.
    /// </summary>
    public void Flush()
    {
        const int MFT_MESSAGE_COMMAND_FLUSH = 0x00000000;
        _decoder?.ProcessMessage(MFT_MESSAGE_COMMAND_FLUSH, UIntPtr.Zero);
        _epochByPts.Clear();

        _parameterSetsReady = false;
        _vps = null;
        _sps = null;
        _pps = null;
        _frameTimestamp = 0;
        _ptsClock.Reset();
        _resolutionQueried = false;
        Log.Video.Notice("decoder_reset kind=mf");
    }

    /// <summary>
    /// Releases in this order: the GPU helpers, then the decoder after a flush whose errors are
    /// ignored, then the device manager reference, then MFShutdown to match the earlier MFStartup.
    /// Clearing _initialized makes later SubmitNalUnit calls return at once.
    /// </summary>
    public void Dispose()
    {
        _videoProcessor?.Dispose();
        _videoProcessor = null;
        _nv12Pool?.Dispose();
        _nv12Pool = null;
        _bgraPool?.Dispose();
        _bgraPool = null;

        if (_decoder != null)
        {
            try { Flush(); } catch { }
            Marshal.ReleaseComObject(_decoder);
            _decoder = null;
        }

        if (_dxgiDeviceManager != IntPtr.Zero)
        {
            // Releases the reference returned by MFCreateDXGIDeviceManager, and ignores any
            // exception from the release.
            try { Marshal.Release(_dxgiDeviceManager); } catch { }
            _dxgiDeviceManager = IntPtr.Zero;
        }

        if (_mfStarted)
        {
            MFShutdown();
            _mfStarted = false;
        }

        _initialized = false;
    }

    /// <summary>
    /// Filled by GetOutputStreamInfo; DrainOutput tests dwFlags to see who supplies output samples
    /// and uses cbSize to size the samples it allocates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MFT_OUTPUT_STREAM_INFO
    {
        public uint dwFlags;
        public uint cbSize;
        public uint cbAlignment;
    }

    /// <summary>
    /// Field order must match the native input stream info structure, since GetInputStreamInfo
    /// writes into it by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_INPUT_STREAM_INFO
    {
        public long hnsMaxLatency;
        public uint dwFlags;
        public uint dwMaxLookahead;
        public uint cbSize;
        public uint cbMaxLookahead;
        public uint cbAlignment;
    }

    /// <summary>
    /// One entry per output stream passed to ProcessOutput. pSample goes in as null or as a
    /// caller-allocated sample and comes back holding the output, which is why the array is
    /// marshalled in and out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_OUTPUT_DATA_BUFFER
    {
        public uint dwStreamID;
        public IMFSample pSample;
        public uint dwStatus;
        public IntPtr pEvents;
    }

    /// <summary>
    /// Filter handed to MFTEnumEx: major type and subtype of the wanted input.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_REGISTER_TYPE_INFO
    {
        public Guid guidMajorType;
        public Guid guidSubtype;
    }

    /// <summary>
    /// Methods are declared in vtable order, and the mapping depends on position, so none may be
    /// removed or reordered. Methods without PreserveSig throw on a failing HRESULT; ProcessInput
    /// and ProcessOutput return it so callers can act on specific status codes.
    /// </summary>
    [ComImport]
    [Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFTransform
    {
        void GetStreamLimits(out uint pdwInputMinimum, out uint pdwInputMaximum,
            out uint pdwOutputMinimum, out uint pdwOutputMaximum);

        void GetStreamCount(out uint pcInputStreams, out uint pcOutputStreams);

        void GetStreamIDs(uint dwInputIDArraySize,
            [Out] uint[] pdwInputIDs,
            uint dwOutputIDArraySize,
            [Out] uint[] pdwOutputIDs);

        void GetInputStreamInfo(uint dwInputStreamID, out MFT_INPUT_STREAM_INFO pStreamInfo);
        void GetOutputStreamInfo(uint dwOutputStreamID, out MFT_OUTPUT_STREAM_INFO pStreamInfo);

        void GetAttributes(out IMFAttributes pAttributes);
        void GetInputStreamAttributes(uint dwInputStreamID, out IMFAttributes pAttributes);
        void GetOutputStreamAttributes(uint dwOutputStreamID, out IMFAttributes pAttributes);

        void DeleteInputStream(uint dwStreamID);
        void AddInputStreams(uint cStreams, [In] uint[] adwStreamIDs);

        void GetInputAvailableType(uint dwInputStreamID, uint dwTypeIndex, out IMFMediaType ppType);
        void GetOutputAvailableType(uint dwOutputStreamID, uint dwTypeIndex, out IMFMediaType ppType);

        void SetInputType(uint dwInputStreamID, IMFMediaType pType, uint dwFlags);
        void SetOutputType(uint dwOutputStreamID, IMFMediaType pType, uint dwFlags);

        void GetInputCurrentType(uint dwInputStreamID, out IMFMediaType ppType);
        void GetOutputCurrentType(uint dwOutputStreamID, out IMFMediaType ppType);

        void GetInputStatus(uint dwInputStreamID, out uint pdwFlags);
        void GetOutputStatus(out uint pdwFlags);

        void SetOutputBounds(long hnsLowerBound, long hnsUpperBound);

        void ProcessEvent(uint dwInputStreamID, IntPtr pEvent);
        void ProcessMessage(uint eMessage, UIntPtr ulParam);

        [PreserveSig]
        int ProcessInput(uint dwInputStreamID, IMFSample pSample, uint dwFlags);

        [PreserveSig]
        int ProcessOutput(uint dwFlags, uint cOutputBufferCount, [In, Out] MFT_OUTPUT_DATA_BUFFER[] pOutputSamples, out uint pdwStatus);
    }

    /// <summary>
    /// The full attribute interface in vtable order; IMFActivate and IMFSample name it as their
    /// base but still declare these methods again.
    /// </summary>
    [ComImport]
    [Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFAttributes
    {
        void GetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr pValue);
        void GetItemType([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pType);
        void CompareItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value, out bool pbResult);
        void Compare(IMFAttributes pTheirs, int matchType, out bool pbResult);
        void GetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint punValue);
        void GetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out ulong punValue);
        void GetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out double pfValue);
        void GetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out Guid pguidValue);
        void GetStringLength([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint pcchLength);
        void GetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] out string pwszValue,
            uint cchBufSize, IntPtr pcchLength);
        void GetAllocatedString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppwszValue, out uint pcchLength);
        void GetBlobSize([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint pcbBlobSize);
        void GetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out byte[] pBuf, uint cbBufSize, IntPtr pcbBlobSize);
        void GetAllocatedBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out IntPtr ppBuf, out uint pcbSize);
        void GetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out object ppv);

        void SetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value);
        void DeleteItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value);
        void DeleteAllItems();

        void SetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, uint unValue);
        void SetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, ulong unValue);
        void SetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, double fValue);
        void SetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPStruct)] Guid guidValue);
        void SetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);
        void SetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [In] byte[] pBuf, uint cbBufSize);
        void SetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);

        void LockStore();
        void UnlockStore();
        void GetCount(out uint pcItems);
        void GetItemByIndex(uint unIndex, out Guid pguidKey, IntPtr pValue);
        void CopyAllItems(IMFAttributes pDest);
    }

    // Built-in COM interop lays out only the methods an interface declares itself, not those it
    // inherits, so an interface derived from IMFAttributes declares the base methods again first,
    // in vtable order.
    [ComImport]
    [Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        // IMFAttributes up to SetGUID, the last slot called; the rest and IMFMediaType's own
        // methods follow and are not called.
        void GetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr pValue);
        void GetItemType([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pType);
        void CompareItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value, out bool pbResult);
        void Compare(IMFAttributes pTheirs, int matchType, out bool pbResult);
        void GetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint punValue);
        void GetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out ulong punValue);
        void GetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out double pfValue);
        void GetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out Guid pguidValue);
        void GetStringLength([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint pcchLength);
        void GetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] out string pwszValue,
            uint cchBufSize, IntPtr pcchLength);
        void GetAllocatedString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppwszValue, out uint pcchLength);
        void GetBlobSize([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint pcbBlobSize);
        void GetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out byte[] pBuf, uint cbBufSize, IntPtr pcbBlobSize);
        void GetAllocatedBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out IntPtr ppBuf, out uint pcbSize);
        void GetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out object ppv);

        void SetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value);
        void DeleteItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value);
        void DeleteAllItems();

        void SetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, uint unValue);
        void SetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, ulong unValue);
        void SetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, double fValue);
        void SetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPStruct)] Guid guidValue);
    }

    // The IMFAttributes methods are declared again first, in vtable order (see IMFMediaType).
    [ComImport]
    [Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFActivate : IMFAttributes
    {
        new void GetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr pValue);
        new void GetItemType([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pType);
        new void CompareItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value, out bool pbResult);
        new void Compare(IMFAttributes pTheirs, int matchType, out bool pbResult);
        new void GetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint punValue);
        new void GetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out ulong punValue);
        new void GetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out double pfValue);
        new void GetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out Guid pguidValue);
        new void GetStringLength([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint pcchLength);
        new void GetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] out string pwszValue,
            uint cchBufSize, IntPtr pcchLength);
        new void GetAllocatedString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppwszValue, out uint pcchLength);
        new void GetBlobSize([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint pcbBlobSize);
        new void GetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out byte[] pBuf, uint cbBufSize, IntPtr pcbBlobSize);
        new void GetAllocatedBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out IntPtr ppBuf, out uint pcbSize);
        new void GetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out object ppv);

        new void SetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value);
        new void DeleteItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value);
        new void DeleteAllItems();

        new void SetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, uint unValue);
        new void SetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, ulong unValue);
        new void SetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, double fValue);
        new void SetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPStruct)] Guid guidValue);
        new void SetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);
        new void SetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [In] byte[] pBuf, uint cbBufSize);
        new void SetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);

        new void LockStore();
        new void UnlockStore();
        new void GetCount(out uint pcItems);
        new void GetItemByIndex(uint unIndex, out Guid pguidKey, IntPtr pValue);
        new void CopyAllItems(IMFAttributes pDest);

        /// <summary>
        /// Creates the object behind the activation; CreateDecoder requests IMFTransform and casts
        /// the result.
        /// </summary>
        void ActivateObject([MarshalAs(UnmanagedType.LPStruct)] Guid riid, out object ppv);
        void ShutdownObject();
        void DetachObject();
    }

    // The IMFAttributes methods are declared again first, in vtable order (see IMFMediaType).
    [ComImport]
    [Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample : IMFAttributes
    {
        new void GetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr pValue);
        new void GetItemType([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pType);
        new void CompareItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value, out bool pbResult);
        new void Compare(IMFAttributes pTheirs, int matchType, out bool pbResult);
        new void GetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint punValue);
        new void GetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out ulong punValue);
        new void GetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out double pfValue);
        new void GetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out Guid pguidValue);
        new void GetStringLength([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint pcchLength);
        new void GetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] out string pwszValue,
            uint cchBufSize, IntPtr pcchLength);
        new void GetAllocatedString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPWStr)] out string ppwszValue, out uint pcchLength);
        new void GetBlobSize([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint pcbBlobSize);
        new void GetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out byte[] pBuf, uint cbBufSize, IntPtr pcbBlobSize);
        new void GetAllocatedBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out IntPtr ppBuf, out uint pcbSize);
        new void GetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out object ppv);

        new void SetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value);
        new void DeleteItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr value);
        new void DeleteAllItems();

        new void SetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, uint unValue);
        new void SetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, ulong unValue);
        new void SetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, double fValue);
        new void SetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPStruct)] Guid guidValue);
        new void SetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);
        new void SetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [In] byte[] pBuf, uint cbBufSize);
        new void SetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);

        new void LockStore();
        new void UnlockStore();
        new void GetCount(out uint pcItems);
        new void GetItemByIndex(uint unIndex, out Guid pguidKey, IntPtr pValue);
        new void CopyAllItems(IMFAttributes pDest);

        void GetSampleFlags(out uint pdwSampleFlags);
        void SetSampleFlags(uint dwSampleFlags);
        void GetSampleTime(out long phnsSampleTime);
        void SetSampleTime(long hnsSampleTime);
        void GetSampleDuration(out long phnsSampleDuration);
        void SetSampleDuration(long hnsSampleDuration);
        void GetBufferCount(out uint pdwBufferCount);
        void GetBufferByIndex(uint dwIndex, out IMFMediaBuffer ppBuffer);
        void ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer);
        void AddBuffer(IMFMediaBuffer pBuffer);
        void RemoveBufferByIndex(uint dwIndex);
        void RemoveAllBuffers();
        void GetTotalLength(out uint pcbTotalLength);
        void CopyToBuffer(IMFMediaBuffer pBuffer);
    }

    /// <summary>
    /// Lock gives a pointer valid until Unlock; SubmitToDecoder and ProcessSoftwarePath pair each
    /// Lock with an Unlock in a finally.
    /// </summary>
    [ComImport]
    [Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        void Lock(out IntPtr ppbBuffer, out uint pcbMaxLength, out uint pcbCurrentLength);
        void Unlock();
        void GetCurrentLength(out uint pcbCurrentLength);
        void SetCurrentLength(uint cbCurrentLength);
        void GetMaxLength(out uint pcbMaxLength);
    }

    /// <summary>
    /// Reached by casting a media buffer in TryProcessGpuPath; its interface ID equals
    /// IID_IMFDXGIBuffer.
    /// </summary>
    [ComImport]
    [Guid("e7174cfa-1c9e-48b1-8866-626226bfc258")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFDXGIBuffer
    {
        void GetResource([MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppvObject);
        void GetSubresource(out uint pdwSubresource);
    }

    /// <summary>
    /// Only ResetDevice is called; the other methods keep its slot in the vtable.
    /// </summary>
    [ComImport]
    [Guid("eb533d5d-2db6-40f8-97a9-1071f386b7e6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFDXGIDeviceManager
    {
        void CloseDeviceHandle(IntPtr hDevice);
        void GetVideoService(IntPtr hDevice, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppService);
        void LockDevice(IntPtr hDevice, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppUnkDevice,
            [MarshalAs(UnmanagedType.Bool)] bool fBlock);
        void OpenDeviceHandle(out IntPtr phDevice);
        void ResetDevice(IntPtr pUnkDevice, uint resetToken);
        void TestDevice(IntPtr hDevice);
        void UnlockDevice(IntPtr hDevice, [MarshalAs(UnmanagedType.Bool)] bool fSaveState);
    }
}
