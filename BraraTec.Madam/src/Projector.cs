/*
 * Builds the final 16-bit pixel from processor bits 1-14, with bit 15 and bit 0 chosen by control
 * word 0 from the decoder, the cel origin, the processor or fixed values.
 */
namespace BraraTec.Madam;

public static class Projector
{
    public static ushort Apply(
        ushort decoderOutput,
        ushort processorOutput,
        ushort framePixel,
        CcbControl ccbFlags,
        uint ccbControl0,
        uint pre1,
        uint celOriginVh)
    {
        // With PlutPosition set, only the decoder's bits 15 and 0 seed the result; otherwise the
        // whole cel origin word does.
        uint zeroPosition = (ccbFlags & CcbControl.PlutPosition) != 0
            ? decoderOutput & 0x8001u
            : celOriginVh;

        if ((ccbControl0 & (uint)CcbControl0.SwapHv) != 0 &&
            (pre1 & (uint)CcbPreamble1.NoSwap) == 0)
        {
            // Exchanges bit 15 and bit 0, e.g. 0x8000 becomes 0x0001.
            zeroPosition = (zeroPosition >> 15) | ((zeroPosition & 1u) << 15);
        }

        uint fifteenPosition = ccbControl0 & (uint)CcbControl0.B15PositionMask;
        // A PixelDecoder selection, or any unnamed selection, leaves bit 15 as it came.
        switch ((B15Position)fifteenPosition)
        {
            case B15Position.Zero:
                zeroPosition &= ~0x00008000u;
                break;
            case B15Position.One:
                zeroPosition |= 0x00008000u;
                break;
        }

        uint zeroPositionBit0 = ccbControl0 & (uint)CcbControl0.B0PositionMask;
        // PixelProcessor copies the processor's bit 0; a PixelDecoder selection leaves bit 0
        // unchanged.
        switch ((B0Position)zeroPositionBit0)
        {
            case B0Position.PixelProcessor:
                zeroPosition &= ~1u;
                zeroPosition |= processorOutput & 1u;
                break;
            case B0Position.Zero:
                zeroPosition &= ~1u;
                break;
            case B0Position.One:
                zeroPosition |= 1u;
                break;
        }

        // The processor output's bits 0 and 15 are dropped so that only the bits chosen above fill
        // those positions.
        return (ushort)((processorOutput & 0x7FFE) | zeroPosition);
    }
}
