/*
 * Owns one process-wide Direct3D 11 device and its immediate context, shared through static state
 * guarded by a single lock. Initialize creates the first device. For recovery, CreateReplacement
 * builds a candidate outside the lock, and Install swaps it in, moving the old pair to a retired
 * list and bumping a generation counter. Callers pin the current device or context with
 * TryAcquireDevice or TryAcquireContext, which add a COM reference only while their generation
 * still matches, and CheckDeviceRemoved reports the removal status together with the generation it
 * applies to. Adapter lookup goes through hand-made DXGI vtable calls, and Release frees the
 * current pair and every retired pair.
 */
using System.Runtime.InteropServices;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Decode;

public static class D3D11DeviceManager {
    private static IntPtr _device;
    private static IntPtr _context;
    /// <summary>
    /// Incremented under _gate on each install and never reset, not even by Release, so a
    /// generation captured before a replacement or a release never matches again.
    /// </summary>
    private static long _generation;

    private static readonly object _gate = new();
    /// <summary>
    /// Pairs replaced by Install stay referenced here so that pointers handed out before the swap
    /// remain valid. Install frees them oldest-first and Release frees them all at once.
    /// </summary>
    private static readonly List<(IntPtr Device, IntPtr Context)> _retired = new();
    private const int MaxRetiredDevices = 4;

    public const int DxgiErrorDeviceRemoved = unchecked((int)0x887A0005);
    public const int DxgiErrorDeviceReset = unchecked((int)0x887A0007);

    private const int D3D_DRIVER_TYPE_UNKNOWN = 0;
    private const int D3D_DRIVER_TYPE_HARDWARE = 1;

    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    private const uint D3D11_CREATE_DEVICE_VIDEO_SUPPORT = 0x800;
    private const uint D3D11_SDK_VERSION = 7;
    private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;
    private const int VT_EnumAdapters1 = 12;
    private const int VT_GetDesc1 = 10;

    // IID GUIDs
    private static readonly Guid IID_ID3D11Multithread = new(0x9B7E4E00, 0x342C, 0x4106, 0xA1, 0x9F, 0x4F, 0x27, 0x04, 0xF6, 0x89, 0xF0);
    private static readonly Guid IID_IDXGIFactory1 = new(0x770aae78, 0xf26f, 0x4dba, 0xa8, 0x29, 0x25, 0x3c, 0x83, 0xd1, 0xb3, 0x87);

