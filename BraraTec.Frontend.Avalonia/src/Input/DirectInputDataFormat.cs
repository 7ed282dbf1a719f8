/*
 * Builds, in unmanaged memory, a device data-format description that lays out 8 axes, 4 POV hats
 * and 128 buttons in one fixed record, and exposes its address through Pointer. Create fills three
 * blocks in order: the GUID table, the per-object descriptors that point into it, and the header
 * that points at the descriptors. The header is only usable while all three blocks live, so the
 * instance owns them until Dispose frees them. The Read methods copy values back out for
 * inspection.
 */
using System.Runtime.InteropServices;

namespace BraraTec.Frontend.Avalonia.Input;

internal sealed class DirectInputDataFormat : IDisposable
{
    internal const int AxisCount = 8;
    internal const int PovCount = 4;
    internal const int ButtonCount = 128;
    internal const int ObjectCount = AxisCount + PovCount + ButtonCount;
    internal const int DataSize = 272;
    internal const int AxisOffset = 0;
    /// <summary>
    /// Axes take four bytes each, so POV values start at byte 32 and buttons at byte 48 (32 + 4 ×
    /// 4).
    /// </summary>
    internal const int PovOffset = AxisCount * sizeof(int);
    internal const int ButtonOffset = PovOffset + PovCount * sizeof(uint);
    private const uint AbsAxisFlag = 0x00000001;
    private const uint AxisType = 0x00000003;
    private const uint ButtonType = 0x0000000C;
    private const uint PovType = 0x00000010;
    private const uint AnyInstance = 0x00FFFF00;
    private const uint OptionalFlag = 0x80000000;
    private const uint AspectPosition = 0x00000100;

    /// <summary>
    /// Descriptors hold addresses into an unmanaged copy of this table, not these managed values,
    /// so the order of entries fixes what each guidIndex refers to.
    /// </summary>
    private static readonly Guid[] GuidTable =
    [
        new Guid("A36D02E0-C9F3-11CF-BFC7-444553540000"),
        new Guid("A36D02E1-C9F3-11CF-BFC7-444553540000"),
        new Guid("A36D02E2-C9F3-11CF-BFC7-444553540000"),
        new Guid("A36D02F4-C9F3-11CF-BFC7-444553540000"),
        new Guid("A36D02F5-C9F3-11CF-BFC7-444553540000"),
        new Guid("A36D02E3-C9F3-11CF-BFC7-444553540000"),
        new Guid("A36D02E4-C9F3-11CF-BFC7-444553540000"),
        new Guid("A36D02F2-C9F3-11CF-BFC7-444553540000")
    ];

    /// <summary>
    /// Each pointer field holds one HGlobal block owned by this instance; zero means not allocated
    /// or already freed.
    /// </summary>
    private nint _header;
    private nint _objects;
    private nint _guids;
    private bool _disposed;

    private DirectInputDataFormat()
    {
    }

    internal nint Pointer => _header;

    internal static DirectInputDataFormat Create()
    {
        var format = new DirectInputDataFormat();
        var guidSize = Marshal.SizeOf<Guid>();
        // The GUID block is written first because WriteObject computes each descriptor's GUID
        // pointer from _guids.
        format._guids = Marshal.AllocHGlobal(guidSize * GuidTable.Length);
        for (var index = 0; index < GuidTable.Length; index++)
            Marshal.StructureToPtr(GuidTable[index], nint.Add(format._guids, index * guidSize), false);

        var objectDataFormatSize = Marshal.SizeOf<DidObjectDataFormat>();
        format._objects = Marshal.AllocHGlobal(objectDataFormatSize * ObjectCount);
        var objectIndex = 0;
        for (var axis = 0; axis < AxisCount; axis++)
            format.WriteObject(objectIndex++, axis, (uint)(axis * sizeof(int)), AxisType, AspectPosition);
        for (var pov = 0; pov < PovCount; pov++)
            format.WriteObject(objectIndex++, guidIndex: 7, offset: (uint)(PovOffset + pov * sizeof(uint)), PovType);
        for (var button = 0; button < ButtonCount; button++)
            format.WriteObject(objectIndex++, guidIndex: -1, offset: (uint)(ButtonOffset + button), ButtonType);

        var dataFormat = new DidDataFormat
        {
            Size = (uint)Marshal.SizeOf<DidDataFormat>(),
            ObjectSize = (uint)objectDataFormatSize,
            Flags = AbsAxisFlag,
            DataSize = DataSize,
            ObjectCount = ObjectCount,
            Objects = format._objects
        };
        // The header is allocated last because it stores the descriptor block's address in
        // Objects.
        format._header = Marshal.AllocHGlobal(Marshal.SizeOf<DidDataFormat>());
        Marshal.StructureToPtr(dataFormat, format._header, false);
        return format;
    }

    internal DidDataFormat ReadHeader()
        => Marshal.PtrToStructure<DidDataFormat>(_header);

    internal DidObjectDataFormat ReadObject(int index)
        => Marshal.PtrToStructure<DidObjectDataFormat>(nint.Add(_objects, index * Marshal.SizeOf<DidObjectDataFormat>()));

    internal Guid ReadGuid(int index)
        => Marshal.PtrToStructure<Guid>(nint.Add(_guids, index * Marshal.SizeOf<Guid>()));

    public void Dispose()
    {
        // A second Dispose returns here, so no block is freed twice.
        if (_disposed)
            return;
        _disposed = true;
        nint[] allocations = [_header, _objects, _guids];
        foreach (var allocation in allocations)
        {
            if (allocation != nint.Zero)
                Marshal.FreeHGlobal(allocation);
        }
        // Zeroing the fields makes Pointer return zero after disposal.
        _header = nint.Zero;
        _objects = nint.Zero;
        _guids = nint.Zero;
    }

    private void WriteObject(int index, int guidIndex, uint offset, uint type, uint flags = 0)
    {
        var descriptor = new DidObjectDataFormat
        {
            Guid = guidIndex < 0 ? nint.Zero : nint.Add(_guids, guidIndex * Marshal.SizeOf<Guid>()),
            Offset = offset,
            Type = type | AnyInstance | OptionalFlag,
            Flags = flags
        };
        Marshal.StructureToPtr(descriptor, nint.Add(_objects, index * Marshal.SizeOf<DidObjectDataFormat>()), false);
    }
}
