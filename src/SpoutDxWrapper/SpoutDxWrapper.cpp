// StreamMixSpoutBridge.dll: this project's flat C wrapper around the Spout 2.007 SDK's spoutDX class,
// for the P/Invoke declarations in Spout/SpoutDxInterop.cs. Built by build.bat (see README).
// Every export takes the handle that GetSpoutDX returned; a null handle makes it fail (0) or do
// nothing.

#include <new>
#include "SpoutDX.h"

// Must equal SpoutDxInterop.ExpectedAbiVersion.
#define STREAMMIX_SPOUT_ABI_VERSION 2

#define BRIDGE_EXPORT extern "C" __declspec(dllexport)

static spoutDX* AsSpout(void* handle) { return static_cast<spoutDX*>(handle); }

BRIDGE_EXPORT int __cdecl GetBridgeAbiVersion()
{
    return STREAMMIX_SPOUT_ABI_VERSION;
}

// One spoutDX object, and so one sender, per call; CloseDirectX11 frees it.
BRIDGE_EXPORT void* __cdecl GetSpoutDX()
{
    return new (std::nothrow) spoutDX();
}

// Opens on the application's own device; spoutDX then uses its immediate context.
BRIDGE_EXPORT int __cdecl OpenDirectX11(void* handle, void* d3d11Device)
{
    if (!handle || !d3d11Device) return 0;
    return AsSpout(handle)->OpenDirectX11(static_cast<ID3D11Device*>(d3d11Device)) ? 1 : 0;
}

// The sender itself is created under this name by the first SendTexture.
BRIDGE_EXPORT int __cdecl SetSenderName(void* handle, const char* name)
{
    if (!handle) return 0;
    return AsSpout(handle)->SetSenderName(name) ? 1 : 0;
}

// Creates or resizes the sender to the texture's size and format, then copies the texture into the
// shared one.
BRIDGE_EXPORT int __cdecl SendTexture(void* handle, void* d3d11Texture2D)
{
    if (!handle || !d3d11Texture2D) return 0;
    return AsSpout(handle)->SendTexture(static_cast<ID3D11Texture2D*>(d3d11Texture2D)) ? 1 : 0;
}

BRIDGE_EXPORT int __cdecl SendD3D11Texture(void* handle, void* d3d11Texture2D)
{
    return SendTexture(handle, d3d11Texture2D);
}

BRIDGE_EXPORT void __cdecl ReleaseSender(void* handle)
{
    if (handle) AsSpout(handle)->ReleaseSender();
}

// The handle's last call: closes DirectX and frees the object (the caller clears its handle).
BRIDGE_EXPORT void __cdecl CloseDirectX11(void* handle)
{
    if (!handle) return;
    AsSpout(handle)->CloseDirectX11();
    delete AsSpout(handle);
}

BRIDGE_EXPORT int __cdecl GetSenderCount(void* handle)
{
    if (!handle) return 0;
    return AsSpout(handle)->GetSenderCount();
}
