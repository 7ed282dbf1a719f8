/*
 * Names the bit fields and values of the cel control words that the pixel code reads. CcbControl
 * holds per-cel flags. CcbControl0 holds masks whose selections are spelled out by B15Position and
 * B0Position. CcbPreamble1 holds two preamble bits. The state and texel enums are plain value
 * lists.
 */
using System;

namespace BraraTec.Madam;

public enum CelFsmState : uint
{
    Idle = 1,
    InProcess = 2,
    Suspended = 3
}

public enum TexelFunction
{
    Line = 0,
    Scale = 1,
    Arbitrary = 2
}

/// <summary>
/// Each value lies inside CcbControl0.B0PositionMask, so a masked control word can be cast straight
/// to this enum.
/// </summary>
public enum B0Position : uint
{
    Zero = 0u,
    One = 0x10000000u,
    PixelProcessor = 0x20000000u,
    PixelDecoder = 0x30000000u
}

/// <summary>
/// Values lie inside CcbControl0.B15PositionMask; the mask value 0x80000000 has no name here.
/// </summary>
public enum B15Position : uint
{
    Zero = 0u,
    One = 0x40000000u,
    PixelDecoder = 0xC0000000u
}

[Flags]
public enum CcbControl : uint
{
    None = 0u,

    Skip = 0x8000_0000u,
    Last = 0x4000_0000u,
    NextPointerAbsolute = 0x2000_0000u,
    SourcePointerAbsolute = 0x1000_0000u,
    PlutPointerAbsolute = 0x0800_0000u,

    LoadSize = 0x0400_0000u,
    LoadPerspective = 0x0200_0000u,
    LoadPixelProcessor = 0x0100_0000u,
    LoadPlut = 0x0080_0000u,

    CcbPreamble = 0x0040_0000u,
    HasPosition = 0x0020_0000u,
    SubCode = 0x0010_0000u,
    SubCodeLength = 0x0008_0000u,
    Clockwise = 0x0004_0000u,
    CounterClockwise = 0x0002_0000u,
    TwoDimensional = 0x0001_0000u,

    LineColorEnable = 0x0000_8000u,
    AttributeColorEnable = 0x0000_4000u,
    Reserved13 = 0x0000_2000u,
    Maria = 0x0000_1000u,
    PixelXor = 0x0000_0800u,
    UseAv = 0x0000_0400u,
    Packed = 0x0000_0200u,
    PixelOverBit0 = 0x0000_0080u,
    PixelOverBit1 = 0x0000_0100u,
    /// <summary>
    /// PixelProcessor forces pixel bit 15 on when both bits are set and clears it when only
    /// PixelOverBit1 is set.
    /// </summary>
    PixelOverMask = 0x0000_0180u,
    PlutPosition = 0x0000_0040u,
    Background = 0x0000_0020u,
    NoBlock = 0x0000_0010u,
    PlutOffsetBit0 = 0x0000_0001u,
    PlutOffsetBit1 = 0x0000_0002u,
    PlutOffsetBit2 = 0x0000_0004u,
    PlutOffsetBit3 = 0x0000_0008u,
    PlutOffsetMask = 0x0000_000Fu
}

public enum CcbControl0 : uint
{
    None = 0u,
    /// <summary>
    /// Not marked Flags: the entries are masks over multi-bit fields and are tested with bitwise
    /// AND.
    /// </summary>
    B15PositionMask = 0xC0000000u,
    B0PositionMask = 0x3000_0000u,
    SwapHv = 0x0800_0000u,
    AscAll = 0x0400_0000u,
    Reserved25 = 0x0200_0000u,
    FrameBufferDataSubstitute = 0x0100_0000u,
    FrameBufferDataLsbMask = 0x00C0_0000u,
    PixelDecoderLsbMask = 0x0030_0000u
}

[Flags]
public enum CcbPreamble1 : uint
{
    None = 0u,
    NoSwap = 0x0000_4000u,
    LrForm = 0x0000_0800u
}
