/*
 * Emulates a unit that fills or copies 512-word VRAM pages when the bus writes to it. A colour
 * command stores the fill colour, SetSource latches a source page, and a copy command latches a
 * destination page and copies from the source page into it. A value of all ones writes whole
 * words, and any other value acts as a per-bit mask. When true high resolution is enabled, each
 * operation also reaches three more planes, spaced one VRAM size apart.
 */
using System;
using BraraTec.Core;
namespace BraraTec.Sport;

public sealed class Sport : ISportBus, IStateSection {
    private readonly IRam _ram;
    private readonly CompatibilityState? _compatibility;
    /// <summary>
    /// Set only by the colour command, Reset or Load, and read by both fill paths.
    /// </summary>
    private uint _color;
    private uint _source;
    private uint _destination;

    private uint VramOffset => (uint)_ram.Layout.VramBase;
    private int VramPlaneSize => _ram.Layout.VramSize;
    /// <summary>
    /// Word-index mask for one plane, used to wrap page addresses. For example, a 0x20000-byte
    /// plane gives 0x7FFF.
    /// </summary>
    private uint VramWordsMask =>
        (uint)(_ram.Layout.VramSize / sizeof(uint) - 1);

    public Sport(IRam ram, CompatibilityState? compatibility = null) {
        ArgumentNullException.ThrowIfNull(ram);
        _ram = ram;
        _compatibility = compatibility;
    }

    /// <summary>
    /// Without a compatibility state, only plane 0 is touched.
    /// </summary>
    private bool TrueHighResolutionMode => _compatibility?.TrueHighResolution ?? false;

    public uint Color => _color;
    public uint Source => _source;
    public uint Destination => _destination;

    public uint Id => 0x06;
    public ushort Version => 1;

    /// <summary>
    /// Clears the three registers only and leaves VRAM contents as they are.
    /// </summary>
    public void Reset() {
        _color = 0;
        _source = 0;
        _destination = 0;
    }

    /// <summary>
    /// Shifting the page number left by 7 gives a word index, masked into one plane. For example,
    /// offset 3 gives word 384, at byte VramOffset + 1536. The method always returns 0.
    /// </summary>
    public uint SetSource(uint offset) {
        _source = (offset << 7) & VramWordsMask;
        return 0;
    }

    public void WriteAccess(uint offset, uint value) {
        // The bits above the low 11 select the command, and the low 11 bits carry the page number.
        // Offsets that match none of the three patterns are ignored.
        if ((offset & 0xFFFFF800u) == 0x00004000u) {
            // FILLVRAM
            var address = ((offset & 0x7FFu) << 7) & VramWordsMask;
            // All ones means an unmasked fill, so the current words are never read.
            if (value == 0xFFFFFFFFu) {
                for (uint i = 0; i < 512; ++i) {
                    _ram.Write32(VramOffset + ((address + i) << 2), _color);
                }

                // Plane 0 must be filled first because CopyPage reads from plane 0, which gives
                // planes 1 to 3 the new colour.
                if (TrueHighResolutionMode) {
                    for (var plane = 1; plane < 4; ++plane) {
                        CopyPage(address, address, plane * VramPlaneSize);
                    }
                }
            } else {
                for (uint i = 0; i < 512; ++i) {
                    var va = VramOffset + ((address + i) << 2);
                    var cur = _ram.Read32(va);
                    // Masked merge: each bit set in value takes the colour's bit, and each
                    // clear bit keeps the current word's bit. For example, cur 0xFF, colour 0x00 and
                    // mask 0x0F give 0xF0.
                    _ram.Write32(va, ((((cur ^ _color) & value)) ^ cur));
                }

                if (TrueHighResolutionMode) {
                    for (var plane = 1; plane < 4; ++plane) {
                        for (uint i = 0; i < 512; ++i) {
                            var va = VramOffset + (uint)(plane * VramPlaneSize) + ((address + i) << 2);
                            var cur = _ram.Read32(va);
                            _ram.Write32(va, ((((cur ^ _color) & value)) ^ cur));
                        }
                    }
                }
            }
        } else if ((offset & 0xFFFFF800u) == 0u) {
            // COPYVRAM
            _destination = ((offset & 0x7FFu) << 7) & VramWordsMask;
            // The destination is latched before the mode check, so both masked and unmasked copies
            // update Destination.
            if (value == 0xFFFFFFFFu) {
                CopyPage(_destination, _source, 0);

                if (TrueHighResolutionMode) {
                    for (var plane = 1; plane < 4; ++plane) {
                        // Unlike the fill, each extra plane copies within itself, from its own
                        // source page to its own destination page.
                        CopyPagePlane(_destination, _source, plane * VramPlaneSize);
                    }
                }
            } else {
                for (uint i = 0; i < 512; ++i) {
                    var da = VramOffset + ((_destination + i) << 2);
                    var sourceWord = _ram.Read32(VramOffset + ((_source + i) << 2));
                    var cur = _ram.Read32(da);
                    // Same masked merge as the fill, with the source word in place of the colour.
                    // Set mask bits take the source and clear bits keep the destination.
                    _ram.Write32(da, ((((cur ^ sourceWord) & value)) ^ cur));
                }

                if (TrueHighResolutionMode) {
                    for (var plane = 1; plane < 4; ++plane) {
                        for (uint i = 0; i < 512; ++i) {
                            var da = VramOffset + (uint)(plane * VramPlaneSize) + ((_destination + i) << 2);
                            var sourceWord = _ram.Read32(VramOffset + (uint)(plane * VramPlaneSize) + ((_source + i) << 2));
                            var cur = _ram.Read32(da);
                            _ram.Write32(da, ((((cur ^ sourceWord) & value)) ^ cur));
                        }
                    }
                }
            }
        } else if ((offset & 0xFFFFF800u) == 0x00002000u) {
            // COLOR
            _color = value;
        }
    }

    /// <summary>
    /// Reads from plane 0 and writes to the plane at destinationPlaneOffset. With an offset of 0,
    /// this is a plain copy inside plane 0.
    /// </summary>
    private void CopyPage(uint destinationPage, uint sourcePage, int destinationPlaneOffset) {
        for (uint i = 0; i < 512; ++i) {
            var value = _ram.Read32(VramOffset + ((sourcePage + i) << 2));
            _ram.Write32(VramOffset + (uint)destinationPlaneOffset + ((destinationPage + i) << 2), value);
        }
    }

    /// <summary>
    /// Both the read and the write are shifted by planeOffset, so the copy stays within one plane.
    /// </summary>
    private void CopyPagePlane(uint destinationPage, uint sourcePage, int planeOffset) {
        for (uint i = 0; i < 512; ++i) {
            var value = _ram.Read32(VramOffset + (uint)planeOffset + ((sourcePage + i) << 2));
            _ram.Write32(VramOffset + (uint)planeOffset + ((destinationPage + i) << 2), value);
        }
    }

    /// <summary>
    /// Load must read the fields back in this same order: colour, source, then destination.
    /// </summary>
    public void Save(IStateWriter writer) {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteUInt32(_color);
        writer.WriteUInt32(_source);
        writer.WriteUInt32(_destination);
    }

    public void Load(IStateReader reader) {
        ArgumentNullException.ThrowIfNull(reader);
        _color = reader.ReadUInt32();
        _source = reader.ReadUInt32();
        _destination = reader.ReadUInt32();
    }
}
