using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using StreamMixDisplay.Decode;
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Views;

/// <summary>
/// Swap-chain preview for a decoded output in the network dashboard's tiled preview area. GPU frames
/// (D3D11 composited textures) present through a native DXGI swap chain without any CPU readback:
/// CopyResource(backbuffer, source) + Present + DXGI_MATRIX_3X2_F scale compose the preview's own
/// 3-slot backbuffer. Software frames (NV12 bytes) fall back to a SoftwareBitmapSource.
/// </summary>
public sealed partial class PreviewPanel : UserControl, IPreviewSurface, IDisposable
{
    // Native D3D11/DXGI COM interop for hardware-accelerated rendering
    private nint _swapChain;
    private bool _swapChainInitialized;
    private readonly object _swapChainLock = new();
    private int _swapChainWidth;
    private int _swapChainHeight;

    // Generation of the D3D11 device (D3D11DeviceManager.Generation) the current swap chain was built on.
    // 0 = none.
    private long _swapChainDeviceGen;

    // Gate for exclusive use of the D3D11 immediate context (NOT a depth counter). 0 = free; otherwise
    // the device generation of the frame that most recently claimed the context and has not yet exited.
    // Claim via CAS: enter if free or held by an older generation.
    private long _gpuFrameInFlightGen;

    // Worst-case Present duration in microseconds.
    private long _presentMaxUs;  // peak Present duration
    private const uint DxgiPresentDoNotWait = 0x00000008;
    private const int DxgiErrorWasStillDrawing = unchecked((int)0x887A000A);
    private long _presentSkipped;

    // Triple-buffered preview backbuffer.
    private const uint PreviewSwapChainBufferCount = 3;

    // GPU device-loss latch, written on the presenting thread and read cross-thread, so atomic via
    // Interlocked/Volatile: `_gpuDeviceLostGen` = lost-device generation (0 = none), `_gpuDeviceLostHr`
    // = the HRESULT that latched it.
    private long _gpuDeviceLostGen;
    private int _gpuDeviceLostHr;

    private SoftwareBitmapSource? _bitmapSource;
    private bool _sourceInitialized;
    private SoftwareBitmap? _previousBitmap;
    private volatile bool _disposed;
    private volatile bool _surfaceHidden;
    /// <summary>Set while software frames show in the image, so the next GPU present shows the swap chain again.</summary>
    private volatile bool _imageSurfaceActive;
    private long _presentSeq;
    private long _lastPresentedEpoch;
    private long _minLiveEpoch;

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1([MarshalAs(UnmanagedType.LPStruct)] Guid riid, out nint ppFactory);

