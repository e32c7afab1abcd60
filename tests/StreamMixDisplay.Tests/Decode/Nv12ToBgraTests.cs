using StreamMixDisplay.Decode;
using Xunit;

namespace StreamMixDisplay.Tests.Decode;

public class Nv12ToBgraTests
{
    [Fact]
    public void ConvertsKnownPixels()
    {
        // 4x2: Y plane, then one interleaved U,V pair per 2x2 block.
        byte[] nv12 =
        {
            100, 100, 200, 200,
            100, 100, 200, 200,
            128, 200, 255, 128,
        };

        var bgra = Nv12ToBgra.Convert(nv12, 4, 2);

        // Left block: V above neutral lifts red. B = Y, G = (256*100 - 120*72 + 128) >> 8,
        // R = (256*100 + 403*72 + 128) >> 8.
        Assert.Equal(new byte[] { 100, 66, 213, 255 }, bgra[0..4]);
        // Right block, bottom-right pixel: U at its maximum, blue clamps at 255.
        Assert.Equal(new byte[] { 255, 176, 200, 255 }, bgra[28..32]);
    }

    [Fact]
    public void MissingChromaPlaneGivesGrey()
    {
        byte[] yOnly = { 10, 60, 110, 250 };

        var bgra = Nv12ToBgra.Convert(yOnly, 2, 2);

        Assert.Equal(new byte[] { 10, 10, 10, 255, 60, 60, 60, 255, 110, 110, 110, 255, 250, 250, 250, 255 }, bgra);
    }
}
