// Part of the Invidious stand-in (see Program.cs): its catalogue of videos and the media files it makes
// for them at start. Adaptive tracks are fragmented MP4 (ftyp, moov, sidx, then moof+mdat segments);
// the progressive track is a plain ftyp, moov, mdat file. The payload is seeded noise.
using System.Buffers.Binary;
using System.Text;

namespace InvidiousStandIn;

internal sealed record Track(int Itag, string Type, byte[] Bytes, long InitEnd, long IndexEnd, bool Adaptive);

internal sealed record Video(string Id, string Title, string Author, int LengthSeconds, IReadOnlyList<Track> Tracks);

internal static class Catalogue
{
    private const string VideoType = "video/mp4; codecs=\"avc1.4d401f\"";
    private const string AudioType = "audio/mp4; codecs=\"mp4a.40.2\"";
    private const string MuxedType = "video/mp4; codecs=\"avc1.42001E, mp4a.40.2\"";

    public static IReadOnlyList<Video> Create() =>
    [
        // Separate video and audio tracks plus a progressive one; the video track spans more than
        // one 2 MiB relay chunk.
        new("SunsetDrive", "Sunset Drive (synthwave mix)", "Stand-in Channel A", 180,
        [
            Fragmented("SunsetDrive", 137, VideoType, 6, 450_000, 180),
            Fragmented("SunsetDrive", 140, AudioType, 6, 48_000, 180),
            Progressive("SunsetDrive", 18, 700_000, 180),
        ]),
        new("DrumLoop120", "Drum loop 120 BPM", "Stand-in Channel B", 64,
        [
            Fragmented("DrumLoop120", 136, VideoType, 4, 120_000, 64),
            Fragmented("DrumLoop120", 140, AudioType, 4, 20_000, 64),
            Progressive("DrumLoop120", 18, 300_000, 64),
        ]),
        // Only a progressive track, no adaptive formats.
        new("NightCity01", "Night City Walk", "Stand-in Channel B", 95,
        [
            Progressive("NightCity01", 18, 400_000, 95),
        ]),
    ];

    private static Track Fragmented(string id, int itag, string type, int segments, int segmentPayload, int seconds)
    {
        var random = Seeded(id, itag);
        var file = new MemoryStream();
        WriteInit(file, seconds);
        long initEnd = file.Length;
        // sidx v0: reference_ID, timescale 1000, earliest time 0, first_offset 0, count, then
        // one 12-byte reference per segment (size, duration, SAP flags).
        var sidx = new byte[32 + 12 * segments];
        BinaryPrimitives.WriteUInt32BigEndian(sidx, (uint)sidx.Length);
        Encoding.ASCII.GetBytes("sidx", sidx.AsSpan(4));
        BinaryPrimitives.WriteUInt32BigEndian(sidx.AsSpan(12), 1);
        BinaryPrimitives.WriteUInt32BigEndian(sidx.AsSpan(16), 1000);
        BinaryPrimitives.WriteUInt16BigEndian(sidx.AsSpan(30), (ushort)segments);
        const int moofSize = 24;
        for (int i = 0; i < segments; i++)
        {
            var e = sidx.AsSpan(32 + 12 * i);
            BinaryPrimitives.WriteUInt32BigEndian(e, (uint)(moofSize + 8 + segmentPayload));
            BinaryPrimitives.WriteUInt32BigEndian(e[4..], (uint)(seconds * 1000 / segments));
            BinaryPrimitives.WriteUInt32BigEndian(e[8..], 0x9000_0000);
        }
        file.Write(sidx);
        long indexEnd = file.Length;
        for (int i = 0; i < segments; i++)
        {
            var mfhd = new byte[8];
            BinaryPrimitives.WriteUInt32BigEndian(mfhd.AsSpan(4), (uint)(i + 1));
            var moof = Box("mfhd", mfhd);
            WriteBox(file, "moof", moof);
            WriteBox(file, "mdat", Noise(random, segmentPayload));
        }
        return new Track(itag, type, file.ToArray(), initEnd, indexEnd, Adaptive: true);
    }

    private static Track Progressive(string id, int itag, int payload, int seconds)
    {
        var file = new MemoryStream();
        WriteInit(file, seconds);
        WriteBox(file, "mdat", Noise(Seeded(id, itag), payload));
        return new Track(itag, MuxedType, file.ToArray(), 0, 0, Adaptive: false);
    }

    private static void WriteInit(Stream file, int seconds)
    {
        var ftyp = new byte[16];
        Encoding.ASCII.GetBytes("iso6\0\0\0\0iso6mp41", ftyp);
        WriteBox(file, "ftyp", ftyp);
        // mvhd v0: flags, creation, modification, timescale 1000, duration; the rest stays zero.
        var mvhd = new byte[100];
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(12), 1000);
        BinaryPrimitives.WriteUInt32BigEndian(mvhd.AsSpan(16), (uint)(seconds * 1000));
        WriteBox(file, "moov", Box("mvhd", mvhd));
    }

    private static byte[] Box(string type, byte[] body)
    {
        var box = new MemoryStream();
        WriteBox(box, type, body);
        return box.ToArray();
    }

    private static void WriteBox(Stream to, string type, byte[] body)
    {
        Span<byte> header = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(8 + body.Length));
        Encoding.ASCII.GetBytes(type, header[4..]);
        to.Write(header);
        to.Write(body);
    }

    private static Random Seeded(string id, int itag)
    {
        int seed = itag;
        foreach (var c in id) seed = seed * 31 + c;
        return new Random(seed);
    }

    private static byte[] Noise(Random random, int length)
    {
        var bytes = new byte[length];
        random.NextBytes(bytes);
        return bytes;
    }
}
