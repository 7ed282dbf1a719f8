/*
 * Reads joypad states out of a PBUS packet. A packet starting 0x00 0x48 uses a fixed layout with
 * slots 0 to 5 at set offsets. Any other packet is walked as the chain PbusChainEncoder writes:
 * records headed 0x49, 0x4D, 0xC0 or the 0x01 0x7B 0x08 flightstick header are stepped over by
 * length, and only joypads count as slots. Decode fills eight slots in one pass, while
 * DecodeController and IsConnected re-walk the chain from the start on each call.
 */
using System;
using System.Text;

namespace BraraTec.Input;

public static class PbusDecoder
{
    /// <summary>
    /// Slots with no joypad in the packet come back empty.
    /// </summary>
    public static ControllerState[] Decode(ReadOnlySpan<byte> packet)
    {
        var result = new ControllerState[8];
        Decode(packet, result);
        return result;
    }

    public static void Decode(ReadOnlySpan<byte> packet, Span<ControllerState> destination)
    {
        // Only the first eight entries are written; any further entries are left untouched.
        if (destination.Length < 8)
            throw new ArgumentException($"The decoder needs {8} controller slots.", nameof(destination));

        if (IsFixedLayout(packet))
        {
            for (var slot = 0; slot < 8; slot++)
                destination[slot] = DecodeController(packet, slot);
            return;
        }

        DecodeChain(packet, destination);
    }

    /// <summary>
    /// A packet of fewer than two bytes is treated as a chain, so an empty packet gives eight
    /// cleared slots.
    /// </summary>
    private static bool IsFixedLayout(ReadOnlySpan<byte> packet) => packet.Length >= 2 && packet[0] == 0x00 && packet[1] == 0x48;

    /// <summary>Reverses PbusChainEncoder for the daisy-chained PBUS input path.</summary>
    private static void DecodeChain(ReadOnlySpan<byte> packet, Span<ControllerState> destination)
    {
        // Cleared first because the walk may stop before reaching later slots.
        destination[..8].Clear();
        var slot = 0;
        var offset = 0;
        while (offset < packet.Length && slot < 8)
        {
            var marker = packet[offset];
            // Bytes after the first pad byte are ignored.
            if (marker == PbusChainEncoder.PadByte)
                break;
            // Non-joypad devices are skipped by their packet length.
            if (marker == 0x01 && offset + 2 < packet.Length && packet[offset + 1] == 0x7B && packet[offset + 2] == 0x08)
            {
                // The nine bytes are the three-byte header, four axis bytes and two button bytes.
                offset += 9;
                continue;
            }
            if (marker == 0x49) { offset += 4; continue; }
            if (marker == 0x4D) { offset += 5; continue; }
            if (marker == 0xC0) { offset += 3; continue; }
            // A byte with bits 7 and 6 both clear, or a joypad cut off after its first byte, ends
            // the walk. The remaining slots stay cleared.
            if ((marker & 0xC0) == 0 || offset + 1 >= packet.Length)
                break;

            var buttons = ControllerButton.None;
            if ((marker & 0x01) != 0) buttons |= ControllerButton.A;
            if ((marker & 0x02) != 0) buttons |= ControllerButton.Left;
            if ((marker & 0x04) != 0) buttons |= ControllerButton.Right;
            if ((marker & 0x08) != 0) buttons |= ControllerButton.Up;
            if ((marker & 0x10) != 0) buttons |= ControllerButton.Down;

            var second = packet[offset + 1];
            if ((second & 0x80) != 0) buttons |= ControllerButton.B;
            if ((second & 0x40) != 0) buttons |= ControllerButton.C;
            if ((second & 0x20) != 0) buttons |= ControllerButton.P;
            if ((second & 0x10) != 0) buttons |= ControllerButton.X;
            if ((second & 0x08) != 0) buttons |= ControllerButton.R;
            if ((second & 0x04) != 0) buttons |= ControllerButton.L;

            // Only joypads take a slot, so a flightstick followed by a joypad puts the joypad in
            // slot 0.
            destination[slot++] = new ControllerState(buttons);
            offset += 2;
        }
    }

