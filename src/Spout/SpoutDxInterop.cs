using System.Runtime.InteropServices;

namespace StreamMixDisplay.Spout;

/// <summary>
/// P/Invoke bindings for StreamMixSpoutBridge.dll.
///
/// Why a separate C++ DLL?  The official Spout2 2.007 SpoutDX.dll is a C++ class
/// library (SPOUT_CLASSDECL) that cannot be called from C# directly.  This DLL
/// wraps the C++ object and exposes a flat C interface usable with DllImport.
///
/// Build StreamMixSpoutBridge.dll per SpoutDxWrapper/build.bat using the Spout 2.007
/// SDK (see README) and copy it next to the application .exe.
/// </summary>
internal static class SpoutDxInterop
{
    private const string DllName = "StreamMixSpoutBridge.dll";

    /// <summary>
    /// ABI revision this build expects; must equal STREAMMIX_SPOUT_ABI_VERSION in SpoutDxWrapper.cpp.
    /// Guards against a partial upgrade where the previously copied DLL is left in place.
    /// </summary>
    internal const int ExpectedAbiVersion = 2;

    /// <summary>
    /// Called before any other export, so a DLL from another revision is caught before signatures
    /// that may differ are used.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int GetBridgeAbiVersion();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint GetSpoutDX();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int OpenDirectX11(nint handle, nint d3d11Device);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SetSenderName(
        nint handle,
        [MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SendTexture(nint handle, nint d3d11Texture2D);

    /// <summary>
    /// Not used by SpoutSender, which publishes through SendTexture.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SendD3D11Texture(nint handle, nint d3d11Texture2D);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void ReleaseSender(nint handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CloseDirectX11(nint handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int GetSenderCount(nint handle);

    /// <summary>Returns true when StreamMixSpoutBridge.dll can be found and loaded successfully.</summary>
    internal static bool IsDllAvailable()
    {
        try
        {
            // Searches the same paths DllImport would use for this assembly; the handle is freed
            // at once because this is only a probe.
            if (NativeLibrary.TryLoad(DllName, typeof(SpoutDxInterop).Assembly, null, out nint handle))
            {
                NativeLibrary.Free(handle);
                return true;
            }
            return false;
        }
        catch { return false; }
    }
}
