/*
 * Builds the fixed 16-byte PBUS packet from up to six joypads. It clears the packet, writes fixed
 * bytes at 0–1 and 12–13, then packs each controller into two bytes at a fixed offset. LowByte and
 * HighByte map the buttons to bits. PbusSource uses this path only when no port has a peripheral
 * and at most six ports are active.
 */
using BraraTec.Core;

namespace BraraTec.Input;

public static class PbusEncoder
{
    public const int PacketSize = 16;
    public const int MaxControllers = 6;
    public const int MaxPorts = 8;

    public static void Encode(
        ReadOnlySpan<ControllerState> controllers,
        Span<byte> destination)
    {
        if (destination.Length < PacketSize)
        {
            throw new ArgumentException(
                $"The PBUS packet needs {PacketSize} bytes.",
                nameof(destination)
            );
        }

        // Clears all 16 bytes, so unused controller slots stay zero; bytes past 16 are untouched.
        destination[..PacketSize].Clear();
        destination[0] = 0b0000_0000;
        destination[1] = 0b0100_1000;
        destination[12] = 0x00;
        destination[13] = 0x80;
        // Controllers beyond the sixth are dropped.
        var count = Math.Min(controllers.Length, MaxControllers);
        for (var index = 0; index < count; index++)
        {
            var controller = controllers[index];
            // Controllers 0–4 go to bytes 2–11, and the sixth skips the fixed bytes 12–13 to land
            // at bytes 14–15.
            var offset = index switch
            {
                0 => 2,
                1 => 4,
                2 => 6,
                3 => 8,
                4 => 10,
                _ => 14,
            };
            destination[offset] = LowByte(controller);
            destination[offset + 1] = HighByte(controller);
        }
    }

    private static byte LowByte(ControllerState state)
    {
        // Bits 0 and 1 are always zero.
        return (byte)(
            0
            | (state.IsDown(ControllerButton.L) ? (1 << 2) : 0)
            | (state.IsDown(ControllerButton.R) ? (1 << 3) : 0)
            | (state.IsDown(ControllerButton.X) ? (1 << 4) : 0)
            | (state.IsDown(ControllerButton.P) ? (1 << 5) : 0)
            | (state.IsDown(ControllerButton.C) ? (1 << 6) : 0)
            | (state.IsDown(ControllerButton.B) ? (1 << 7) : 0));
    }

    private static byte HighByte(ControllerState state)
    {
        // Bit 7 is always set and bits 5–6 are always zero, e.g. A plus Up gives 0x89.
        return (byte)(
            0
            | (state.IsDown(ControllerButton.A) ? (1 << 0) : 0)
            | (state.IsDown(ControllerButton.Left) ? (1 << 1) : 0)
            | (state.IsDown(ControllerButton.Right) ? (1 << 2) : 0)
            | (state.IsDown(ControllerButton.Up) ? (1 << 3) : 0)
            | (state.IsDown(ControllerButton.Down) ? (1 << 4) : 0)
            | (1 << 7));
    }
}
