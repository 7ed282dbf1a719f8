/*
 * Builds a daisy-chained PBUS packet by writing each slot's record back to back through device
 * writers that share a length counter passed by ref, then padding with 0xFF to a multiple of four.
 * The span overload writes only joypads. The InputDeviceSet overload checks the buffer and hands
 * the writing to the set. The device-type overload builds such a set first. The writers index the
 * span directly, so they rely on the 80-byte check in Encode.
 */
using System;

namespace BraraTec.Input;

public static class PbusChainEncoder
{
    /// <summary>
    /// Every Encode overload rejects a destination shorter than this, even when fewer bytes would
    /// be written.
    /// </summary>
    public const int MaxPacketSize = 80;
    /// <summary>
    /// Ends the chain for the decoder. No device header, and no joypad first byte (0x80 to 0x9F),
    /// has this value.
    /// </summary>
    public const byte PadByte = 255;

    /// <summary>Encodes controllers 1-8 as a daisy-chained PBUS packet.</summary>
    public static int Encode(ReadOnlySpan<ControllerState> controllers, Span<byte> destination)
    {
        if (destination.Length < MaxPacketSize)
            throw new ArgumentException($"The PBUS chain packet needs at least {MaxPacketSize} bytes.", nameof(destination));

        var length = 0;
        // Controllers past the eighth are ignored. With none, the packet is only padding and
        // Encode returns 4.
        var controllerCount = Math.Min(controllers.Length, 8);
        for (var index = 0; index < controllerCount; index++)
            WriteJoypad(controllers[index], destination, ref length);

        return Pad(destination, length);
    }

    /// <summary>Encodes every physical controller slot using the chosen device class in each slot.</summary>
    public static int Encode(InputDeviceSet devices, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(devices);
        if (destination.Length < MaxPacketSize)
            throw new ArgumentException($"The PBUS chain packet needs at least {MaxPacketSize} bytes.", nameof(destination));
        return devices.Encode(destination);
    }

    public static int Encode(
        ReadOnlySpan<InputDeviceType> devices,
        Span<byte> destination,
        ControllerState joypad = default,
        FlightstickState flightstick = default,
        MouseState mouse = default,
        LightgunState lightgun = default,
        ArcadeLightgunState arcadeLightgun = default,
        OrbatakTrackballState trackball = default,
        OrbatakButtonsState trackballButtons = default)
    {
        // Each slot up to eight gets its own device type but the same state for every device
        // class.
        var set = new InputDeviceSet();
        for (var slot = 0; slot < devices.Length && slot < 8; slot++)
        {
            set.SetDevice(slot, devices[slot]);
            set.SetJoypad(slot, joypad);
            set.SetFlightstick(slot, flightstick);
            set.SetMouse(slot, mouse);
            set.SetLightgun(slot, lightgun);
            set.SetArcadeLightgun(slot, arcadeLightgun);
            set.SetTrackball(slot, trackball);
            set.SetTrackballButtons(slot, trackballButtons);
        }
        return Encode(set, destination);
    }

    public static void WriteJoypad(ControllerState state, Span<byte> destination, ref int length)
    {
        // Bit 7 is always set, which lets the decoder recognise a joypad. Bits 4..0 hold Down, Up,
        // Right, Left and A.
        destination[length++] = (byte)(
            0x80 |
            (state.IsDown(ControllerButton.Down) ? 0x10 : 0) |
            (state.IsDown(ControllerButton.Up) ? 0x08 : 0) |
            (state.IsDown(ControllerButton.Right) ? 0x04 : 0) |
            (state.IsDown(ControllerButton.Left) ? 0x02 : 0) |
            (state.IsDown(ControllerButton.A) ? 0x01 : 0));

        // B, C, P, X, R and L occupy bits 7..2; bits 1 and 0 stay clear.
        destination[length++] = (byte)(
            (state.IsDown(ControllerButton.B) ? 0x80 : 0) |
            (state.IsDown(ControllerButton.C) ? 0x40 : 0) |
            (state.IsDown(ControllerButton.P) ? 0x20 : 0) |
            (state.IsDown(ControllerButton.X) ? 0x10 : 0) |
            (state.IsDown(ControllerButton.R) ? 0x08 : 0) |
            (state.IsDown(ControllerButton.L) ? 0x04 : 0));
    }

    public static void WriteFlightstick(FlightstickState state, Span<byte> destination, ref int length)
    {
        // Each axis is reduced to 10 bits. The three values are packed into the top 30 bits of the
        // four bytes after the 0x01 0x7B 0x08 header, with 0x02 in the lowest two bits, for nine
        // bytes in all.
        var horizontal = Position10(state.Horizontal);
        var vertical = Position10(state.Vertical);
        var twist = Position10(state.Twist);
        destination[length++] = 0x01;
        destination[length++] = 0x7B;
        destination[length++] = 0x08;
        // Example: a horizontal value of 512 (0x200) gives 0x80 here, and its low two bits, 00,
        // lead the next byte.
        destination[length++] = (byte)(horizontal >> 2);
        destination[length++] = (byte)(((horizontal & 0x003) << 6) | ((vertical & 0x3F0) >> 4));
        destination[length++] = (byte)(((vertical & 0x00F) << 4) | ((twist & 0x3C0) >> 6));
        destination[length++] = (byte)(((twist & 0x03F) << 2) | 0x02);
        destination[length++] = (byte)(
            (state.Fire ? 0x80 : 0) |
            (state.IsDown(ControllerButton.A) ? 0x40 : 0) |
            (state.IsDown(ControllerButton.B) ? 0x20 : 0) |
            (state.IsDown(ControllerButton.C) ? 0x10 : 0) |
            (state.IsDown(ControllerButton.Up) ? 0x08 : 0) |
            (state.IsDown(ControllerButton.Down) ? 0x04 : 0) |
            (state.IsDown(ControllerButton.Right) ? 0x02 : 0) |
            (state.IsDown(ControllerButton.Left) ? 0x01 : 0));
        destination[length++] = (byte)(
            (state.IsDown(ControllerButton.P) ? 0x80 : 0) |
            (state.IsDown(ControllerButton.X) ? 0x40 : 0) |
            (state.IsDown(ControllerButton.L) ? 0x20 : 0) |
            (state.IsDown(ControllerButton.R) ? 0x10 : 0));
    }

