/*
 * Converts an NV12 frame (a full-size luma plane followed by interleaved U,V pairs at half
 * resolution) into B,G,R,A bytes on the CPU. The allocating overload sizes the output and hands
 * off to the buffer overload. The buffer overload validates the sizes, then walks every pixel,
 * sharing one chroma pair across each 2x2 block and writing four bytes per pixel.
 */
using System;

namespace StreamMixDisplay.Decode;

/// <summary>
/// CPU NV12→BGRA conversion. Integer approximation of full-range ITU-R BT.709.
/// Alpha is forced to 255.
/// </summary>
public static class Nv12ToBgra
{
    /// <summary>
    /// Throws on non-positive or oversized dimensions before allocating, then fills a fresh
    /// width*height*4 buffer through the overload below.
    /// </summary>
    public static byte[] Convert(byte[] nv12, int width, int height)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), $"Invalid width {width}.");
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height), $"Invalid height {height}.");
        // This is the output byte count, computed in long: 32768x32768 gives 4,294,967,296, which
        // would wrap in int and is rejected here.
        var pixels = (long)width * height * 4;
        if (pixels > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(width),
                $"Frame {width}x{height} too large: BGRA size {pixels} exceeds int.MaxValue.");
        var dst = new byte[(int)pixels];
        Convert(nv12, width, height, dst);
        return dst;
    }

    /// <summary>
    /// Convert into a caller-provided buffer of at least width*height*4 bytes.
    /// </summary>
    public static void Convert(byte[] nv12, int width, int height, byte[] dst)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), $"Invalid width {width}.");
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height), $"Invalid height {height}.");
        // 64-bit arithmetic: width*height*4 can overflow int.
        var pixels = (long)width * height;
        var required = pixels * 4;
        if (required > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(width),
                $"Frame {width}x{height} too large: BGRA size {required} exceeds int.MaxValue.");
        // Only the luma plane has to be present in full; a short chroma plane is handled by the
        // grey fallback below.
        if (nv12.Length < pixels)
            throw new ArgumentException($"NV12 buffer too small: {nv12.Length} bytes < Y plane {pixels} bytes.", nameof(nv12));
        if (dst.Length < required)
            throw new ArgumentException($"Destination too small: {dst.Length} bytes < required {required} bytes.", nameof(dst));
        var yPlaneSize = (int)pixels;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Chroma rows are width bytes each at half height, one U,V pair per 2x2 block:
                // with width 4 and height 2, pixel (3,1) reads bytes 8+0+2 = 10 and 11.
                var yIdx = y * width + x;
                // UV offsets past the end of the buffer fall back to grey chroma (128,128)
                // instead of faulting.
                var uvOffset = yPlaneSize + (y / 2) * width + (x / 2) * 2;
                int yByte = nv12[yIdx];
                int u = uvOffset < nv12.Length ? nv12[uvOffset] : 128;
                int v = uvOffset + 1 < nv12.Length ? nv12[uvOffset + 1] : 128;

                // Coefficients are scaled by 256, and the +128 rounds before the shift: Y=128 with
                // U=V=128 gives (32768+128)>>8 = 128 on every channel, which is mid grey.
                var r = Clamp((256 * yByte + 403 * (v - 128) + 128) >> 8);
                var g = Clamp((256 * yByte - 48 * (u - 128) - 120 * (v - 128) + 128) >> 8);
                var b = Clamp((256 * yByte + 475 * (u - 128) + 128) >> 8);

                // Same index as yIdx times four, stored in the order B, G, R, A.
                var offset = (y * width + x) * 4;
                dst[offset] = (byte)b;
                dst[offset + 1] = (byte)g;
                dst[offset + 2] = (byte)r;
                dst[offset + 3] = 255;
            }
        }
    }

    private static int Clamp(int value) => value < 0 ? 0 : (value > 255 ? 255 : value);
}