    public static ControllerState DecodeController(ReadOnlySpan<byte> packet, int slot)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, 8);

        // In a chain, slot n is the (n+1)th joypad, not the (n+1)th device.
        if (!IsFixedLayout(packet))
            return DecodeChainController(packet, slot);

        // The fixed layout has only six slots.
        if (slot >= 6)
            return ControllerState.Empty;

        // Slots 0 to 4 sit two bytes apart starting at offset 2. Slot 5 is at 14, so bytes 12 and
        // 13 are not read.
        var offset = OffsetForSlot(slot);
        // A packet too short for the slot reads as empty instead of throwing.
        if (packet.Length < offset + 2)
            return ControllerState.Empty;

        var first = packet[offset];
        var second = packet[offset + 1];

        var buttons = ControllerButton.None;
        // The fixed layout reverses the chain's byte order: B..L are in the first byte, and A plus
        // the directions are in the second.
        if ((first & 0x04) != 0) buttons |= ControllerButton.L;
        if ((first & 0x08) != 0) buttons |= ControllerButton.R;
        if ((first & 0x10) != 0) buttons |= ControllerButton.X;
        if ((first & 0x20) != 0) buttons |= ControllerButton.P;
        if ((first & 0x40) != 0) buttons |= ControllerButton.C;
        if ((first & 0x80) != 0) buttons |= ControllerButton.B;

        if ((second & 0x01) != 0) buttons |= ControllerButton.A;
        if ((second & 0x02) != 0) buttons |= ControllerButton.Left;
        if ((second & 0x04) != 0) buttons |= ControllerButton.Right;
        if ((second & 0x08) != 0) buttons |= ControllerButton.Up;
        if ((second & 0x10) != 0) buttons |= ControllerButton.Down;

        return new ControllerState(buttons);
    }


    private static ControllerState DecodeChainController(ReadOnlySpan<byte> packet, int slot)
    {
        var offset = ChainJoypadOffset(packet, slot);
        if (offset < 0)
            return ControllerState.Empty;

        // ChainJoypadOffset has already confirmed that both joypad bytes exist.
        var marker = packet[offset];
        var buttons = ControllerButton.None;
        if ((marker & 0x01) != 0) buttons |= ControllerButton.A;
        if ((marker & 0x02) != 0) buttons |= ControllerButton.Left;
        if ((marker & 0x04) != 0) buttons |= ControllerButton.Right;
        if ((marker & 0x08) != 0) buttons |= ControllerButton.Up;
        if ((marker & 0x10) != 0) buttons |= ControllerButton.Down;
        var second = packet[offset + 1];
        if ((second & 0x80) != 0) buttons |= ControllerButton.B;
        if ((second & 0x40) != 0) buttons |= ControllerButton.C;
        if ((second & 0x20) != 0) buttons |= ControllerButton.P;
        if ((second & 0x10) != 0) buttons |= ControllerButton.X;
        if ((second & 0x08) != 0) buttons |= ControllerButton.R;
        if ((second & 0x04) != 0) buttons |= ControllerButton.L;
        return new ControllerState(buttons);
    }

    /// <summary>Offset of the joypad in the requested chain slot, or -1 when the chain has none there.</summary>
    private static int ChainJoypadOffset(ReadOnlySpan<byte> packet, int slot)
    {
        // current counts joypads only; other records advance offset without changing it.
        var current = 0;
        var offset = 0;
        while (offset < packet.Length)
        {
            var marker = packet[offset];
            if (marker == PbusChainEncoder.PadByte)
                break;
            // A 0x01 byte without the full header falls through and ends the walk, because its top
            // two bits are clear.
            if (marker == 0x01 && offset + 2 < packet.Length && packet[offset + 1] == 0x7B && packet[offset + 2] == 0x08)
                offset += 9;
            else if (marker == 0x49)
                offset += 4;
            else if (marker == 0x4D)
                offset += 5;
            else if (marker == 0xC0)
                offset += 3;
            else
            {
                if ((marker & 0xC0) == 0 || offset + 1 >= packet.Length)
                    break;
                // Example: for 0x81 0x00, then 0x49 with three delta bytes, then 0x84 0x00 0xFF,
                // slot 1 returns 6. Slot 2 reaches the pad byte and gives -1.
                if (current == slot)
                    return offset;
                current++;
                offset += 2;
            }
        }
        return -1;
    }

    public static bool IsConnected(ReadOnlySpan<byte> packet, int slot)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, 8);
        if (!IsFixedLayout(packet))
            return ChainJoypadOffset(packet, slot) >= 0;
        // Slots 6 and 7 never report as connected in the fixed layout.
        if (slot >= 6)
            return false;
        var offset = OffsetForSlot(slot);
        // In the fixed layout, connection is read from bit 7 of the slot's second byte.
        return packet.Length >= offset + 2 && (packet[offset + 1] & 0x80) != 0;
    }

    /// <summary>
    /// Output is comma separated with no spaces, in ButtonOrder's order. For example, A plus Up
    /// gives "A,Up".
    /// </summary>
    public static string FormatButtons(ControllerState state)
    {
        if (state.Buttons == ControllerButton.None)
            return "None";

        var builder = new StringBuilder();
        // Only the eleven flags in ButtonOrder are printed; any other set bit adds no text.
        foreach (var button in ButtonOrder)
        {
            if ((state.Buttons & button) == 0)
                continue;
            if (builder.Length > 0)
                builder.Append(',');
            builder.Append(button.ToString());
        }

        return builder.ToString();
    }

    /// <summary>
    /// Both callers reject slots 6 and 7 first, so the default arm only ever serves slot 5.
    /// </summary>
    private static int OffsetForSlot(int slot) => slot switch
    {
        0 => 2,
        1 => 4,
        2 => 6,
        3 => 8,
        4 => 10,
        _ => 14
    };

    private static readonly ControllerButton[] ButtonOrder =
    {
        ControllerButton.A,
        ControllerButton.B,
        ControllerButton.C,
        ControllerButton.P,
        ControllerButton.X,
        ControllerButton.L,
        ControllerButton.R,
        ControllerButton.Up,
        ControllerButton.Down,
        ControllerButton.Left,
        ControllerButton.Right
    };
}