    [ComImport]
    [Guid("63aad0b8-7c24-40ff-85a8-640d944cc325")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISwapChainPanelNative
    {
        void SetSwapChain(nint swapChain);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetSwapChainDelegate(nint pThis, nint swapChain);

    // DXGI COM interface GUIDs
    private static readonly Guid IID_IDXGIFactory2 = new("50c83a1c-e072-4c48-87b0-3630fa36a6d0");
    private static readonly Guid IID_IDXGIDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    private static readonly Guid IID_IDXGIAdapter = new("2411e7e1-12ac-4ccf-bd14-9798e8534dc0");
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    private static Guid IID_IDXGISwapChain2 = new( "a8be2ac4-199f-4946-b331-79599fb98de7");

    /// <summary>True once a D3D11 device-lost signal was latched on the current device generation.</summary>
    public bool IsGpuDeviceLost
    {
        get
        {
            return TryGetGpuDeviceLost(out _, out _);
        }
    }

    /// <summary>
    /// The latched device-lost signal as observed for one pipeline device generation.
    /// </summary>
    public bool TryGetGpuDeviceLost(out long deviceGeneration, out int hr)
    {
        deviceGeneration = Interlocked.Read(ref _gpuDeviceLostGen);
        hr = Volatile.Read(ref _gpuDeviceLostHr);
        // The latch counts only while its generation is still the current device generation. Once
        // the device manager moves on, this returns false while still reporting the old values
        // through the out parameters.
        return deviceGeneration != 0 &&
               deviceGeneration == D3D11DeviceManager.Generation;
    }

    /// <summary>
    /// Fires at most once per lost GPU-device pipeline generation. Callers on other threads must hop to
    /// the UI dispatcher before destroying this UI-owned panel.
    /// </summary>
    public event Action<int, long>? GpuDeviceLost;

    private volatile bool _placeholderVisible = true;
    private volatile string _logName = "";

    public PreviewPanel()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Both size and DPI changes recompute the transform, because the matrix depends on element
        // size times composition scale.
        SwapChain.SizeChanged += (_, _) => UpdateSwapChainScale();
        SwapChain.CompositionScaleChanged += (_, _) => UpdateSwapChainScale();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A panel that is unloaded and then loaded again becomes usable once more. Dispose cleared
        // the swap-chain state, so the next GPU frame rebuilds it.
        _disposed = false;
        PlaceholderText.Visibility = Visibility.Visible;
        _placeholderVisible = true;
        _logName = Name;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Dispose();
    }

    /// <summary>
    /// Present a decoded frame to the preview swap chain. Thread-safe; intentionally no per-frame log.
    /// </summary>
    public void PresentFrame(DecodedFrame frame)
    {
        if (_disposed) return;
        // Zero or negative sizes are rejected before any swap chain could be created with them.
        if (frame.Width <= 0 || frame.Height <= 0) return;

        if (frame.BgraTexturePointer != nint.Zero)
        {
            PresentGpuFrame(frame);
            return;
        }

        if (frame.NV12Data != null)
        {
            PresentSoftwareFrame(frame);
            return;
        }
    }

    /// <summary>
    /// GPU frame path. Renders the composited BGRA D3D11 texture onto the swap chain back buffer.
    /// Rebuilds swap chain on resolution/device change on the UI thread.
    /// </summary>
    private void PresentGpuFrame(DecodedFrame frame)
    {
        // Generation snapshot at entry; every early-out goes through the outer finally Exit.
        long deviceGen = frame.DeviceGeneration;
        // A generation of zero or less means the frame has no device, and zero is the gate's free
        // value.
        if (deviceGen <= 0) return;
        if (!TryEnterGpuFrameGate(deviceGen, out long overtakenGen))
        {
            return;
        }
        // True once ownership handed to the UI swap-chain-init enqueue; its finally exits instead.
        bool handedToDispatcher = false;

        try
        {
            _ = overtakenGen;

            int frameW = frame.Width;
            int frameH = frame.Height;

            ulong epoch = frame.Epoch;
            // Frames from before the live epoch floor are discarded.
            if (epoch < (ulong)Volatile.Read(ref _minLiveEpoch)) return;
            // Never build a GPU swap chain on a retired device generation.
            if (deviceGen != D3D11DeviceManager.Generation) return;

            // Check if swap chain needs (re)creation on the UI thread.

            bool needsInit;
            lock (_swapChainLock)
            {
                // A rebuild is needed when there is no swap chain, when the frame size changed, or
                // when the device generation changed. A swap chain cannot copy a texture from
                // another device.
                needsInit = !_swapChainInitialized || _swapChain == nint.Zero
                    || _swapChainWidth != frameW || _swapChainHeight != frameH
                    || _swapChainDeviceGen != deviceGen;
            }

            if (needsInit)
            {
                // Marshal swap chain creation to UI thread. This round of frames will be dropped
                // until the swap chain is ready.
                handedToDispatcher = DispatcherQueue.TryEnqueue(() =>
                {
                    try
                    {
                        lock (_swapChainLock)
                        {
                            // A queued build may find that an earlier queued build already matches
                            // this frame.
                            if (_swapChainInitialized && _swapChain != nint.Zero && _swapChainWidth == frameW && _swapChainHeight == frameH && _swapChainDeviceGen == deviceGen)
                            {
                                // Already built by another path.
                                return;
                            }
                            if (!InitializeSwapChain(frameW, frameH, deviceGen))
                            {
                                // Device generation moved past entry.
                                return;
                            }
                        }

                        // Stale epoch: keep the placeholder up.
                        if (epoch < (ulong)Volatile.Read(ref _minLiveEpoch)) return;
                        HidePlaceholder();
                        SwapChain.Visibility = Visibility.Visible;
                        PreviewImage.Visibility = Visibility.Collapsed;
                    }
                    catch (Exception ex)
                    {
                        Log.Video.Error($"preview_present_fail reason=swapchain_init {LogErrorFields.Fields(ex)}");
                    }
                    finally
                    {
                        // Sole gate exit for the handed-off swap-chain-init instance.
                        ExitGpuFrameGate(deviceGen);
                    }
                });
                // This frame is dropped. It has not been presented, so the epoch, sequence and
                // FramePresented are not touched.
                return;
            }

            nint swapChain;
            // Snapshot swap chain pointer under lock with an AddRef so it stays alive for our CopyResource+Present.
            // Re-check under the lock before AddRef: the swap chain may have been rebuilt or released meanwhile.
            lock (_swapChainLock)
            {
                // The snapshot taken before can be out of date by now, so the same conditions are
                // checked again before taking a reference.
                if (!_swapChainInitialized || _swapChain == nint.Zero
                    || _swapChainWidth != frameW || _swapChainHeight != frameH
                    || _swapChainDeviceGen != deviceGen)
                {
                    // UI rebuild landed between the top init-gate snapshot and this lock; next frame rebinds.
                    return;
                }
                swapChain = _swapChain;
                Marshal.AddRef(swapChain);
            }

            // The context is acquired for the frame's own generation. If that generation has been
            // retired, the snapshot reference is released and the frame is dropped.
            if (!D3D11DeviceManager.TryAcquireContext(deviceGen, out nint ctx))
            {
                Marshal.Release(swapChain);
                return;
            }

            try
            {
                nint backBuffer = SwapChainGetBuffer(swapChain, 0, out int hr);
                if (backBuffer == nint.Zero)
                {
                    ReportPresentFailure("GetBuffer", hr, deviceGen);
                    return;
                }

                try
                {
                    CopyResource(ctx, backBuffer, frame.BgraTexturePointer);

                    long presentStartTicks = Stopwatch.GetTimestamp();
                    uint syncInterval = 1;
                    // DoNotWait makes Present return DXGI_ERROR_WAS_STILL_DRAWING instead of
                    // blocking when the queue is full. That result counts as a skipped present,
                    // not as a failure.
                    int presentHr = SwapChainPresent(swapChain, syncInterval, DxgiPresentDoNotWait);
                    // Ticks are converted to microseconds. With a 10,000,000 Hz frequency, 25,000
                    // ticks gives 25,000 * 1,000,000 / 10,000,000 = 2,500 µs. The multiplication
                    // is done first so short intervals are not truncated to zero.
                    long presentDurationUs = (Stopwatch.GetTimestamp() - presentStartTicks) * 1_000_000L / Stopwatch.Frequency;
                    if (presentDurationUs > _presentMaxUs) _presentMaxUs = presentDurationUs;
                    if (presentHr == DxgiErrorWasStillDrawing)
                        _presentSkipped++;

                    _ = LogThrottle.Gate("frame_draw", 120);

                    if (presentHr != DxgiErrorWasStillDrawing)
                    {
                        // Any other negative HRESULT goes to the failure ledger, which may also
                        // latch a device loss. Success codes such as DXGI_STATUS_OCCLUDED are not
                        // negative and fall through to the success branch.
                        if (presentHr < 0)
                        {
                            ReportPresentFailure("Present", presentHr, deviceGen);
                        }
                        else if (deviceGen == D3D11DeviceManager.Generation)
                        {
                            Volatile.Write(ref _lastPresentedEpoch, (long)frame.Epoch);
                            Interlocked.Increment(ref _presentSeq);
                            HidePlaceholderAsync();
                            FramePresented?.Invoke(frame.Epoch);

                            // This uses the same throttle key as ReportPresentFailure. A non-null
                            // result means failures were recorded, so the first good present after
                            // them logs a recovery.
                            long? suppressed = LogThrottle.Reset("preview_present_fail_stage");
                            if (suppressed != null)
                            {
                                Log.Video.Notice($"preview_present_recovered after={suppressed}");
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.Release(backBuffer);
                }
            }
            finally
            {
                Marshal.Release(ctx);
                Marshal.Release(swapChain);
            }
        }
        catch (Exception ex)
        {
            long? suppressed = LogThrottle.Gate("preview_present_fail_gpu", 60);
            if (suppressed != null)
            {
                Log.Video.Error($"preview_present_fail reason=gpu_render {LogErrorFields.Fields(ex)} occurrences={suppressed}");
            }
        }
        finally
        {
            // Exactly-once partition: the handed-off swap-chain-init instance's own finally exits instead.
            if (!handedToDispatcher)
            {
                ExitGpuFrameGate(deviceGen);
            }
        }
    }

    /// <summary>
    /// Claims exclusive use of the shared immediate context for one device generation. Returns the
    /// now-held (older) generation when the claim OVERTAKES one, 0 otherwise. Paired with
    /// <see cref="ExitGpuFrameGate"/> in the caller's finally.
    /// </summary>
    private bool TryEnterGpuFrameGate(long deviceGen, out long overtakenGen)
    {
        while (true)
        {
            long held = Interlocked.Read(ref _gpuFrameInFlightGen);
            // A holder with the same or a newer generation wins, so a frame never shares the
            // immediate context with another frame of its own generation. A holder with an older
            // generation is overtaken: the gate moves to this generation without waiting for the
            // old frame to exit.
            if (held != 0 && held >= deviceGen)
            {
                // A newer-or-equal generation holds the context; this instance skips.
                overtakenGen = 0;
                return false;
            }

            // Another thread changed the gate between the read and the swap, so re-read it and
            // decide again from the new value.
            if (Interlocked.CompareExchange(ref _gpuFrameInFlightGen, deviceGen, held) != held)
                continue;

            overtakenGen = held;
            return true;
        }
    }

    /// <summary>
    /// Releases the gate only if still held by this generation; a newer generation that overtook us owns
    /// it now and its own exit handles release.
    /// </summary>
    private void ExitGpuFrameGate(long deviceGen)
    {
        // The compare-exchange clears the gate only if this generation still holds it. When a
        // newer generation has overtaken, this call does nothing and the newer frame's exit
        // releases the gate.
        Interlocked.CompareExchange(ref _gpuFrameInFlightGen, 0, deviceGen);
    }

    /// <summary>
    /// Throttled Present/GetBuffer failure ledger + device-lost latch. Called on failure only.
    /// </summary>
    private void ReportPresentFailure(string stage, int hr, long deviceGen)
    {
        long? suppressed = LogThrottle.Gate("preview_present_fail_stage", 60);
        if (suppressed != null)
        {
            Log.Video.Error($"preview_present_fail stage={stage} os_status=0x{hr:X8} occurrences={suppressed}");
        }

        // Only DXGI_ERROR_DEVICE_REMOVED / DXGI_ERROR_DEVICE_RESET latch a device loss.
        if (hr != D3D11DeviceManager.DxgiErrorDeviceRemoved && hr != D3D11DeviceManager.DxgiErrorDeviceReset)
            return;

        // Monotonic max: losses landing on distinct generations each fire once.
        long priorGen = Interlocked.Read(ref _gpuDeviceLostGen);
        if (deviceGen <= priorGen) return;
        if (Interlocked.CompareExchange(ref _gpuDeviceLostGen, deviceGen, priorGen) != priorGen)
            return;
        // The HRESULT is written after the generation is claimed. Only the thread that won the
        // compare-exchange writes it or raises the event.
        Volatile.Write(ref _gpuDeviceLostHr, hr);
        try
        {
            // Handlers run on the presenting thread. An exception from a handler is logged and
            // never reaches the present path.
            GpuDeviceLost?.Invoke(hr, deviceGen);
        }
        catch (Exception ex)
        {
            Log.App.Error($"crash_unhandled source=gpu_device_lost_notify {LogErrorFields.Fields(ex)}");
        }
    }

    /// <summary>
    /// Device-loss detach: releases the swap chain if it was built on the lost generation or an older one.
    /// </summary>
    public void DetachForDeviceLoss(long lostGeneration)
    {
        if (_disposed) return;
        lock (_swapChainLock)
        {
            // A swap chain built on a newer generation than the lost one is kept.
            if (_swapChainDeviceGen > lostGeneration) return;
            if (_swapChain != nint.Zero)
            {
                DetachSwapChainFromPanel();
                Marshal.Release(_swapChain);
                _swapChain = nint.Zero;
            }
            // All fields are reset so the next GPU frame sees needsInit and queues a rebuild.
            _swapChainInitialized = false;
            _swapChainWidth = 0;
            _swapChainHeight = 0;
            _swapChainDeviceGen = 0;
        }
    }

    private volatile bool _swFrameInFlight;

    /// <summary>
    /// Software path — converts NV12 to BGRA in C#, then updates a SoftwareBitmapSource
    /// on the UI thread.
    /// </summary>
    private void PresentSoftwareFrame(DecodedFrame frame)
    {
        // Only one software frame is in flight at a time. Frames that arrive while one is queued
        // or awaiting SetBitmapAsync are dropped before any conversion work.
        if (_swFrameInFlight) return;

        int width = frame.Width;
        int height = frame.Height;

        byte[] bgraData;
        try
        {
            bgraData = Nv12ToBgra.Convert(frame.NV12Data!, width, height);
        }
        catch (Exception ex)
        {
            long? suppressed = LogThrottle.Gate("preview_present_fail_sw_convert", 60);
            if (suppressed != null)
            {
                Log.Video.Error($"preview_present_fail reason=sw_convert {LogErrorFields.Fields(ex)} occurrences={suppressed}");
            }
            return;
        }

        // The flag is set only after a successful conversion, so a conversion error does not block
        // later frames. The finally in the callback clears it.
        _swFrameInFlight = true;
        ulong epoch = frame.Epoch;
        DispatcherQueue.TryEnqueue(ShowSoftwareFrameOnUi);

        async void ShowSoftwareFrameOnUi()
        {
            try
            {
                // Epoch-relative drop: stale SW frames are discarded.
                if (epoch < (ulong)Volatile.Read(ref _minLiveEpoch)) return;
                var softwareBitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
                var writer = new DataWriter();
                try
                {
                    writer.WriteBytes(bgraData);
                    var buffer = writer.DetachBuffer();
                    softwareBitmap.CopyFromBuffer(buffer);
                }
                finally
                {
                    writer.Dispose();
                }

                if (!_sourceInitialized)
                {
                    _bitmapSource = new SoftwareBitmapSource();
                    PreviewImage.Source = _bitmapSource;
                    _sourceInitialized = true;
                }

                // SetBitmapAsync is awaited before the earlier bitmap is disposed, so the source
                // never holds a disposed bitmap.
                await _bitmapSource!.SetBitmapAsync(softwareBitmap);

                _previousBitmap?.Dispose();
                _previousBitmap = softwareBitmap;

                // The epoch is recorded even if the floor moved during the await. Placeholder and
                // visibility changes still depend on the re-check below.
                Volatile.Write(ref _lastPresentedEpoch, (long)epoch);
                Interlocked.Increment(ref _presentSeq);

                // Re-check post-await: the floor may have moved while the bitmap was being set.
                if (epoch >= (ulong)Volatile.Read(ref _minLiveEpoch))
                {
                    HidePlaceholder();
                    // Switch the visible surface from the swap chain to the image.
                    if (PreviewImage.Visibility != Visibility.Visible)
                    {
                        PreviewImage.Visibility = Visibility.Visible;
                        SwapChain.Visibility = Visibility.Collapsed;
                        _imageSurfaceActive = true;
                    }
                }

                FramePresented?.Invoke(epoch);
            }
            catch (Exception ex)
            {
                long? suppressed = LogThrottle.Gate("preview_present_fail_sw_render", 60);
                if (suppressed != null)
                {
                    Log.Video.Error($"preview_present_fail reason=sw_render {LogErrorFields.Fields(ex)} occurrences={suppressed}");
                }
            }
            finally
            {
                _swFrameInFlight = false;
            }
        }
    }

    /// <summary>
    /// Builds the swap chain on the device of the given generation. Returns false if that generation is retired.
    /// </summary>
    private bool InitializeSwapChain(int width, int height, long deviceGen)
    {
        lock (_swapChainLock)
        {
            // Pin the device of this frame's generation for the build.
            if (!D3D11DeviceManager.TryAcquireDevice(deviceGen, out nint device))
            {
                // A device manager that is not initialized is an error and surfaces through the
                // caller's catch. A retired generation only means the frame is stale.
                if (!D3D11DeviceManager.IsInitialized)
                {
                    throw new InvalidOperationException("D3D11 device not available");
                }
                // Generation retired: not an error.
                return false;
            }
            try
            {
                // Release old swap chain.
                if (_swapChain != nint.Zero)
                {
                    DetachSwapChainFromPanel();
                    Marshal.Release(_swapChain);
                    _swapChain = nint.Zero;
                }
                // Cleared before the create call, so an exception from CreateSwapChainOn leaves
                // the panel uninitialized and the next frame retries.
                _swapChainInitialized = false;

                CreateSwapChainOn(device, width, height);
                // The generation is recorded only after the create call succeeds.
                // CreateSwapChainOn itself sets the size and initialized fields.
                _swapChainDeviceGen = deviceGen;
                return true;
            }
            finally
            {
                Marshal.Release(device);
            }
        }
    }

    /// <summary>
    /// Creates a composition swap chain on the device and binds it to the panel.
    /// </summary>
    private void CreateSwapChainOn(nint device, int width, int height)
    {

        int hr = Marshal.QueryInterface(device, in IID_IDXGIDevice, out nint dxgiDevice);
        if (hr < 0) throw new COMException($"QI IDXGIDevice failed: 0x{hr:X8}", hr);

        try
        {
            nint adapter = DxgiDeviceGetAdapter(dxgiDevice);

            try
            {
                // Get IDXGIFactory2 from adapter
                nint factory2 = DxgiObjectGetParent(adapter, IID_IDXGIFactory2);
                try
                {
                    // The new swap chain is stored before it is bound. If SetSwapChainOnPanel
                    // throws, the pointer is still held and the next rebuild or Dispose releases
                    // it.
                    _swapChain = CreateSwapChainForComposition(factory2, device, width, height);

                    SetSwapChainOnPanel(_swapChain);

                    _swapChainWidth = width;
                    _swapChainHeight = height;
                    _swapChainInitialized = true;
                    // Called while _swapChainLock is held. The lock is reentrant on the UI thread,
                    // so taking it again inside the scale update does not deadlock.
                    UpdateSwapChainScale();
                }
                finally { Marshal.Release(factory2); }
            }
            finally { Marshal.Release(adapter); }
        }
        finally
        {
            Marshal.Release(dxgiDevice);
        }
    }

    private void SetSwapChainOnPanel(nint swapChain)
    {
        nint panelUnknown = Marshal.GetIUnknownForObject(SwapChain);
        try
        {
            Guid panelIid = typeof(ISwapChainPanelNative).GUID;
            int hr = Marshal.QueryInterface(panelUnknown, in panelIid, out nint swapChainPanelNative);
            if (hr < 0) throw new COMException($"QI ISwapChainPanelNative failed: 0x{hr:X8}", hr);
            try
            {
                var vtable = Marshal.ReadIntPtr(swapChainPanelNative);
                // SetSwapChain is the first method after the three IUnknown slots, so it sits at
                // index 3 of the vtable.
                var setOffset = 3 * IntPtr.Size;
                var setFnPtr = Marshal.ReadIntPtr(vtable, setOffset);
                var setDelegate = Marshal.GetDelegateForFunctionPointer<SetSwapChainDelegate>(setFnPtr);
                hr = setDelegate(swapChainPanelNative, swapChain);
                if (hr < 0) throw new COMException($"SetSwapChain failed: 0x{hr:X8}", hr);
            }
            finally { Marshal.Release(swapChainPanelNative); }
        }
        finally { Marshal.Release(panelUnknown); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DXGI_SWAP_CHAIN_DESC1
    {
        public uint Width, Height;
        public int Format;
        public int Stereo;
        public uint SampleCount, SampleQuality;
        public int BufferUsage;
        public uint BufferCount;
        public int Scaling;
        public int SwapEffect;
        public int AlphaMode;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DXGI_MATRIX_3X2_F { public float _11, _12, _21, _22, _31, _32; }

    /// <summary>
    /// Detaches this panel's swap chain from the native SwapChainPanel WinRT object.
    /// </summary>
    private void DetachSwapChainFromPanel()
    {
        try
        {
            // Passing zero unbinds the panel from the swap chain before the last reference held
            // here is released.
            SetSwapChainOnPanel(nint.Zero);
        }
        catch (Exception ex)
        {
            // Log so a failure here is not invisible.
            Log.Video.Error($"preview_present_fail reason=detach {LogErrorFields.Fields(ex)}");
        }
    }

    /// <summary>Calls IDXGISwapChain2::SetMatrixTransform (vtable slot 34).</summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetMatrixTransformDelegate(
        nint pThis, ref DXGI_MATRIX_3X2_F matrix);

    /// <summary>
    /// Applies a DXGI_MATRIX_3X2_F transform that maps the swap chain's buffer size to the SwapChainPanel's size.
    /// </summary>
    private void UpdateSwapChainScale()
    {
        if (_disposed) return;
        // The panel applies its own composition scale to the swap chain when it composes it, so
        // the buffer is mapped to the element's size in DIPs, not in physical pixels.
        double displayW = SwapChain.ActualWidth;
        double displayH = SwapChain.ActualHeight;
        // Before layout, the panel has zero size. A matrix built then would scale to nothing, so
        // no transform is applied.
        if (displayW <= 0 || displayH <= 0) return;

        nint swapChain;
        DXGI_MATRIX_3X2_F matrix;
        lock (_swapChainLock)
        {
            if (!_swapChainInitialized || _swapChain == nint.Zero) return;
            if (_swapChainWidth <= 0 || _swapChainHeight <= 0) return;   // don't race pre-SwapChain-init state

            matrix = new DXGI_MATRIX_3X2_F
            {
                _11 = (float)(displayW / _swapChainWidth),
                _22 = (float)(displayH / _swapChainHeight),
            };

            // QueryInterface AddRefs under the lock, so the pointer stays valid outside it.
            if (Marshal.QueryInterface(_swapChain, in IID_IDXGISwapChain2, out swapChain) < 0 || swapChain == nint.Zero)
                return;
        }

        try
        {
            var vtable = Marshal.ReadIntPtr(swapChain);
            // Slot indexes follow the fixed vtable order of the DXGI interfaces. A wrong index
            // calls a different method with mismatched arguments.
            var setScaleFnPtr = Marshal.ReadIntPtr(vtable, 34 * IntPtr.Size);
            var setScale = Marshal.GetDelegateForFunctionPointer<SetMatrixTransformDelegate>(setScaleFnPtr);
            setScale(swapChain, ref matrix);
        }
        finally
        {
            Marshal.Release(swapChain);
        }
    }

    // --- Shared COM helpers ---

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateSwapChainForCompositionDelegate(
        nint pThis, nint pDevice,
        ref DXGI_SWAP_CHAIN_DESC1 pDesc,
        nint pRestrictToOutput, out nint ppSwapChain);

    private static nint CreateSwapChainForComposition(nint factory2, nint device, int width, int height)
    {
        var desc = new DXGI_SWAP_CHAIN_DESC1
        {
            Width = (uint)width, Height = (uint)height,
            Format = 87,       // DXGI_FORMAT_B8G8R8A8_UNORM
            Stereo = 0, SampleCount = 1, SampleQuality = 0,
            BufferUsage = 0x20, // DXGI_USAGE_RENDER_TARGET_OUTPUT
            BufferCount = PreviewSwapChainBufferCount, Scaling = 0, // DXGI_SCALING_STRETCH
            SwapEffect = 3,     // DXGI_SWAP_EFFECT_FLIP_SEQUENTIAL
            AlphaMode = 3,      // DXGI_ALPHA_MODE_IGNORE
            Flags = 0,
        };

        var vtable = Marshal.ReadIntPtr(factory2);
        var fnPtr = Marshal.ReadIntPtr(vtable, 24 * IntPtr.Size);
        var dlg = Marshal.GetDelegateForFunctionPointer<CreateSwapChainForCompositionDelegate>(fnPtr);
        int hr = dlg(factory2, device, ref desc, nint.Zero, out nint swapChain);
        if (hr < 0) throw new COMException($"CreateSwapChainForComposition failed: 0x{hr:X8}", hr);
        return swapChain;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetParentDelegate(nint pThis, ref Guid riid, out nint ppParent);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetAdapterDelegate(nint pThis, out nint ppAdapter);

    private static nint DxgiDeviceGetAdapter(nint dxgiDevice)
    {
        var vtable = Marshal.ReadIntPtr(dxgiDevice);
        var fnPtr = Marshal.ReadIntPtr(vtable, 7 * IntPtr.Size);
        var dlg = Marshal.GetDelegateForFunctionPointer<GetAdapterDelegate>(fnPtr);
        int hr = dlg(dxgiDevice, out nint adapter);
        if (hr < 0) throw new COMException($"GetAdapter failed: 0x{hr:X8}", hr);
        return adapter;
    }

    private static nint DxgiObjectGetParent(nint dxgiObject, Guid iid)
    {
        var vtable = Marshal.ReadIntPtr(dxgiObject);
        var fnPtr = Marshal.ReadIntPtr(vtable, 6 * IntPtr.Size);
        var dlg = Marshal.GetDelegateForFunctionPointer<GetParentDelegate>(fnPtr);
        int hr = dlg(dxgiObject, ref iid, out nint parent);
        if (hr < 0) throw new COMException($"GetParent failed: 0x{hr:X8}", hr);
        return parent;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetBufferDelegate(nint pThis, uint Buffer, ref Guid riid, out nint ppSurface);

    // GetBuffer returns an HRESULT; on failure this returns NULL.
    // Callers must check the pointer before Marshal.Release.
    private static nint SwapChainGetBuffer(nint swapChain, uint bufferIndex, out int hr)
    {
        Guid riid = IID_ID3D11Texture2D;
        // Cached: vtable slot invariant.
        var dlg = VtableDelegateCache<GetBufferDelegate>.For(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(swapChain), 9 * IntPtr.Size));
        hr = dlg(swapChain, bufferIndex, ref riid, out nint surface);
        // On failure a null pointer is returned, and the caller must not release it.
        return hr < 0 ? nint.Zero : surface;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PresentDelegate(nint pThis, uint SyncInterval, uint Flags);

    // IDXGISwapChain::Present at slot 8. Returns S_OK, DXGI_STATUS_OCCLUDED (0x087A0001),
    // DXGI_ERROR_WAS_STILL_DRAWING, or DXGI_ERROR_DEVICE_RESET/REMOVED when the device has been lost.
    private static int SwapChainPresent(nint swapChain, uint syncInterval, uint flags)
    {
        // Cached: vtable slot invariant.
        var dlg = VtableDelegateCache<PresentDelegate>.For(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(swapChain), 8 * IntPtr.Size));
        return dlg(swapChain, syncInterval, flags);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceDelegate(nint pThis, nint pDst, nint pSrc);

    // ID3D11DeviceContext::CopyResource at slot 47.
    // Cached: slot invariant.
    private static void CopyResource(nint context, nint dst, nint src)
    {
        var dlg = VtableDelegateCache<CopyResourceDelegate>.For(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(context), 47 * IntPtr.Size));
        dlg(context, dst, src);
    }

    private void HidePlaceholder()
    {
        if (PlaceholderText.Visibility == Visibility.Visible)
        {
            PlaceholderText.Visibility = Visibility.Collapsed;
        }
        _placeholderVisible = false;
        // A rendered frame also clears the hidden-surface flag.
        _surfaceHidden = false;
    }

    /// <summary>
    /// Hides the placeholder on the UI thread once a frame at or above the live epoch has been presented.
    /// </summary>
    private void HidePlaceholderAsync()
    {
        // A cheap check off the UI thread avoids queuing work when nothing is hidden. The same
        // check repeats on the UI thread, where the state is final.
        if (!_placeholderVisible && !_surfaceHidden && !_imageSurfaceActive) return;
        EnqueueGuarded(() =>
        {
            if (!_placeholderVisible && !_surfaceHidden && !_imageSurfaceActive) return;
            // The placeholder stays until a frame at or above the live epoch floor was presented.
            if ((ulong)Volatile.Read(ref _lastPresentedEpoch) < (ulong)Volatile.Read(ref _minLiveEpoch))
                return;
            _placeholderVisible = false;
            bool restoreSurface = _surfaceHidden;
            _surfaceHidden = false;
            PlaceholderText.Visibility = Visibility.Collapsed;
            // The swap chain is shown again only if ShowPlaceholder hid it and the software image
            // is not the active surface.
            if (restoreSurface && PreviewImage.Visibility != Visibility.Visible)
                SwapChain.Visibility = Visibility.Visible;
            // A GPU frame presented after software frames switches the visible surface back to
            // the swap chain.
            if (_imageSurfaceActive)
            {
                _imageSurfaceActive = false;
                PreviewImage.Visibility = Visibility.Collapsed;
                SwapChain.Visibility = Visibility.Visible;
            }
        });
    }

    /// <summary>
    /// Signals for frame continuity tracking.
    /// </summary>
    public event Action<ulong>? FramePresented;

    /// <summary>Shows only until the next presented frame.</summary>
    public void ShowPlaceholder(ulong minLiveEpoch, bool hideSameEpoch = false)
    {
        // The sequence is read before enqueueing, so a present between the request and the UI
        // callback counts as newer than the request.
        long seenPresent = Interlocked.Read(ref _presentSeq);
        EnqueueGuarded(() =>
        {
            // Keep the floor monotonic.
            if ((ulong)Volatile.Read(ref _minLiveEpoch) < minLiveEpoch)
                Volatile.Write(ref _minLiveEpoch, (long)minLiveEpoch);

            // Skip if a frame at the live epoch is already up, unless hideSameEpoch asks to cover it
            // and no frame was presented since the request.
            bool presentedSameEpoch = (ulong)Volatile.Read(ref _lastPresentedEpoch) >= minLiveEpoch;
            bool framePresented = Interlocked.Read(ref _presentSeq) != seenPresent;
            // With hideSameEpoch, a frame already at the live epoch is covered anyway, unless a
            // new frame was presented after the request was made.
            if (presentedSameEpoch && (!hideSameEpoch || framePresented))
                return;

            _placeholderVisible = true;
            _surfaceHidden = true;
            PlaceholderText.Visibility = Visibility.Visible;
            SwapChain.Visibility = Visibility.Collapsed;
            PreviewImage.Visibility = Visibility.Collapsed;
        });
    }

    /// <summary>
    /// DispatcherQueue enqueue that logs any exception thrown by the posted delegate.
    /// </summary>
    private bool EnqueueGuarded(Action action)
    {
        return DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, so one failed UI callback does not end
                // the dispatcher loop.
                Log.App.Error($"crash_unhandled source=ui_dispatch_preview {LogErrorFields.Fields(ex)}");
                App.WriteCrashLog("UI dispatch (PreviewPanel)", ex.ToString());
            }
        });
    }

    public void Dispose()
    {
        // Repeat calls do nothing. Loaded clears the flag, so a later load can dispose again.
        if (_disposed) return;
        _disposed = true;

        try
        {
            // Detach the swap chain from the panel, release the native ref and clear the state.
            lock (_swapChainLock)
            {
                if (_swapChain != nint.Zero)
                {
                    DetachSwapChainFromPanel();
                    Marshal.Release(_swapChain);
                    _swapChain = nint.Zero;
                }
                _swapChainInitialized = false;
                _swapChainWidth = 0;
                _swapChainHeight = 0;
                _swapChainDeviceGen = 0;
            }
        }
        catch { }

        try { _previousBitmap?.Dispose(); } catch { }
        _previousBitmap = null;
        _bitmapSource = null;
        _sourceInitialized = false;
    }

    /// <summary>
    /// Exposes the SwapChainPanel.
    /// </summary>
    public SwapChainPanel GetSwapChainPanel() => SwapChain;
}
