/*
 * Tests the scanner that turns HEVC access units with 4-byte big-endian length prefixes into Annex
 * B start-code form, and that picks out parameter sets and slice facts. Units are built from
 * synthetic NALs. A length that runs past the end must drop that NAL and the ones after it.
 */
using System.Buffers.Binary;
using StreamMixDisplay.Decode;
using Xunit;

namespace StreamMixDisplay.Tests.Decode;

public class HevcNalScannerTests
{
    /// <summary>
    /// The first header byte holds nal_unit_type in bits 1 to 6, and the second byte 1 gives
    /// nuh_temporal_id_plus1 = 1. The body bytes depend on the type, so NALs of different types
    /// differ.
    /// </summary>
    private static byte[] Nal(int type, int length)
    {
        var nal = new byte[length];
        nal[0] = (byte)(type << 1);
        nal[1] = 1;
        for (int i = 2; i < length; i++) nal[i] = (byte)(i + type);
        return nal;
    }

    private static byte[] LengthPrefixed(params byte[][] nals)
    {
        var unit = new List<byte>();
        foreach (var nal in nals)
        {
            var prefix = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(prefix, (uint)nal.Length);
            unit.AddRange(prefix);
            unit.AddRange(nal);
        }
        return unit.ToArray();
    }

    private static byte[] AnnexB(params byte[][] nals) =>
        nals.SelectMany(nal => new byte[] { 0, 0, 0, 1 }.Concat(nal)).ToArray();

    [Fact]
    public void LengthPrefixedAccessUnitConvertsToAnnexB()
    {
        // 32, 33 and 34 are HEVC's VPS, SPS and PPS types, and 19 is IDR_W_RADL, a VCL type.
        byte[] vps = Nal(32, 12), sps = Nal(33, 20), pps = Nal(34, 8), idr = Nal(19, 100);
        var unit = LengthPrefixed(vps, sps, pps, idr);

        var (data, size) = HevcNalScanner.ConvertLengthPrefixedToAnnexB(unit);
        var scan = HevcNalScanner.Scan(unit);

        Assert.Equal(AnnexB(vps, sps, pps, idr), data.AsSpan(0, size).ToArray());
        Assert.Equal(vps, scan.Vps);
        Assert.Equal(sps, scan.Sps);
        Assert.Equal(pps, scan.Pps);
        Assert.True(scan.HasVcl);
        Assert.True(scan.IsIdr);
    }

    [Fact]
    public void LengthPastTheEndStopsAtTheLastWholeNal()
    {
        byte[] sps = Nal(33, 20), slice = Nal(1, 50);
        var unit = LengthPrefixed(sps, slice);
        // The second NAL's length claims more bytes than remain.
        BinaryPrimitives.WriteUInt32BigEndian(unit.AsSpan(4 + sps.Length), int.MaxValue);

        var (data, size) = HevcNalScanner.ConvertLengthPrefixedToAnnexB(unit, trailingPadding: 8);
        var scan = HevcNalScanner.Scan(unit);

        Assert.Equal(AnnexB(sps), data.AsSpan(0, size).ToArray());
        // The 8 bytes of trailing padding after the converted data must be zero.
        Assert.All(data.AsSpan(size).ToArray(), b => Assert.Equal(0, b));
        Assert.Equal(sps, scan.Sps);
        // The slice was dropped, so no VCL NAL remains.
        Assert.False(scan.HasVcl);
    }
}
