using System.Runtime.InteropServices;

namespace BraraTec.Frontend.Avalonia.Input;

/// <summary>Axis order a DirectInput pad reports: triggers on axes 2/5 (classic) or the right stick there (PlayStation).</summary>
internal enum DirectInputLayout
{
    Classic,
    PlayStation,
}

/// <summary>The native DIDATAFORMAT header.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DidDataFormat
{
    public uint Size;
    public uint ObjectSize;
    public uint Flags;
    public uint DataSize;
    public uint ObjectCount;
    public nint Objects;
}

/// <summary>The native DIOBJECTDATAFORMAT: one object of the device state layout.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DidObjectDataFormat
{
    public nint Guid;
    public uint Offset;
    public uint Type;
    public uint Flags;
}

/// <summary>The native DIPROPRANGE: a DIPROPHEADER followed by the axis range.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DidPropertyRange
{
    public uint Size;
    public uint HeaderSize;
    public uint Object;
    public uint How;
    public int Minimum;
    public int Maximum;
}