    /// <summary>
    /// Mirrors the native adapter description layout: a fixed 128-character wide-string
    /// description, and UIntPtr for the memory sizes so their width follows the pointer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1 {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public UIntPtr DedicatedVideoMemory;
        public UIntPtr DedicatedSystemMemory;
        public UIntPtr SharedSystemMemory;
        public long AdapterLuid;
        public uint Flags;
    }

    /// <summary>
    /// These delegates call COM methods read from a vtable, so the interface pointer is passed
    /// explicitly as the first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Delegate(IntPtr pThis, uint index, out IntPtr ppAdapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Delegate(IntPtr pThis, out DXGI_ADAPTER_DESC1 desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDeviceRemovedReasonDelegate(IntPtr pThis);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetMultithreadProtectedDelegate(IntPtr pThis, int bMTProtect);

    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
    private static extern int D3D11CreateDevice(
        IntPtr pAdapter,
        int DriverType,
        IntPtr Software,
        uint Flags,
        [MarshalAs(UnmanagedType.LPArray)] int[] pFeatureLevels,
        uint FeatureLevels,
        uint SDKVersion,
        out IntPtr ppDevice,
        out int pFeatureLevel,
        out IntPtr ppImmediateContext);

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr ppFactory);

    /// <summary>
    /// Reads the raw pointers without the lock and without AddRef. Unlike TryAcquireDevice, they
    /// give the caller no reference of its own, so a later Install can retire, and Release can
    /// free, what was read.
    /// </summary>
    public static IntPtr Device => _device;
    public static IntPtr Context => _context;
    public static bool   IsInitialized => _device != IntPtr.Zero;
    public static long   Generation => Interlocked.Read(ref _generation);

    /// <summary>
    /// Returns early without the lock, so two concurrent first calls can both create a device; the
    /// first install gets generation 1, and the later call releases its own device.
    /// </summary>
    public static void Initialize(int adapterIndex = 0) {
        if (_device != IntPtr.Zero) {
            return;
        }

        // Creation happens before taking _gate, so driver calls never run while the lock is held.
        CreateDevice(adapterIndex, out var dev, out var ctx, out var featureLevel);
        long installedGeneration;
        lock (_gate) {
            if (_device != IntPtr.Zero) {
                Marshal.Release(ctx);
                Marshal.Release(dev);
                return;
            }
            _device = dev;
            _context = ctx;
            installedGeneration = Interlocked.Increment(ref _generation);
        }

        Log.Video.Notice($"gpu_device_create result=ok feature_level=0x{featureLevel:X4} device_gen={installedGeneration}");
    }

    /// <summary>
    /// Touches no shared state. The caller owns the candidate and should either pass it to Install,
    /// which takes ownership, or Dispose it.
    /// </summary>
    public static DeviceCandidate CreateReplacement(int adapterIndex) {
        CreateDevice(adapterIndex, out var device, out var context, out var featureLevel);
        return new DeviceCandidate { Device = device, Context = context, FeatureLevel = featureLevel };
    }

    public static long Install(DeviceCandidate candidate, bool allowReleaseRetired) {
        long installedGeneration;
        lock (_gate) {
            // Keep the old device alive while lock-free callers are acquiring
            // transient references.  A strictly bounded FIFO can therefore
            // temporarily exceed MaxRetiredDevices when callers stop consuming.
            if (_device != IntPtr.Zero) {
                _retired.Add((_device, _context));
            }

            // Example: with allowReleaseRetired true and five retired pairs, the oldest is
            // released and four remain. With false, nothing is freed and the list keeps growing.
            while (allowReleaseRetired && _retired.Count > MaxRetiredDevices) {
                var (oldDevice, oldContext) = _retired[0];
                _retired.RemoveAt(0);
                if (oldContext != IntPtr.Zero) {
                    Marshal.Release(oldContext);
                }
                if (oldDevice != IntPtr.Zero) {
                    Marshal.Release(oldDevice);
                }
            }

            _device = candidate.Device;
            _context = candidate.Context;
            // Zeroing the candidate's fields transfers ownership to the manager, so disposing the
            // candidate afterwards releases nothing.
            candidate.Device = IntPtr.Zero;
            candidate.Context = IntPtr.Zero;
            installedGeneration = Interlocked.Increment(ref _generation);
        }

        Log.Video.Notice($"gpu_device_create result=ok feature_level=0x{candidate.FeatureLevel:X4} device_gen={installedGeneration} reason=recovery");
        return installedGeneration;
    }

    /// <summary>
    /// The check and the AddRef happen under _gate, so Install and Release, which also take it,
    /// cannot swap or free the device in between. Returns false when no device is installed or the
    /// generation differs. On success the caller owns one reference and must release it.
    /// </summary>
    public static bool TryAcquireDevice(long generation, out IntPtr device) {
        lock (_gate) {
            if (_device == IntPtr.Zero || Interlocked.Read(ref _generation) != generation) {
                device = IntPtr.Zero;
                return false;
            }

            Marshal.AddRef(_device);
            device = _device;
            return true;
        }
    }

    /// <summary>
    /// Follows the same rule as TryAcquireDevice, applied to the immediate context.
    /// </summary>
    public static bool TryAcquireContext(long generation, out IntPtr context) {
        lock (_gate) {
            if (_context == IntPtr.Zero || Interlocked.Read(ref _generation) != generation) {
                context = IntPtr.Zero;
                return false;
            }

            Marshal.AddRef(_context);
            context = _context;
            return true;
        }
    }

    private static void CreateDevice(int adapterIndex, out IntPtr device, out IntPtr context, out int featureLevel) {
        // Offered to the driver in this order; featureLevel reports the one that was accepted.
        var featureLevels = new[] { 0xB100, 0xB000, 0xA100, 0xA000 };
        var adapter = IntPtr.Zero;
        var driverType = D3D_DRIVER_TYPE_HARDWARE;

        // adapterIndex is one-based over hardware adapters, matching EnumerateAdapterNames, where
        // entry 0 is auto-select. For example, index 2 asks GetHardwareAdapter for hardware
        // adapter 1. If that adapter is not found, creation falls back to the default adapter with
        // the hardware driver type.
        if (adapterIndex > 0) {
            adapter = GetHardwareAdapter(adapterIndex - 1);
            if (adapter != IntPtr.Zero) {
                // D3D11CreateDevice requires the unknown driver type whenever an explicit adapter
                // is passed.
                driverType = D3D_DRIVER_TYPE_UNKNOWN;
                Log.Video.Notice($"gpu_device_create kind=selected gpu_index={adapterIndex}");
            }
            else {
                Log.Video.Notice($"gpu_device_create kind=default reason=index_not_found gpu_index={adapterIndex}");
            }
        }
        else {
            // A zero or negative index auto-selects. If no adapter is found, adapter stays zero
            // and the default hardware path is used.
            adapter = GetBestHardwareAdapter(out var adapterName);
            if (adapter != IntPtr.Zero) {
                driverType = D3D_DRIVER_TYPE_UNKNOWN;
                Log.Video.Notice($"gpu_device_create kind=auto gpu={Log.Sanitize(adapterName, 64)}");
            }
        }

        try {
            var hr = D3D11CreateDevice(
                adapter,
                driverType,
                IntPtr.Zero,
                D3D11_CREATE_DEVICE_BGRA_SUPPORT | D3D11_CREATE_DEVICE_VIDEO_SUPPORT,
                featureLevels, (uint)featureLevels.Length,
                D3D11_SDK_VERSION,
                out device, out featureLevel, out context);

            // If creation with video support fails, it is retried with BGRA support only, so the
            // returned device may lack video support.
            if (hr < 0) {
                hr = D3D11CreateDevice(
                    adapter,
                    driverType,
                    IntPtr.Zero,
                    D3D11_CREATE_DEVICE_BGRA_SUPPORT,
                    featureLevels, (uint)featureLevels.Length,
                    D3D11_SDK_VERSION,
                    out device, out featureLevel, out context);
            }

            if (hr < 0) {
                throw new COMException($"D3D11CreateDevice failed: 0x{hr:X8}", hr);
            }
        } finally {
            // The adapter reference obtained from enumeration is released on both success and
            // failure.
            if (adapter != IntPtr.Zero) {
                Marshal.Release(adapter);
            }
        }

        // A failure here is logged but not thrown, so the device is still returned without
        // multithread protection.
        try {
            EnableMultithreadProtection(context);
        }
        catch (Exception ex) {
            Log.Video.Error($"gpu_device_fail reason=multithread_protection {LogErrorFields.Fields(ex)}");
        }
    }

    private static void EnableMultithreadProtection(IntPtr context) {
        var hr = Marshal.QueryInterface(context, in IID_ID3D11Multithread, out var multithreadPtr);
        if (hr < 0 || multithreadPtr == IntPtr.Zero) {
            throw new COMException($"QI ID3D11Multithread failed: 0x{hr:X8}", hr);
        }

        try {
            var vtbl = Marshal.ReadIntPtr(multithreadPtr);
            // Reads slot 5 of the queried interface's vtable and calls it with 1 to turn
            // protection on. The QueryInterface reference is released afterwards in the finally
            // block.
            var fnSet = Marshal.ReadIntPtr(vtbl, 5 * IntPtr.Size);
            var setMTP = Marshal.GetDelegateForFunctionPointer<SetMultithreadProtectedDelegate>(fnSet);
            setMTP(multithreadPtr, 1);
        }
        finally {
            Marshal.Release(multithreadPtr);
        }
    }

    /// <summary>
    /// Reads the method pointer at the named vtable slot of the factory and invokes it with the
    /// factory as the first argument.
    /// </summary>
    private static int EnumAdapters1(IntPtr factory, uint index, out IntPtr adapter) {
        var vtbl = Marshal.ReadIntPtr(factory);
        var fn = Marshal.ReadIntPtr(vtbl, VT_EnumAdapters1 * IntPtr.Size);
        var del = Marshal.GetDelegateForFunctionPointer<EnumAdapters1Delegate>(fn);
        return del(factory, index, out adapter);
    }

    private static bool TryGetDesc1(IntPtr adapter, out DXGI_ADAPTER_DESC1 desc) {
        var vtbl = Marshal.ReadIntPtr(adapter);
        var fn = Marshal.ReadIntPtr(vtbl, VT_GetDesc1 * IntPtr.Size);
        var del = Marshal.GetDelegateForFunctionPointer<GetDesc1Delegate>(fn);
        return del(adapter, out desc) >= 0;
    }

    public static IReadOnlyList<string> EnumerateAdapterNames() {
        // Entry 0 is always the auto-select choice, so list index i lines up with the adapterIndex
        // that CreateDevice expects. Software adapters are skipped, the same way
        // GetHardwareAdapter skips them. On failure, the list built so far is returned.
        var names = new List<string> { "Default (Auto-select)" };
        var factory = IntPtr.Zero;
        try {
            var iid = IID_IDXGIFactory1;
            if (CreateDXGIFactory1(ref iid, out factory) < 0 || factory == IntPtr.Zero) return names;
            // Enumeration stops at the first failing call or null adapter. The finally block
            // releases every adapter, including the software ones skipped with continue.
            for (uint i = 0; EnumAdapters1(factory, i, out var adapter) >= 0 && adapter != IntPtr.Zero; i++) {
                try {
                    if (TryGetDesc1(adapter, out var desc)) {
                        if ((desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0) continue;
                        names.Add(string.IsNullOrWhiteSpace(desc.Description) ? $"GPU {i}" : desc.Description);
                    }
                    else {
                        names.Add($"GPU {i}");
                    }
                }
                finally { Marshal.Release(adapter); }
            }
        }
        catch (Exception ex) {
            Log.Video.Error($"gpu_device_fail reason=enumerate {LogErrorFields.Fields(ex)}");
        }
        finally {
            if (factory != IntPtr.Zero) Marshal.Release(factory);
        }
        return names;
    }

    /// <summary>
    /// Picks the non-software adapter with the most dedicated video memory, with ties keeping the
    /// earlier one. For example, 2 GB, 8 GB, 8 GB selects the second. Adapters whose description
    /// cannot be read are skipped. The winner's reference is kept and returned, and all others are
    /// released.
    /// </summary>
    private static IntPtr GetBestHardwareAdapter(out string name) {
        name = string.Empty;
        var factory = IntPtr.Zero;
        var best = IntPtr.Zero;
        ulong bestMem = 0UL;
        try {
            var iid = IID_IDXGIFactory1;
            if (CreateDXGIFactory1(ref iid, out factory) < 0 || factory == IntPtr.Zero) return IntPtr.Zero;
            for (uint i = 0; EnumAdapters1(factory, i, out var adapter) >= 0 && adapter != IntPtr.Zero; i++) {
                if (TryGetDesc1(adapter, out var desc) && (desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) == 0) {
                    var mem = desc.DedicatedVideoMemory.ToUInt64();
                    if (best == IntPtr.Zero || mem > bestMem) {
                        if (best != IntPtr.Zero) Marshal.Release(best);
                        best = adapter;
                        bestMem = mem;
                        name = desc.Description;
                        continue;
                    }
                }
                Marshal.Release(adapter);
            }
            return best;
        }
        catch (Exception ex) {
            Log.Video.Error($"gpu_device_fail reason=best_adapter {LogErrorFields.Fields(ex)}");
        }
        finally {
            if (factory != IntPtr.Zero) Marshal.Release(factory);
        }
        // Reached only after an exception; any adapter already chosen is still returned along with
        // its reference.
        return best;
    }

    /// <summary>
    /// hwIndex is zero-based and counts only adapters not flagged as software. An adapter whose
    /// description cannot be read counts as hardware. For example, with [hardware, software,
    /// hardware], hwIndex 1 returns the third. The returned reference belongs to the caller.
    /// </summary>
    private static IntPtr GetHardwareAdapter(int hwIndex) {
        var factory = IntPtr.Zero;
        try {
            var iid = IID_IDXGIFactory1;
            if (CreateDXGIFactory1(ref iid, out factory) < 0 || factory == IntPtr.Zero) return IntPtr.Zero;
            int found = 0;
            for (uint i = 0; EnumAdapters1(factory, i, out var adapter) >= 0 && adapter != IntPtr.Zero; i++) {
                if (TryGetDesc1(adapter, out var desc) && (desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0) {
                    Marshal.Release(adapter);
                    continue;
                }
                if (found == hwIndex)
                    return adapter;
                Marshal.Release(adapter);
                found++;
            }
        }
        catch (Exception ex) {
            Log.Video.Error($"gpu_device_fail reason=get_adapter {LogErrorFields.Fields(ex)}");
        }
        finally {
            if (factory != IntPtr.Zero) Marshal.Release(factory);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Reads the generation and the removal status under one lock, so the status belongs to the
    /// device of the returned generation. Returns 0 when no device is installed or the call throws.
    /// </summary>
    public static int CheckDeviceRemoved(out long generation) {
        lock (_gate) {
            generation = Interlocked.Read(ref _generation);
            return GetDeviceRemovedReasonLocked();
        }
    }

    public static int GetDeviceRemovedReasonHr() => CheckDeviceRemoved(out _);

    /// <summary>
    /// Must run with _gate held, because it reads _device and updates the cached delegate fields.
    /// </summary>
    private static int GetDeviceRemovedReasonLocked() {
        var device = _device;
        if (device == IntPtr.Zero) {
            return 0;
        }

        try {
            var vtbl = Marshal.ReadIntPtr(device);
            var fnPtr = Marshal.ReadIntPtr(vtbl, 39 * IntPtr.Size);

            // The delegate is rebuilt only when slot 39 of the current device's vtable holds a
            // different function pointer than the cached one.
            if (_removedReasonFn == null || _removedReasonFnPtr != fnPtr) {
                _removedReasonFn = Marshal.GetDelegateForFunctionPointer<GetDeviceRemovedReasonDelegate>(fnPtr);
                _removedReasonFnPtr = fnPtr;
            }

            return _removedReasonFn(device);
        }
        catch (Exception ex) {
            // The error is logged only when the throttle gate yields an occurrence count.
            if (LogThrottle.Gate("gpu_device_fail_removed_reason", 60) is { } occurrences) {
                Log.Video.Error($"gpu_device_fail reason=removed_reason {LogErrorFields.Fields(ex)} occurrences={occurrences}");
            }
            return 0;
        }
    }

    /// <summary>
    /// Caches the removed-reason delegate, keyed by its native function pointer; it is accessed
    /// only under _gate.
    /// </summary>
    private static IntPtr _removedReasonFnPtr;
    private static GetDeviceRemovedReasonDelegate? _removedReasonFn;

    /// <summary>
    /// Frees the current pair and all retired pairs, context before device. The generation is left
    /// unchanged, so a later Initialize installs a device whose generation differs from every
    /// earlier one.
    /// </summary>
    public static void Release() {
        lock (_gate) {
            if (_context != IntPtr.Zero) {
                Marshal.Release(_context);
                _context = IntPtr.Zero;
            }

            if (_device != IntPtr.Zero) {
                Marshal.Release(_device);
                _device = IntPtr.Zero;
            }

            foreach (var (device, context) in _retired) {
                if (context != IntPtr.Zero) {
                    Marshal.Release(context);
                }
                if (device != IntPtr.Zero) {
                    Marshal.Release(device);
                }
            }
            _retired.Clear();
        }

        Log.Video.Notice("gpu_device_release");
    }

    /// <summary>
    /// Holds a device and context from CreateReplacement. Dispose releases whatever Install has not
    /// taken over.
    /// </summary>
    public sealed class DeviceCandidate : IDisposable {
        internal IntPtr Device;
        internal IntPtr Context;
        internal int FeatureLevel;

        public void Dispose() {
            if (Context != IntPtr.Zero) {
                Marshal.Release(Context);
                Context = IntPtr.Zero;
            }
            if (Device != IntPtr.Zero) {
                Marshal.Release(Device);
                Device = IntPtr.Zero;
            }
        }
    }
}
