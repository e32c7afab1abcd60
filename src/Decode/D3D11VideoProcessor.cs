/*
 * Wraps the Direct3D 11 video processor to convert a decoded NV12 texture into a BGRA texture of
 * the same size, making every native call through raw COM method tables. Initialize must run
 * first: it queries the video device and video context interfaces from the caller's device and
 * context, builds an enumerator and a processor for one fixed width and height, and pins the
 * stream and output color spaces. Convert then wraps the two caller-owned textures in per-call
 * input and output views, runs one blit, and releases the views. NeedsResize tells the caller when
 * different dimensions call for a new instance, and Dispose releases the four COM references held
 * in fields.
 */
using System;
using System.Runtime.InteropServices;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Decode;

/// <summary>
/// Converts NV12 (DXVA decoded) → BGRA using D3D11 video processor.
/// </summary>
public class D3D11VideoProcessor : IDisposable
{
    /// <summary>
    /// Interface IDs passed to Marshal.QueryInterface in Initialize to obtain the video-specific
    /// interfaces from the plain device and context.
    /// </summary>
    private static readonly Guid IID_ID3D11VideoDevice = new("10EC4D5B-975A-4689-B9E4-D0AAC30FE333");
    private static readonly Guid IID_ID3D11VideoContext = new("61F21C45-3C0E-4A74-9CEA-67100D9AD5E4");

    /// <summary>
    /// Values mirror the D3D11 and DXGI enumerations they are named after and are passed straight
    /// through into native structs.
    /// </summary>
    private const int D3D11_VIDEO_FRAME_FORMAT_PROGRESSIVE = 0;
    private const int D3D11_VIDEO_USAGE_PLAYBACK_NORMAL = 0;
    private const int DXGI_FORMAT_NV12 = 103;
    private const int DXGI_FORMAT_B8G8R8A8_UNORM = 87;

    /// <summary>
    /// COM pointers owned by this instance; each holds one reference that Dispose releases, and
    /// zero means not yet acquired.
    /// </summary>
    private nint _videoDevice;
    private nint _videoContext;
    private nint _enumerator;
    private nint _processor;
    /// <summary>
    /// Dimensions the enumerator and processor were built for; NeedsResize compares against them.
    /// </summary>
    private int _width;
    private int _height;
    private bool _initialized;
    private bool _disposed;

    /// <summary>
    /// Packs the native color-space bitfield into one 32-bit value; the properties are write-only
    /// and each writes only its own bits, so the order of assignments in an initializer does not
    /// matter.
    /// </summary>
    private struct D3D11_VIDEO_PROCESSOR_COLOR_SPACE
    {
        private uint _value;

        public uint Usage { set => SetBits(0, 1, value); }
        public uint RGB_Range { set => SetBits(1, 1, value); }
        public uint YCbCr_Matrix { set => SetBits(2, 1, value); }
        public uint YCbCr_xvYCC { set => SetBits(3, 1, value); }
        public uint Nominal_Range { set => SetBits(4, 2, value); }

        private void SetBits(int offset, int width, uint value)
        {
            // Example: Nominal_Range = 1 gives offset 4 and width 2, so mask = 3 << 4 = 0x30 and
            // the value bits are 1 << 4 = 0x10; bits 4 and 5 are cleared, 0x10 is ORed in, and
            // bits 0 to 3 stay untouched. Bits of value above width are dropped by the final mask.
            uint mask = ((1u << width) - 1u) << offset;
            _value = (_value & ~mask) | ((value << offset) & mask);
        }
    }

    // Method table slots on ID3D11VideoDevice (from d3d11.h). Reading the wrong
    // slot returns a plausible non-null pointer that isn't a function and
    // crashes the process.
    private const int VT_VideoDevice_CreateVideoProcessor = 4;
    private const int VT_VideoDevice_CreateVideoProcessorInputView = 8;
    private const int VT_VideoDevice_CreateVideoProcessorOutputView = 9;
    private const int VT_VideoDevice_CreateVideoProcessorEnumerator = 10;

    // Method table slots on ID3D11VideoContext. Every Set* returns void.
    private const int VT_VideoContext_SetOutputColorSpace = 15;
    private const int VT_VideoContext_SetStreamColorSpace = 28;
    private const int VT_VideoContext_VideoProcessorBlt = 53;

