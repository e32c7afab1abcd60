using System;
using System.Buffers;
using System.Buffers.Binary;

namespace StreamMixDisplay.Decode
{
    /// <summary>
    /// HEVC length-prefixed sample scanner and Annex B conversion:
    /// <para>• length-prefix walk: stops at the first zero/oversize/overrunning length;
    ///   • Annex B conversion: replaces each accepted 4-byte length with a 4-byte start
    ///   code, copying payload bytes verbatim.</para>
    /// </summary>
    public static class HevcNalScanner
    {
        public static NalScanResult Scan(ReadOnlySpan<byte> data)
        {
            var result = new NalScanResult();
            int offset = 0;
            while (offset + 4 <= data.Length)
            {
                uint length = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
                offset += 4;
                // The int.MaxValue check comes first so the cast cannot go negative; the overrun
                // check, against the bytes left so that no sum overflows, then stops at a
                // truncated final NAL unit without throwing.
                if (length == 0 || length > int.MaxValue || (int)length > data.Length - offset)
                {
                    break;
                }

                var nal = data.Slice(offset, (int)length);
                if (nal.Length == 0)
                {
                    break;
                }

                // The HEVC NAL unit type is bits 1 to 6 of the first header byte; for example a
                // byte of 0x40 gives type 32.
                int type = (nal[0] >> 1) & 0x3F;
                switch (type)
                {
                    case 32:
                        // Parameter sets are copied because the span does not outlive the caller's
                        // buffer; a later duplicate of the same type replaces the earlier one.
                        result.Vps = nal.ToArray();
                        break;
                    case 33:
                        result.Sps = nal.ToArray();
                        break;
                    case 34:
                        result.Pps = nal.ToArray();
                        break;
                }

                // Types 0 to 31 are VCL units carrying picture data.
                if (type <= 31)
                {
                    result.HasVcl = true;
                }

                // Types 19 and 20 are the two IDR variants; other random-access types such as CRA
                // are not flagged.
                if (type is 19 or 20)
                {
                    result.IsIdr = true;
                }

                offset += (int)length;
            }

            return result;
        }

        /// <summary>
        /// Allocating converter: writes the converted <paramref name="data"/> into a
        /// freshly allocated buffer of its length plus <paramref name="trailingPadding"/>
        /// zeroed bytes.
        /// </summary>
        public static (byte[] Data, int Size) ConvertLengthPrefixedToAnnexB(ReadOnlySpan<byte> data, int trailingPadding = 0)
        {
            // Output never exceeds the input length because each 4-byte length is replaced by a
            // 4-byte start code, so the padding stays free.
            var result = new byte[data.Length + trailingPadding];
            var size = FillAnnexB(data, result);
            return (result, size);
        }

        /// <summary>
        /// Pooled converter: renting from <see cref="ArrayPool{T}.Shared"/> gives the
        /// same first result.Size bytes as <see cref="ConvertLengthPrefixedToAnnexB"/>;
        /// the requested trailing padding after them is zeroed explicitly. The caller
        /// MUST return <c>result.Data</c> to <see cref="ArrayPool{T}.Shared"/> when done.
        /// </summary>
        public static (byte[] Data, int Size) RentAnnexB(ReadOnlySpan<byte> data, int trailingPadding)
        {
            // A rented array may be longer than requested and hold stale bytes; only the first
            // Size bytes plus the cleared padding are defined.
            var result = ArrayPool<byte>.Shared.Rent(data.Length + trailingPadding);
            var size = FillAnnexB(data, result);
            if (trailingPadding > 0)
            {
                result.AsSpan(size, trailingPadding).Clear();
            }

            return (result, size);
        }

        private static int FillAnnexB(ReadOnlySpan<byte> data, byte[] outBuf)
        {
            int offset = 0;
            int outputOffset = 0;
            while (offset + 4 <= data.Length)
            {
                uint length = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
                offset += 4;
                // The same stop rule as Scan keeps conversion and scanning agreeing on which NAL
                // units are present.
                if (length == 0 || length > int.MaxValue || (int)length > data.Length - offset)
                {
                    break;
                }

                outBuf[outputOffset++] = 0;
                outBuf[outputOffset++] = 0;
                outBuf[outputOffset++] = 0;
                outBuf[outputOffset++] = 1;
                data.Slice(offset, (int)length).CopyTo(outBuf.AsSpan(outputOffset));
                outputOffset += (int)length;
                offset += (int)length;
            }

            return outputOffset;
        }
    }
}