    public static void WriteMouse(MouseState state, Span<byte> destination, ref int length)
    {
        destination[length++] = 0x49;
        // Buttons fill the top four bits and deltas follow as 10-bit two's complement. DeltaY -1
        // gives 0xF here and, with DeltaX 0, 0xFC in the next byte.
        destination[length++] = (byte)((state.Left ? 0x80 : 0) | (state.Middle ? 0x40 : 0) | (state.Right ? 0x20 : 0) | (state.Shift ? 0x10 : 0) | ((state.DeltaY & 0x3C0) >> 6));
        destination[length++] = (byte)(((state.DeltaY & 0x3F) << 2) | ((state.DeltaX & 0x300) >> 8));
        destination[length++] = (byte)(state.DeltaX & 0xFF);
    }

    public static void WriteLightgun(LightgunState state, Span<byte> destination, ref int length)
    {
        var trigger = state.Trigger;
        uint counter;
        byte y;
        // Reload sends a zero counter with the trigger forced on and a zero low field. Otherwise
        // the low field is 0x1F.
        if (state.Reload)
        {
            counter = 0;
            trigger = true;
            y = 0x00;
        }
        else
        {
            counter = LightgunCounter(state.X, state.Y);
            y = 0x1F;
        }

        destination[length++] = 0x4D;
        // The 20-bit counter is split as follows: bit 19 here, bits 18..11 and 10..3 in the next
        // two bytes, and bits 2..0 above the five-bit field in the last byte.
        destination[length++] = (byte)((trigger ? 0x80 : 0) | (state.Option ? 0x08 : 0) | (byte)((counter & 0x080000) >> 19));
        destination[length++] = (byte)((counter & 0x07F800) >> 11);
        destination[length++] = (byte)((counter & 0x0007F8) >> 3);
        destination[length++] = (byte)(((counter & 0x000007) << 5) | y);
    }

    public static void WriteArcadeLightgun(ArcadeLightgunState state, Span<byte> destination, ref int length)
    {
        // When holstered, the position becomes 0,0 (counter 12835), the low field is 0, and bit 3
        // of the button byte is set.
        var x = state.Holster ? 0 : Math.Clamp(state.X, 0, 319);
        var y = state.Holster ? 0 : Math.Clamp(state.Y, 0, 239);
        var yCode = state.Holster ? (byte)0x00 : (byte)0x1F;
        var counter = LightgunCounter(x, y);

        destination[length++] = 0x4D;
        destination[length++] = (byte)(
            (state.Trigger ? 0x80 : 0) |
            (state.Service ? 0x40 : 0) |
            (state.Coins ? 0x20 : 0) |
            (state.Start ? 0x10 : 0) |
            (state.Holster ? 0x08 : 0) |
            (byte)((counter & 0x080000) >> 19));
        destination[length++] = (byte)((counter & 0x07F800) >> 11);
        destination[length++] = (byte)((counter & 0x0007F8) >> 3);
        destination[length++] = (byte)(((counter & 0x000007) << 5) | yCode);
    }

    public static void WriteOrbatakTrackball(OrbatakTrackballState state, Span<byte> destination, ref int length)
    {
        destination[length++] = 0x49;
        destination[length++] = (byte)((state.DeltaY & 0x3C0) >> 6);
        destination[length++] = (byte)(((state.DeltaY & 0x3F) << 2) | ((state.DeltaX & 0x300) >> 8));
        destination[length++] = (byte)(state.DeltaX & 0xFF);
    }

    public static void WriteOrbatakButtons(OrbatakButtonsState state, Span<byte> destination, ref int length)
    {
        // Two fixed bytes come first, then the flags. StartP1 is 0x02 and StartP2 is 0x04.
        destination[length++] = 0xC0;
        destination[length++] = 0x00;
        destination[length++] = (byte)((state.CoinP1 ? 0x20 : 0) | (state.CoinP2 ? 0x10 : 0) | (state.StartP1 ? 0x02 : 0) | (state.StartP2 ? 0x04 : 0) | (state.Service ? 0x01 : 0));
    }

    /// <summary>
    /// Examples: 0 gives (0 + 32768) / 64 = 512, 32767 gives 1023, and -32768 gives 0. Values
    /// outside the short range are clamped first.
    /// </summary>
    public static int Position10(int position)
        => Math.Clamp((Math.Clamp(position, short.MinValue, short.MaxValue) + 32768) / 64, 0, 1023);

    /// <summary>
    /// Example: 0,0 gives 12835, and 319,239 gives (3036973 + 10267) / 10 + 12835 = 317559, using
    /// integer division at each step.
    /// </summary>
    public static uint LightgunCounter(int x, int y)
    {
        x = Math.Clamp(x, 0, 319);
        y = Math.Clamp(y, 0, 239);
        return (uint)((((y * 12707) + (x * 1030 * 10 / 320)) / 10 + 12835) & 0xFFFFF);
    }

    /// <summary>
    /// At least one 0xFF is always written. A length of 16 becomes 20, and a length of 18 also
    /// becomes 20.
    /// </summary>
    public static int Pad(Span<byte> destination, int length)
    {
        do { destination[length++] = PadByte; }
        while ((length & 3) != 0);
        return length;
    }
}