    /// <summary>
    /// Each delegate matches a native method signature with the interface pointer as an explicit
    /// first argument; int returns are HRESULTs, where a negative value means failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateVideoProcessorEnumeratorDelegate(
        nint pThis, ref D3D11_VIDEO_PROCESSOR_CONTENT_DESC pDesc, out nint ppEnum);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateVideoProcessorDelegate(
        nint pThis, nint pEnum, uint rateConversionIndex, out nint ppVideoProcessor);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateVideoProcessorInputViewDelegate(
        nint pThis, nint pResource, nint pEnum, ref D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC pDesc, out nint ppView);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateVideoProcessorOutputViewDelegate(
        nint pThis, nint pResource, nint pEnum, ref D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC pDesc, out nint ppView);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SetStreamColorSpaceDelegate(
        nint pThis, nint pProcessor, uint streamIndex, ref D3D11_VIDEO_PROCESSOR_COLOR_SPACE pColorSpace);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SetOutputColorSpaceDelegate(
        nint pThis, nint pProcessor, ref D3D11_VIDEO_PROCESSOR_COLOR_SPACE pColorSpace);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int VideoProcessorBltDelegate(
        nint pThis, nint pProcessor, nint pOutputView,
        uint OutputFrame, uint StreamCount, ref D3D11_VIDEO_PROCESSOR_STREAM pStreams);

    /// <summary>
    /// Sequential layouts mirror the native D3D11 structs field for field, so field order and types
    /// must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11_VIDEO_PROCESSOR_CONTENT_DESC
    {
        public int InputFrameFormat;
        public uint InputFrameRateNumerator;
        public uint InputFrameRateDenominator;
        public uint InputWidth;
        public uint InputHeight;
        public uint OutputFrameRateNumerator;
        public uint OutputFrameRateDenominator;
        public uint OutputWidth;
        public uint OutputHeight;
        public int Usage;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC
    {
        public uint FourCC;
        public uint ViewDimension;
        public uint Texture2D_MipSlice;
        public uint Texture2D_ArraySlice;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC
    {
        public uint ViewDimension;
        public uint Texture2D_MipSlice;
    }

    /// <summary>
    /// The three Right pointers serve stereo input; Convert leaves them zero and submits a single
    /// mono stream.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11_VIDEO_PROCESSOR_STREAM
    {
        public int Enable;
        public uint OutputIndex;
        public uint InputFrameOrField;
        public uint PastFrames;
        public uint FutureFrames;
        public nint ppPastSurfaces;
        public nint pInputSurface;
        public nint ppFutureSurfaces;
        public nint ppPastSurfacesRight;
        public nint pInputSurfaceRight;
        public nint ppFutureSurfacesRight;
    }

    /// <summary>
    /// Throws on a zero device or context or on any failed HRESULT; pointers acquired before a
    /// failure stay in their fields, where Dispose releases them.
    /// </summary>
    public void Initialize(nint d3d11Device, nint d3d11Context, int width, int height)
    {
        if (d3d11Device == nint.Zero || d3d11Context == nint.Zero)
        {
            throw new ArgumentException("D3D11 device and context are required");
        }

        _width = width;
        _height = height;

        // Each successful QueryInterface adds a reference to the returned interface, matched by a
        // Release in Dispose.
        int hr = Marshal.QueryInterface(d3d11Device, in IID_ID3D11VideoDevice, out _videoDevice);
        if (hr < 0)
        {
            throw new COMException($"QueryInterface ID3D11VideoDevice failed: 0x{hr:X8}", hr);
        }

        hr = Marshal.QueryInterface(d3d11Context, in IID_ID3D11VideoContext, out _videoContext);
        if (hr < 0)
        {
            throw new COMException($"QueryInterface ID3D11VideoContext failed: 0x{hr:X8}", hr);
        }

        // Input and output sizes are equal, so the processor converts format without scaling; the
        // 60/1 frame rates are fixed values given to the enumerator whatever the stream's real
        // rate.
        D3D11_VIDEO_PROCESSOR_CONTENT_DESC contentDesc = new()
        {
            InputFrameFormat = D3D11_VIDEO_FRAME_FORMAT_PROGRESSIVE,
            InputWidth = (uint)width,
            InputHeight = (uint)height,
            OutputWidth = (uint)width,
            OutputHeight = (uint)height,
            InputFrameRateNumerator = 60,
            InputFrameRateDenominator = 1,
            OutputFrameRateNumerator = 60,
            OutputFrameRateDenominator = 1,
            Usage = D3D11_VIDEO_USAGE_PLAYBACK_NORMAL
        };

        hr = VideoDevice_CreateVideoProcessorEnumerator(_videoDevice, ref contentDesc, out _enumerator);
        if (hr < 0)
        {
            throw new COMException($"CreateVideoProcessorEnumerator failed: 0x{hr:X8}", hr);
        }

        // Rate conversion index 0 selects the enumerator's first rate-conversion capability.
        hr = VideoDevice_CreateVideoProcessor(_videoDevice, _enumerator, 0, out _processor);
        if (hr < 0)
        {
            throw new COMException($"CreateVideoProcessor failed: 0x{hr:X8}", hr);
        }

        // Runs after the processor exists because both color-space calls take the processor
        // pointer.
        SetColorSpaces();

        // Set only once every step succeeded, so after a failed Initialize Convert keeps throwing.
        _initialized = true;
        Log.Video.Notice($"video_processor_create res={width}x{height}");
    }

    /// <summary>
    /// Both textures belong to the caller and are not released here; only the two views created
    /// below are. The NV12 texture must match the size the processor was built for.
    /// </summary>
    public void Convert(nint nv12Texture, nint bgraTexture)
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("Video processor not initialized");
        }

        D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC inputViewDesc = new()
        {
            FourCC = 0,
            ViewDimension = 1, // D3D11_VPIV_DIMENSION_TEXTURE2D
            Texture2D_MipSlice = 0,
            Texture2D_ArraySlice = 0
        };

        int hr = VideoDevice_CreateVideoProcessorInputView(
            _videoDevice, nv12Texture, _enumerator, ref inputViewDesc, out nint inputView);
        if (hr < 0)
        {
            throw new COMException($"CreateVideoProcessorInputView failed: 0x{hr:X8}", hr);
        }

        D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC outputViewDesc = new()
        {
            ViewDimension = 1, // D3D11_VPOV_DIMENSION_TEXTURE2D
            Texture2D_MipSlice = 0
        };

        hr = VideoDevice_CreateVideoProcessorOutputView(
            _videoDevice, bgraTexture, _enumerator, ref outputViewDesc, out nint outputView);
        // The input view already exists but the try/finally below does not yet cover it, so it is
        // released here before throwing.
        if (hr < 0)
        {
            Marshal.Release(inputView);
            throw new COMException($"CreateVideoProcessorOutputView failed: 0x{hr:X8}", hr);
        }

        // From here both views exist, so the finally releases them whether the blit succeeds or
        // throws.
        try
        {
            D3D11_VIDEO_PROCESSOR_STREAM stream = new()
            {
                Enable = 1,
                OutputIndex = 0,
                InputFrameOrField = 0,
                PastFrames = 0,
                FutureFrames = 0,
                ppPastSurfaces = nint.Zero,
                ppFutureSurfaces = nint.Zero,
                pInputSurface = inputView,
                ppPastSurfacesRight = nint.Zero,
                ppFutureSurfacesRight = nint.Zero,
                pInputSurfaceRight = nint.Zero
            };

            // Output frame 0 with a stream count of 1 makes the ref to the single stream struct
            // act as a one-element stream array.
            hr = VideoContext_VideoProcessorBlt(_videoContext, _processor, outputView, 0, 1, ref stream);
            if (hr < 0)
            {
                throw new COMException($"VideoProcessorBlt failed: 0x{hr:X8}", hr);
            }
        }
        finally
        {
            Marshal.Release(outputView);
            Marshal.Release(inputView);
        }
    }

    /// <summary>
    /// Example: built at 1920x1080, NeedsResize(1920, 1080) is false and NeedsResize(1280, 720) is
    /// true; before Initialize it is always true.
    /// </summary>
    public bool NeedsResize(int width, int height) => !_initialized || _width != width || _height != height;

    /// <summary>
    /// Sets the NV12 stream and BGRA output color spaces explicitly (BT.709)
    /// so the driver does not pick its own.
    /// </summary>
    private void SetColorSpaces()
    {
        // The stream and output structs set identical bits: YCbCr_Matrix 1 and Nominal_Range 1,
        // with Usage, RGB_Range and YCbCr_xvYCC 0. Stream index 0 matches the single stream that
        // Convert submits.
        D3D11_VIDEO_PROCESSOR_COLOR_SPACE csNV12 = new()
        {
            Usage = 0,
            RGB_Range = 0,
            YCbCr_Matrix = 1,     // BT.709
            YCbCr_xvYCC = 0,
            Nominal_Range = 1
        };

        D3D11_VIDEO_PROCESSOR_COLOR_SPACE csBGRA = new()
        {
            Usage = 0,
            RGB_Range = 0,
            YCbCr_Matrix = 1,
            YCbCr_xvYCC = 0,
            Nominal_Range = 1
        };

        VideoContext_SetStreamColorSpace(_videoContext, _processor, 0, ref csNV12);
        VideoContext_SetOutputColorSpace(_videoContext, _processor, ref csBGRA);
    }

    /// <summary>
    /// Reads the object's first pointer-sized word to reach its method table, then the entry at
    /// slot times pointer size; on 64-bit, slot 53 sits at byte offset 424.
    /// </summary>
    private static nint VtableEntry(nint comObject, int slot) =>
        Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObject), slot * nint.Size);

    /// <summary>
    /// The creation and color-space wrappers build a delegate with
    /// Marshal.GetDelegateForFunctionPointer on every call, while the per-frame view and blit
    /// wrappers obtain theirs from VtableDelegateCache.
    /// </summary>
    private static int VideoDevice_CreateVideoProcessorEnumerator(
        nint videoDevice, ref D3D11_VIDEO_PROCESSOR_CONTENT_DESC desc, out nint ppEnum)
    {
        CreateVideoProcessorEnumeratorDelegate fn =
            Marshal.GetDelegateForFunctionPointer<CreateVideoProcessorEnumeratorDelegate>(
                VtableEntry(videoDevice, VT_VideoDevice_CreateVideoProcessorEnumerator));
        return fn(videoDevice, ref desc, out ppEnum);
    }

    private static int VideoDevice_CreateVideoProcessor(
        nint videoDevice, nint pEnum, uint rateConvIndex, out nint ppProc)
    {
        CreateVideoProcessorDelegate fn =
            Marshal.GetDelegateForFunctionPointer<CreateVideoProcessorDelegate>(
                VtableEntry(videoDevice, VT_VideoDevice_CreateVideoProcessor));
        return fn(videoDevice, pEnum, rateConvIndex, out ppProc);
    }

    private static int VideoDevice_CreateVideoProcessorInputView(
        nint videoDevice, nint pResource, nint pEnum,
        ref D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC desc, out nint ppView)
    {
        return VtableDelegateCache<CreateVideoProcessorInputViewDelegate>
            .For(VtableEntry(videoDevice, VT_VideoDevice_CreateVideoProcessorInputView))(
                videoDevice, pResource, pEnum, ref desc, out ppView);
    }

    private static int VideoDevice_CreateVideoProcessorOutputView(
        nint videoDevice, nint pResource, nint pEnum,
        ref D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC desc, out nint ppView)
    {
        return VtableDelegateCache<CreateVideoProcessorOutputViewDelegate>
            .For(VtableEntry(videoDevice, VT_VideoDevice_CreateVideoProcessorOutputView))(
                videoDevice, pResource, pEnum, ref desc, out ppView);
    }

    private static int VideoContext_VideoProcessorBlt(
        nint videoContext, nint processor, nint outputView,
        uint outputFrame, uint streamCount, ref D3D11_VIDEO_PROCESSOR_STREAM stream)
    {
        return VtableDelegateCache<VideoProcessorBltDelegate>
            .For(VtableEntry(videoContext, VT_VideoContext_VideoProcessorBlt))(
                videoContext, processor, outputView, outputFrame, streamCount, ref stream);
    }

    private static void VideoContext_SetStreamColorSpace(
        nint videoContext, nint processor, uint streamIndex,
        ref D3D11_VIDEO_PROCESSOR_COLOR_SPACE cs)
    {
        SetStreamColorSpaceDelegate fn = Marshal.GetDelegateForFunctionPointer<SetStreamColorSpaceDelegate>(
            VtableEntry(videoContext, VT_VideoContext_SetStreamColorSpace));
        fn(videoContext, processor, streamIndex, ref cs);
    }

    private static void VideoContext_SetOutputColorSpace(
        nint videoContext, nint processor, ref D3D11_VIDEO_PROCESSOR_COLOR_SPACE cs)
    {
        SetOutputColorSpaceDelegate fn = Marshal.GetDelegateForFunctionPointer<SetOutputColorSpaceDelegate>(
            VtableEntry(videoContext, VT_VideoContext_SetOutputColorSpace));
        fn(videoContext, processor, ref cs);
    }

    /// <summary>
    /// Releases in reverse order of acquisition, processor first and device last, zeroing each
    /// field; a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_processor != nint.Zero)
        {
            _ = Marshal.Release(_processor);
            _processor = nint.Zero;
        }

        if (_enumerator != nint.Zero)
        {
            _ = Marshal.Release(_enumerator);
            _enumerator = nint.Zero;
        }

        if (_videoContext != nint.Zero)
        {
            _ = Marshal.Release(_videoContext);
            _videoContext = nint.Zero;
        }

        if (_videoDevice != nint.Zero)
        {
            _ = Marshal.Release(_videoDevice);
            _videoDevice = nint.Zero;
        }
    }
}
