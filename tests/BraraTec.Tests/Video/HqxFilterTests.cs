/*
 * Checks that the HQx filter keeps a vertical edge to its two source colours at scales 2, 3 and 4,
 * but adds blended colours along a diagonal edge.
 */
using BraraTec.Core;
using BraraTec.Video;
using Xunit;

namespace BraraTec.Tests.Video;

public sealed class HqxFilterTests
{
    [Theory]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void StraightEdgesStaySharpAndDiagonalsAreBlended(int scale)
    {
        // A vertical edge keeps exactly its two colours; a diagonal edge gains blended ones.
        Assert.Equal(2, Colours(scale, (x, y) => x < 4).Count);
        // The source is dark wherever x + y < 8, which makes a diagonal edge.
        Assert.True(Colours(scale, (x, y) => x + y < 8).Count > 2);
    }

    private static HashSet<uint> Colours(int scale, Func<int, int, bool> dark)
    {
        const int size = 8;
        var source = new FrameBuffer(size, size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                source.PixelSpan.Slice((y * size + x) * 4, 3).Fill(dark(x, y) ? (byte)0x20 : (byte)0xE0);
        var destination = new FrameBuffer(size * scale, size * scale);

        new HqxFilter().Expand(source, destination);

        var colours = new HashSet<uint>();
        // Each output pixel's four bytes are read as one value, so two colours count as equal only
        // when all four bytes match.
        for (int i = 0; i < destination.PixelSpan.Length; i += 4)
            colours.Add(BitConverter.ToUInt32(destination.PixelSpan.Slice(i, 4)));
        return colours;
    }
}
