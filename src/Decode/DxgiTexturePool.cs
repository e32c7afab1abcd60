/*
 * Owns a fixed set of identical 2D textures created up front on a D3D11 device and hands them out
 * one at a time. Checkout moves a texture from the available queue into the checked-out set,
 * Return moves it back, and one lock guards both collections plus the list of all textures.
 * Nothing is allocated after construction, so an empty queue yields zero. Dispose releases the
 * idle textures at once and leaves checked-out ones to be released as they come back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Decode;

/// <summary>
/// Manages a pool of pre-allocated Direct3D11 textures for video decode/convert.
/// NV12 textures for decoder output, BGRA textures for display input.
/// </summary>
public class DxgiTexturePool : IDisposable
{
    private const int DefaultPoolSize = 4;

    public const int DXGI_FORMAT_NV12 = 103;
    public const int DXGI_FORMAT_B8G8R8A8_UNORM = 87;
    public const int FormatNv12 = DXGI_FORMAT_NV12, FormatB8G8R8A8Unorm = DXGI_FORMAT_B8G8R8A8_UNORM;
    public enum DXGIFormat { DXGI_FORMAT_B8G8R8A8_UNORM = 87, DXGI_FORMAT_NV12 = 103 }

    private const int D3D11_USAGE_DEFAULT = 0;
    private const int D3D11_BIND_SHADER_RESOURCE = 0x008;
    private const int D3D11_BIND_RENDER_TARGET = 0x020;
    private const int D3D11_BIND_DECODER = 0x200;
    private const int D3D11_RESOURCE_MISC_SHARED = 0x02;

    private readonly object _lock = new();
    private readonly Queue<nint> _available = new();
    private readonly HashSet<nint> _checkedOut = new();
    /// <summary>
    /// Every texture created and not yet released; the queue and the set split the live ones
    /// between idle and in use.
    /// </summary>
    private readonly List<nint> _allTextures = new();

    private volatile bool _disposed;
    public int Width { get; }
    public int Height { get; }
    public int Format { get; }

    /// <summary>True once Dispose has run — flush paths skip a dead pool rather than dereferencing freed textures.</summary>
    public bool IsDisposed => _disposed;

    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11_TEXTURE2D_DESC
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public int Format;
        public uint SampleDescCount;
        public uint SampleDescQuality;
        public int Usage;
        public uint BindFlags;
        public uint CPUAccessFlags;
        public uint MiscFlags;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DDelegate(nint device, ref D3D11_TEXTURE2D_DESC desc, nint pInitialData, out nint ppTexture2D);

    public DxgiTexturePool(nint d3d11Device, int width, int height, int format, bool shared = false, int count = DefaultPoolSize)
    {
        if (d3d11Device == nint.Zero)
        {
            throw new ArgumentException("D3D11 device is required", nameof(d3d11Device));
        }

        Width = width;
        Height = height;
        Format = format;

        // BGRA textures get shader-resource and render-target binding (0x008 | 0x020 = 0x028); any
        // other format, NV12 included, gets only decoder binding.
        uint bindFlags = format == DXGI_FORMAT_B8G8R8A8_UNORM
            ? (uint)(D3D11_BIND_SHADER_RESOURCE | D3D11_BIND_RENDER_TARGET)
            : (uint)D3D11_BIND_DECODER;

        uint miscFlags = 0;
        if (shared)
        {
            miscFlags |= D3D11_RESOURCE_MISC_SHARED;
        }

        // One description serves every texture, so all share size, format and flags: a single mip
        // level and array slice, no multisampling and no CPU access.
        D3D11_TEXTURE2D_DESC desc = new()
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = format,
            SampleDescCount = 1,
            SampleDescQuality = 0,
            Usage = D3D11_USAGE_DEFAULT,
            BindFlags = bindFlags,
            CPUAccessFlags = 0,
            MiscFlags = miscFlags
        };

        // On failure, textures already created are released and both collections emptied before
        // the exception is rethrown, so no half-built pool remains.
        try
        {
            for (int i = 0; i < count; i++)
            {
                nint texture = CreateTexture2D(d3d11Device, ref desc);
                _allTextures.Add(texture);
                _available.Enqueue(texture);
            }
        }
        catch
        {
            // A mid-build failure must not leak the textures already created.
            try
            {
                foreach (nint texture in _allTextures)
                {
                    if (texture != nint.Zero)
                    {
                        _ = Marshal.Release(texture);
                    }
                }
            }
            catch
            {
                // ignore
            }

            _allTextures.Clear();
            while (_available.TryDequeue(out _))
            {
            }

            throw;
        }
    }

    /// <summary>
    /// Calls ID3D11Device::CreateTexture2D through method-table slot 5 with no initial data; a
    /// negative HRESULT becomes a COMException.
    /// </summary>
    private static nint CreateTexture2D(nint device, ref D3D11_TEXTURE2D_DESC desc)
    {
        nint vtable = Marshal.ReadIntPtr(device);
        int slot = 5; // ID3D11Device::CreateTexture2D
        nint fn = Marshal.ReadIntPtr(vtable, slot * nint.Size);

        CreateTexture2DDelegate createTexture2D =
            Marshal.GetDelegateForFunctionPointer<CreateTexture2DDelegate>(fn);

        int hr = createTexture2D(device, ref desc, nint.Zero, out nint texture);
        if (hr < 0)
        {
            throw new COMException($"CreateTexture2D failed: 0x{hr:X8}", hr);
        }

        return texture;
    }

    /// <summary>
    /// Callers must check for zero; with the default size of 4, a fifth checkout before any Return
    /// gets zero.
    /// </summary>
    public nint Checkout()
    {
        lock (_lock)
        {
            if (_available.Count == 0)
            {
                // Pool is empty — return nint.Zero rather than allocating a fresh
                // texture on demand.
                return nint.Zero;
            }

            nint t = _available.Dequeue();
            _ = _checkedOut.Add(t);
            return t;
        }
    }

    /// <summary>
    /// Ignores zero and any pointer not currently checked out, so a double return or a foreign
    /// texture does nothing. After Dispose, a returned texture is released instead of re-queued.
    /// </summary>
    public void Return(nint texture)
    {
        if (texture == nint.Zero)
        {
            return;
        }

        lock (_lock)
        {
            if (!_checkedOut.Remove(texture))
            {
                return;
            }

            if (!_disposed)
            {
                _available.Enqueue(texture);
            }
            else
            {
                _ = _allTextures.Remove(texture);
                _ = Marshal.Release(texture);
            }
        }
    }

    public int AvailableCount
    {
        get
        {
            lock (_lock)
            {
                return _available.Count;
            }
        }
    }

    public int CheckedOutCount
    {
        get
        {
            lock (_lock)
            {
                return _checkedOut.Count;
            }
        }
    }

    /// <summary>
    /// Setting the flag under the lock before draining means a concurrent Return either finishes
    /// first and is drained here, or runs afterwards and releases its texture itself.
    /// </summary>
    public void Dispose()
    {
        int leaked;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            while (_available.TryDequeue(out nint texture))
            {
                _ = _allTextures.Remove(texture);
                if (texture != nint.Zero)
                {
                    _ = Marshal.Release(texture);
                }
            }

            // Counted inside the lock because Return may change the set once the lock is released.
            leaked = _checkedOut.Count;
        }

        // Checked-out textures are still in use — they are released when
        // returned, not here. A nonzero count is logged so a texture that
        // never comes back does not go unnoticed.
        if (leaked > 0)
        {
            Log.Video.Notice($"texture_pool_dispose checked_out={leaked}");
        }
    }
}
