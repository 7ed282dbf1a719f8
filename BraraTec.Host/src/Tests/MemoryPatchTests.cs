/*
 * Checks that Parse reads decimal and hex addresses in one specification and throws
 * FormatException for each malformed form.
 */
namespace BraraTec.Host.Tests;

public sealed class MemoryPatchTests
{
    [Fact]
    public void Parse_AcceptsDecimalHexAndMultipleEntries()
    {
        // "68" is decimal and "0x100" is hex, and the spaces around '=' are trimmed.
        var entries = MemoryPatch.Parse("68=E8; 0x100 = DEAD; 1000=cc");
        Assert.Equal(3, entries.Count);
        Assert.Equal(68u, entries[0].Address);
        Assert.Equal(new byte[] { 0xE8 }, entries[0].Bytes.ToArray());
        Assert.Equal(new byte[] { 0xDE, 0xAD }, entries[1].Bytes.ToArray());
        Assert.Equal(0xCCu, entries[2].Bytes[0]);
    }

    [Theory]
    [InlineData("64")]
    [InlineData("64=")]
    [InlineData("=00")]
    [InlineData("nothex=00")]
    [InlineData("64=zz")]
    [InlineData("64=0")]
    public void Parse_RejectsInvalidPatches(string value)
    {
        // The cases cover no '=', an empty value, an empty address, a non-numeric address, non-hex
        // bytes, and an odd digit count in "0".
        Assert.Throws<FormatException>(() => MemoryPatch.Parse(value));
    }
}
