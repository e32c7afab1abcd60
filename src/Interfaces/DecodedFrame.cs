/*
 * Carries one decoded picture, either as GPU textures (an NV12 texture and optionally a BGRA one)
 * or as a CPU NV12 byte buffer, along with its size, timestamp, epoch and device generation. Each
 * constructor stores optional return callbacks, and Dispose hands the held resources back through
 * them once.
 */
namespace StreamMixDisplay.Interfaces;

/// <summary>
/// Pairs a byte payload with the epoch value it carries.
/// </summary>
public readonly record struct NalItem(ulong Epoch, Memory<byte> Data);

public sealed class DecodedFrame : IDisposable {
    private bool _disposed;
    private readonly Action<IntPtr>? _returnNv12;
    private readonly Action<IntPtr>? _returnBgra;
    private readonly Action<byte[]>? _returnNv12Data;

    public IntPtr TexturePointer { get; }
    public int SubresourceIndex { get; }
    public int Width { get; }
    public int Height { get; }
    public long TimestampHns { get; }
    public ulong Epoch { get; }
    public long DeviceGeneration { get; }
    public IntPtr BgraTexturePointer { get; }
    public byte[]? NV12Data { get; }

    public DecodedFrame(IntPtr nv12Texture, IntPtr bgraTexture, int width, int height, long timestampHns, ulong epoch, long deviceGeneration, Action<IntPtr>? returnNv12 = null, Action<IntPtr>? returnBgra = null) {
        TexturePointer = nv12Texture;
        BgraTexturePointer = bgraTexture;
        SubresourceIndex = 0;
        Width = width;
        Height = height;
        TimestampHns = timestampHns;
        Epoch = epoch;
        DeviceGeneration = deviceGeneration;
        NV12Data = null;
        _returnNv12 = returnNv12;
        _returnBgra = returnBgra;
    }

    /// <summary>
    /// CPU form: both texture pointers are zero, so Dispose returns only the byte buffer.
    /// </summary>
    public DecodedFrame(int width, int height, long timestampHns, ulong epoch, long deviceGeneration, byte[] nv12Data, Action<byte[]>? returnNv12Data = null) {
        TexturePointer = IntPtr.Zero;
        BgraTexturePointer = IntPtr.Zero;
        SubresourceIndex = 0;
        Width = width;
        Height = height;
        TimestampHns = timestampHns;
        Epoch = epoch;
        DeviceGeneration = deviceGeneration;
        NV12Data = nv12Data;
        _returnNv12Data = returnNv12Data;
    }

    public void Dispose() {
        // A second Dispose does nothing, so this frame never hands the same resource to a callback
        // twice.
        if (_disposed) {
            return;
        }

        _disposed = true;

        // A resource with no callback is simply dropped; Dispose never frees anything itself.
        if (TexturePointer != IntPtr.Zero) {
            _returnNv12?.Invoke(TexturePointer);
        }

        if (BgraTexturePointer != IntPtr.Zero) {
            _returnBgra?.Invoke(BgraTexturePointer);
        }

        if (NV12Data != null) {
            _returnNv12Data?.Invoke(NV12Data);
        }
    }
}
