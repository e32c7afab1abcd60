namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// One segment reference: a playable unit = init segment bytes [0, InitSegmentEnd) plus
/// exactly this media segment's bytes. Non-hierarchical only; references with
/// type=1 (hierarchical) throw Hierarchical. Offsets are absolute within the
/// parsed bytes.
/// </summary>
internal readonly record struct MP4Segment(
    long ByteOffset, long ByteSize, double DurationSeconds);

/// <summary>Typed parse failure.</summary>
internal sealed class MP4SidxException : Exception { public MP4SidxErrorKind Kind { get; } public MP4SidxException(MP4SidxErrorKind kind) : base(kind.ToString()) { Kind = kind; } }

/// <summary>
/// Pure, big-endian, non-mutating parser. Walks top-level atoms for the FIRST
/// 'sidx'; references begin at the end of the sidx atom plus first_offset.
/// The init segment ends after the last 'ftyp' or 'moov' atom before the sidx.
/// Durations are derived from the sidx timescale.
/// Exhausted input → SidxNotFound, or InitSegmentNotFound when no init
/// atom was seen.
/// </summary>
internal static class MP4SidxIndex
{
    public static (long InitSegmentEnd, IReadOnlyList<MP4Segment> Segments) Parse(
        ReadOnlySpan<byte> bytes)
    {
        long offset = 0, initEnd = 0;
        // Needs a full 8-byte header; trailing bytes shorter than a header end the walk.
        while (offset + 8 <= bytes.Length)
        {
            var size = ReadUInt32(bytes, (int)offset);
            // A size below the header length would stall or rewind the walk; this includes size 0
            // and size 1, whose extended 64-bit form is not read.
            if (size < 8) throw new MP4SidxException(MP4SidxErrorKind.MalformedAtom);
            var type = AtomName(bytes, (int)offset + 4);
            if (type == "sidx")
            {
                // A sidx before any ftyp or moov leaves no init segment to pair the segments with.
                if (initEnd <= 0) throw new MP4SidxException(MP4SidxErrorKind.InitSegmentNotFound);
                return (initEnd, DecodeSidx(bytes, offset, size));
            }
            // Keeps the end of the latest init atom, so a later moov moves the init end past an
            // earlier ftyp.
            if (type is "ftyp" or "moov") initEnd = offset + size;
            offset += size;
        }
        throw new MP4SidxException(initEnd > 0
            ? MP4SidxErrorKind.SidxNotFound : MP4SidxErrorKind.InitSegmentNotFound);
    }

    private static IReadOnlyList<MP4Segment> DecodeSidx(ReadOnlySpan<byte> b, long atomOffset, uint atomSize)
    {
        // FullBox body starts after the 8-byte atom header; values below come from
        // the file, so out-of-range or overflowing values throw typed errors.
        int p = checked((int)(atomOffset + 8));
        if (p + 20 > b.Length) throw new MP4SidxException(MP4SidxErrorKind.Truncated);
        byte version = b[p];
        // flags = 24-bit at p+1..p+3; p+4 = reference_ID (skipped)
        uint timescale = ReadUInt32(b, p + 8);
        if (timescale == 0) throw new MP4SidxException(MP4SidxErrorKind.MalformedAtom);
        // Version 1 widens earliest_presentation_time and first_offset to 64 bits, moving the
        // reserved field and count from offset 20 to 28.
        int q = version == 0 ? 20 : 28;     // earliest_pres at p+12: u32 (v0) / u64 (v1)
        if (p + q + 4 > b.Length) throw new MP4SidxException(MP4SidxErrorKind.Truncated);
        ulong firstOffset = version == 0 ? ReadUInt32(b, p + 16) : ReadUInt64(b, p + 20);
        // Caps first_offset so the absolute start of the references stays within a plausible
        // range.
        if (firstOffset >= int.MaxValue) throw new MP4SidxException(MP4SidxErrorKind.MalformedAtom);
        ushort count = ReadUInt16(b, p + q + 2);
        int tablePos = p + q + 4;
        if (count == 0 || count > AppConfig.Relay.SidxMaxReferenceCount) throw new MP4SidxException(MP4SidxErrorKind.MalformedAtom);
        // Each reference entry is 12 bytes: size word, duration, then SAP fields, which are not
        // read.
        if (tablePos + (long)count * 12 > b.Length) throw new MP4SidxException(MP4SidxErrorKind.Truncated);
        long refOffset;
        // References start right after the whole sidx atom; for example, atom at 1000 of size 52
        // with first_offset 0 gives 1052.
        try { refOffset = checked(atomOffset + atomSize + (long)firstOffset); }
        catch (OverflowException) { throw new MP4SidxException(MP4SidxErrorKind.MalformedAtom); }

        var result = new List<MP4Segment>(count);
        for (int i = 0; i < count; i++)
        {
            int e = tablePos + i * 12;
            uint raw = ReadUInt32(b, e);
            // The top bit marks a reference to another sidx.
            if (raw >= 0x8000_0000u) throw new MP4SidxException(MP4SidxErrorKind.Hierarchical);
            long refSize = raw & 0x7FFF_FFFF;
            if (refSize <= 0) throw new MP4SidxException(MP4SidxErrorKind.MalformedAtom);
            // Duration in timescale ticks; for example, 90000 ticks at timescale 90000 gives 1.0
            // second.
            double seconds = ReadUInt32(b, e + 4) / (double)timescale;
            result.Add(new MP4Segment(refOffset, refSize, seconds));
            // Segments are contiguous, so each one starts where the previous ended.
            try { refOffset = checked(refOffset + refSize); }
            catch (OverflowException) { throw new MP4SidxException(MP4SidxErrorKind.MalformedAtom); }
        }
        return result;
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> b, int o) => (ushort)((b[o] << 8) | b[o + 1]);
    private static uint ReadUInt32(ReadOnlySpan<byte> b, int o) =>
        ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
    private static ulong ReadUInt64(ReadOnlySpan<byte> b, int o)
    { ulong v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | b[o + i]; return v; }
    private static string AtomName(ReadOnlySpan<byte> b, int o)
    {
        Span<char> name = stackalloc char[4];
        for (int i = 0; i < 4; i++)
        {
            byte c = b[o + i];
            // Non-ASCII names map to a placeholder that matches no known atom, so they are skipped
            // as ordinary atoms.
            if (c > 127) return "????";
            name[i] = (char)c;
        }
        return new string(name);
    }
}
