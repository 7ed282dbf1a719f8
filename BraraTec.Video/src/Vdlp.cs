/*
 * Runs a video display list processor once per scanline. Each DoLine call may run the next list
 * entry from VRAM, which updates the 32-pen colour tables, the background, the output control,
 * both bitmap addresses, the row width and how many lines the entry lasts. It then copies the
 * bitmap row and those tables into the frame's line records through one of three paths chosen by
 * the compatibility flags. Reset writes a startup list into VRAM and points the head at it.
 * ProcessVdl changes the head, which takes effect at the next forced reload. Save and Load persist
 * every field, and Load also accepts older layouts.
 */
using System.Runtime.CompilerServices;
using BraraTec.Core;


namespace BraraTec.Video;
/// <summary>Video display list processor. Parses display lists from VRAM.</summary>
public sealed class Vdlp : IVdlp, IStateSection
{
    /// <summary>
    /// A list word with the top bit set is a control word; otherwise it is a palette word, and the
    /// masks and shifts below take its pen index (0 to 31) and its three 8-bit components.
    /// </summary>
    private const uint VdlControl       = 0x80000000u;
    private const uint VdlBackground    = 0xE0000000u;
    private const uint VdlRgbControlMask= 0x60000000u;
    private const uint VdlPenMask       = 0x1F000000u;
    private const uint VdlRedMask       = 0x00FF0000u;
    private const uint VdlGreenMask     = 0x0000FF00u;
    private const uint VdlBlueMask      = 0x000000FFu;
    private const int VdlPenShift       = 24;
    private const int VdlRedShift       = 16;
    private const int VdlGreenShift     = 8;

    /// <summary>
    /// Indexed by bits 23 to 25 of an entry's control word to give the modulo, the pixel count per
    /// bitmap row; indices 5 to 7 give 320.
    /// </summary>
    private static readonly uint[] PixelsPerLine =
        { 320, 384, 512, 640, 1024, 320, 320, 320 };

    /// <summary>Startup display list written to VRAM on reset.</summary>
    private static readonly uint[] StartupVdl =
    [
        0x00004410u, 0x002c0000u, 0x002c0000u, 0x002b0098u, 0x00000000u, 0x01080808u, 0x02101010u, 0x03191919u,
        0x04212121u, 0x05292929u, 0x06313131u, 0x073a3a3au, 0x08424242u, 0x094a4a4au, 0x0a525252u, 0x0b5a5a5au,
        0x0c636363u, 0x0d6b6b6bu, 0x0e737373u, 0x0f7b7b7bu, 0x10848484u, 0x118c8c8cu, 0x12949494u, 0x139c9c9cu,
        0x14a5a5a5u, 0x15adadadu, 0x16b5b5b5u, 0x17bdbdbdu, 0x18c5c5c5u, 0x19cececeu, 0x1ad6d6d6u, 0x1bdededeu,
        0x1ce6e6e6u, 0x1defefefu, 0x1ef8f8f8u, 0x1fffffffu, 0xe0010101u, 0xc001002cu, 0x002180efu, 0x002c0000u,
        0x002c0000u, 0x002b00a8u, 0x00000000u, 0x002c0000u, 0x002c0000u, 0x002b0000u,
    ];

        private readonly IRam _ram;
    private readonly CompatibilityState _compatibility;
    /// <summary>
    /// Colour tables indexed by the five-bit pen number, so each has 32 entries; they are copied
    /// into a line record only while video DMA is on.
    /// </summary>
    private readonly byte[] _clutB = new byte[32];
    private readonly byte[] _clutG = new byte[32];
    private readonly byte[] _clutR = new byte[32];

    private uint _background;
    private uint _headVdl;
    private uint _nextVdl;
    private uint _currentVdl;
    /// <summary>
    /// These are VRAM-relative halfword addresses. Rows are read from _previousBitmap, which
    /// follows _currentBitmap unless bit 0x20000 of the control word is set.
    /// </summary>
    private uint _currentBitmap;
    private uint _previousBitmap;
    private uint _outControl;
    private uint _clutDma;
    /// <summary>
    /// _lineDelay drops by one in each DoLine call, and the next entry runs once it is zero or
    /// below; _persistLength keeps the count that was last loaded.
    /// </summary>
    private int _lineDelay;
    private int _persistLength;
    private int _forceLine;
    private uint _modulo = 320;
    /// <summary>
    /// List and bitmap addresses are masked with VramMask and then offset by VramBase before RAM is
    /// touched, so they wrap inside VRAM.
    /// </summary>
    private uint VramOffset => (uint)_ram.Layout.VramBase;
    private uint VramPlaneSize => (uint)_ram.Layout.VramSize;
    private uint VramMask => _ram.Layout.VramSizeMask;
    private VideoRegionProfile _region = VideoRegionProfile.Ntsc;

    public VideoRegionProfile Region
    {
        get => _region;
        set
        {
            // DoLine reads StartScanline, Height and Width from the region on every line, so null
            // is rejected here.
            ArgumentNullException.ThrowIfNull(value);
            _region = value;
        }
    }

    public Vdlp(IRam ram, CompatibilityState? compatibility = null)
    {
        ArgumentNullException.ThrowIfNull(ram);
        _ram = ram;
        _compatibility = compatibility ?? new CompatibilityState();
        // Reset writes the startup list into RAM, so constructing an instance already changes VRAM
        // contents.
        Reset();
    }

    public uint HeadVdl => _headVdl;
    public uint CurrentVdl => _currentVdl;
    public uint CurrentBitmap => _currentBitmap;
    public uint PreviousBitmap => _previousBitmap;
    public uint Modulo => _modulo;
    public uint OutControl => _outControl;
    public uint Background => _background;
    public uint ClutDma => _clutDma;
    public int LineDelay => _lineDelay;

    /// <summary>
    /// Both callbacks are optional, and a null one counts as enabled. ClutDmaEnabled gates list
    /// execution for a line, and VideoDmaEnabled gates copying bitmap pixels.
    /// </summary>
    public Func<bool>? ClutDmaEnabled { get; set; }
    public Func<bool>? VideoDmaEnabled { get; set; }

    public uint Id => 7;
    /// <summary>
    /// Version 4 matches the layout Save writes and the RGB888 background that ConvertBackground
    /// passes through unchanged.
    /// </summary>
    public ushort Version => 4;

    public void Reset()
    {
        _background = 0;
        _headVdl = 0xb0_000;   // = 720896
        _nextVdl = 0xb0_000;
        _modulo = 320;
        _currentVdl = 0;
        _currentBitmap = 0;
        _previousBitmap = 0;
        _outControl = 0;
        _clutDma = 0;
        _lineDelay = 0;
        _persistLength = 0;
        _forceLine = 0;

        // Write startup display list to VRAM
        for (uint i = 0; i < StartupVdl.Length; i++)
            _ram.Write32((_headVdl + i * 4) + VramOffset, StartupVdl[i]);

        // Default clut: gray ramp
        for (int i = 0; i < 32; i++)
        {
            // Widens five bits to eight by repeating the top three bits: i=16 gives 128|4=132, and
            // i=31 gives 248|7=255.
            byte v = (byte)((i & 31) << 3 | (i >> 2 & 7));
            _clutB[i] = _clutG[i] = _clutR[i] = v;
        }
    }

    /// <summary>
    /// Only stores the new head. The list there first runs at the forced reload on scanline
    /// _forceLine, which is set to 0 at the start of every frame.
    /// </summary>
    public void ProcessVdl(uint address) => _headVdl = address;

    public void DoLine(int line2X, VdlFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        int scanline = line2X & 2047;
        if (scanline == 0)
        {
            _lineDelay = 0;
            _forceLine = 0;
        }

        if (ClutDmaEnabled?.Invoke() ?? true)
        {
            // At the forced-reload scanline, processing restarts from the head list. If that
            // entry's line count is 0, the delay check below runs the following entry on the same
            // line.
            if (scanline == _forceLine)
            {
                _nextVdl = _headVdl;
                ExecuteVdl();
            }

            // An entry with a count of 5 loaded on line N keeps _lineDelay above zero through line
            // N+4, so the next entry runs on line N+5.
            if (_lineDelay <= 0)
                ExecuteVdl();
        }

        // Scanlines before StartScanline or past the region height still run the list and step the
        // bitmap, but they write no line record.
        int y = scanline - _region.StartScanline;
        if (y >= 0 && y < _region.Height)
        {
            if (_compatibility.TrueHighResolution)
                RenderHighResolutionLine(frame, y);
            else if (_compatibility.HighResolution)
                RenderScaledHighResolutionLine(frame, y);
            else
            {
                var line = frame.Lines[y];
                // Pixels are copied only when bit 0x200000 of the stored control word is set and
                // the video DMA callback allows it.
                bool dma = (_clutDma & 0x00200000) != 0 && (VideoDmaEnabled?.Invoke() ?? true);
                if (dma)
                {
                    int width = (int)Math.Min(_modulo, 1280u);
                    if (width <= 0) width = 320;
                    var dest = line.PixelBuffer;
                    // The ^2 selects the other halfword of the pair, so the row is read from the
                    // half opposite to the one _previousBitmap points at.
                    uint address = ((_previousBitmap ^ 2) & VramMask) + VramOffset;
                    ReadOnlySpan<uint> words = _ram.Words;
                    int lane = (int)address & 3;
                    // Neighbouring pixels sit one 32-bit word apart. The fast path shifts each
                    // word by lane*8 and keeps 16 bits, so lane 0 takes the low halfword and lane
                    // 2 the high one. Lane 3, or an empty word array, reads each pixel with Read16
                    // instead.
                    if (!words.IsEmpty && lane <= 2)
                    {
                        int aligned = (int)(address >>> 2);
                        int shift = lane * 8;
                        for (int x = 0; x < width; x++)
                            dest[x] = (ushort)(words[aligned++] >> shift);
                    }
                    else
                        for (int x = 0; x < width; x++) { dest[x] = _ram.Read16(address); address += 4; }
                    line.Width = width;
                    _clutB.AsSpan().CopyTo(line.ClutB);
                    _clutG.AsSpan().CopyTo(line.ClutG);
                    _clutR.AsSpan().CopyTo(line.ClutR);
                }
                line.OutControl = _outControl;
                line.ClutDma = _clutDma;
                line.Background = _background;
                // Without DMA the line is blanked and its background set to 0. OutControl and
                // ClutDma are still recorded, and the line's colour tables keep whatever was last
                // copied into them.
                if (!dma)
                {
                    line.PixelBuffer.Clear();
                    line.Background = 0;
                }
            }
        }

        // Advance bitmap address
        if ((_currentBitmap & 2) != 0) _currentBitmap = _currentBitmap + _modulo * 4 - 2;
        else _currentBitmap += 2;

        // The bitmap address steps in halfword pairs: from the even half it moves +2, and from the
        // odd half it jumps to the next row by modulo*4-2. With modulo 320 this gives 0x1000,
        // 0x1002, 0x1500, 0x1502. _previousBitmap copies that result unless bit 0x20000 is set, in
        // which case it steps on its own in the same way.
        if ((_clutDma & 0x00020000) == 0) _previousBitmap = _currentBitmap;
        else if ((_previousBitmap & 2) != 0) _previousBitmap = _previousBitmap + _modulo * 4 - 2;
        else _previousBitmap += 2;

        _lineDelay--;
        // Clearing bit 0 means that bit reaches at most the line record of the line on which an
        // entry loaded it.
        _outControl &= ~1u;
    }

    /// <summary>
    /// Fills frame lines y*2 and y*2+1 with the same row, sampled nearest-neighbour to at least
    /// twice the region width and capped at 1280. With region width 320 and modulo 320 the width is
    /// 640: x=0 and x=1 read source 0, and x=2 reads source 1.
    /// </summary>
    private void RenderScaledHighResolutionLine(VdlFrame frame, int y)
    {
        var first = frame.Lines[y * 2];
        var second = frame.Lines[y * 2 + 1];
        bool dma = (_clutDma & 0x00200000) != 0 && (VideoDmaEnabled?.Invoke() ?? true);
        if (dma)
        {
            int sourceWidth = (int)Math.Min(_modulo, 1280u);
            if (sourceWidth <= 0) sourceWidth = 320;
            int width = Math.Min(Math.Max(_region.Width * 2, sourceWidth), 1280);
            var top = first.PixelBuffer;
            var bottom = second.PixelBuffer;
            uint address = ((_previousBitmap ^ 2) & VramMask) + VramOffset;
            ReadOnlySpan<uint> words = _ram.Words;
            int lane = (int)address & 3;
            if (!words.IsEmpty && lane <= 2)
            {
                int aligned = (int)(address >>> 2);
                int shift = lane * 8;
                for (int x = 0; x < width; x++)
                {
                    int sourceX = (int)((long)x * sourceWidth / width);
                    ushort pixel = (ushort)(words[aligned + sourceX] >> shift);
                    top[x] = pixel;
                    bottom[x] = pixel;
                }
            }
            else
                for (int x = 0; x < width; x++)
                {
                    int sourceX = (int)((long)x * sourceWidth / width);
                    ushort pixel = _ram.Read16(address + (uint)(sourceX * 4));
                    top[x] = pixel;
                    bottom[x] = pixel;
                }
            first.Width = width;
            second.Width = width;
            _clutB.AsSpan().CopyTo(first.ClutB); _clutG.AsSpan().CopyTo(first.ClutG); _clutR.AsSpan().CopyTo(first.ClutR);
            _clutB.AsSpan().CopyTo(second.ClutB); _clutG.AsSpan().CopyTo(second.ClutG); _clutR.AsSpan().CopyTo(second.ClutR);
        }

        first.OutControl = _outControl; first.ClutDma = _clutDma; first.Background = _background;
        second.OutControl = _outControl; second.ClutDma = _clutDma; second.Background = _background;
        if (!dma) { first.PixelBuffer.Clear(); second.PixelBuffer.Clear(); first.Background = 0; second.Background = 0; }
    }

    /// <summary>
    /// Builds two frame lines from four VRAM planes that lie VramPlaneSize bytes apart at the same
    /// offset. Planes 0 and 1 give the even and odd pixels of the top line, and planes 2 and 3
    /// those of the bottom line. A modulo of 320 therefore yields two lines of 640 pixels.
    /// </summary>
    private void RenderHighResolutionLine(VdlFrame frame, int y)
    {
        var first = frame.Lines[y * 2];
        var second = frame.Lines[y * 2 + 1];
        bool dma = (_clutDma & 0x00200000) != 0 && (VideoDmaEnabled?.Invoke() ?? true);
        if (dma)
        {
            // Pairs are capped at 640 so that the doubled width stays within 1280.
            int pairs = (int)Math.Min(_modulo, 640u);
            if (pairs <= 0) pairs = 320;
            var a = first.PixelBuffer;
            var b = second.PixelBuffer;
            uint address = ((_previousBitmap ^ 2) & VramMask) + VramOffset;
            ReadOnlySpan<uint> words = _ram.Words;
            int lane=(int)address&3;
            // plane is the plane size expressed as a stride in 32-bit words.
            if(!words.IsEmpty&&lane<=2){ int aligned=(int)(address>>>2);int shift=lane*8;int plane=(int)VramPlaneSize>>>2;
            for(int x=0;x<pairs;x++){int i=x<<1;a[i]=(ushort)(words[aligned]>>shift);a[i+1]=(ushort)(words[aligned+plane]>>shift);b[i]=(ushort)(words[aligned+2*plane]>>shift);b[i+1]=(ushort)(words[aligned+3*plane]>>shift);aligned++;}}
            else for(int x=0;x<pairs;x++){int i=x<<1;a[i]=_ram.Read16(address);a[i+1]=_ram.Read16(address+VramPlaneSize);b[i]=_ram.Read16(address+2u*VramPlaneSize);b[i+1]=_ram.Read16(address+3u*VramPlaneSize);address+=4;}
            int expanded = pairs << 1;
            first.Width = expanded; second.Width = expanded;
            _clutB.AsSpan().CopyTo(first.ClutB);
            _clutG.AsSpan().CopyTo(first.ClutG);
            _clutR.AsSpan().CopyTo(first.ClutR);
            _clutB.AsSpan().CopyTo(second.ClutB);
            _clutG.AsSpan().CopyTo(second.ClutG);
            _clutR.AsSpan().CopyTo(second.ClutR);
        }
        first.OutControl = _outControl; first.ClutDma = _clutDma; first.Background = _background;
        second.OutControl = _outControl; second.ClutDma = _clutDma; second.Background = _background;
        if (!dma) { first.PixelBuffer.Clear(); second.PixelBuffer.Clear(); first.Background = 0; second.Background = 0; }
    }

    public void Save(IStateWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Load's final branch reads these fields in exactly this order, so the two must change
        // together.
        writer.WriteBytes(_clutB); writer.WriteBytes(_clutG); writer.WriteBytes(_clutR);
        writer.WriteUInt32(_background);
        writer.WriteInt32(_forceLine);
        writer.WriteUInt32(_currentVdl); writer.WriteUInt32(_headVdl); writer.WriteUInt32(_nextVdl);
        writer.WriteUInt32(_modulo);
        writer.WriteUInt32(_currentBitmap); writer.WriteUInt32(_previousBitmap);
        writer.WriteUInt32(_outControl); writer.WriteUInt32(_clutDma);
        writer.WriteInt32(_lineDelay);
        writer.WriteInt32(_persistLength);
    }

    public void Load(IStateReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        reader.ReadBytes(_clutB); reader.ReadBytes(_clutG); reader.ReadBytes(_clutR);
        // A reader that isn't a StateSectionReader counts as version 1 for background conversion.
        // Because it matches no version pattern, it takes the last branch and reads the full
        // layout.
        int version = reader is StateSectionReader sectionReader ? sectionReader.Version : 1;
        // Version 1 has a discarded word after the background and no head or next address. Both
        // are taken from the current entry, and the persist length is rebuilt from a positive
        // delay.
        if (reader is StateSectionReader { Version: 1 })
        {
            _background = ConvertBackground(reader.ReadUInt32(), version);
            reader.ReadUInt32();
            _modulo = reader.ReadUInt32();
            _currentVdl = reader.ReadUInt32();
            _currentBitmap = reader.ReadUInt32();
            _previousBitmap = reader.ReadUInt32();
            _outControl = reader.ReadUInt32();
            _clutDma = reader.ReadUInt32();
            _lineDelay = reader.ReadInt32();
            _headVdl = _currentVdl; _nextVdl = _currentVdl;
            _forceLine = 0; _persistLength = _lineDelay > 0 ? _lineDelay : 0;
        }
        else if (reader is StateSectionReader { Version: 2 })
        {
            // Version 2 stores a head but no separate next address, so both start from it. The
            // stored forceLine is discarded here, as in every branch.
            _background = ConvertBackground(reader.ReadUInt32(), version);
            reader.ReadInt32(); // forceLine
            _currentVdl = reader.ReadUInt32();
            uint head = reader.ReadUInt32();
            _modulo = reader.ReadUInt32();
            _currentBitmap = reader.ReadUInt32();
            _previousBitmap = reader.ReadUInt32();
            _outControl = reader.ReadUInt32();
            _clutDma = reader.ReadUInt32();
            _lineDelay = reader.ReadInt32();
            _persistLength = reader.ReadInt32();
            _headVdl = head; _nextVdl = head;
            _forceLine = 0;
        }
        else
        {
            // Version 3 and later read the fields in Save's order.
            _background = ConvertBackground(reader.ReadUInt32(), version);
            reader.ReadInt32(); // forceLine
            _forceLine = 0;
            _currentVdl = reader.ReadUInt32();
            _headVdl = reader.ReadUInt32();
            _nextVdl = reader.ReadUInt32();
            _modulo = reader.ReadUInt32();
            _currentBitmap = reader.ReadUInt32();
            _previousBitmap = reader.ReadUInt32();
            _outControl = reader.ReadUInt32();
            _clutDma = reader.ReadUInt32();
            _lineDelay = reader.ReadInt32();
            _persistLength = reader.ReadInt32();
        }
    }

    private static uint ConvertBackground(uint background, int version)
    {
        // Version 4 stores native RGB888. Versions 1-3 stored five bits per
        // channel and are expanded here.
        if (version >= 4) return background;
        // Older values hold red in bits 10 to 14, green in 5 to 9 and blue in 0 to 4. Each is
        // widened and repacked as red<<16 | green<<8 | blue.
        byte red5 = FrameAssembler.Expand5((byte)(background >> 10 & 0x1f));
        byte green5 = FrameAssembler.Expand5((byte)(background >> 5 & 0x1f));
        byte blue5 = FrameAssembler.Expand5((byte)(background & 0x1f));
        return ((uint)red5 << VdlRedShift) | ((uint)green5 << VdlGreenShift) | blue5;
    }

    private uint ReadVram(uint address) => _ram.Read32((address & VramMask) + VramOffset);

    /// <summary>
    /// Runs one entry at _nextVdl: a four-word header (control word, two bitmap addresses, link)
    /// followed by loopCount words. A zero next address or zero control word returns without
    /// resetting _lineDelay, so it stays at or below zero and the attempt repeats on every line.
    /// </summary>
    private void ExecuteVdl()
    {
        if (_nextVdl == 0) return;
        _currentVdl = _nextVdl;

        uint vdlControl = ReadVram(_currentVdl);
        if (vdlControl == 0) return;
        // The whole control word is kept. DoLine tests its bit 0x200000 for DMA and its bit
        // 0x20000 for stepping the previous bitmap separately.
        _clutDma = vdlControl;

        // Bits 0x10000 and 0x8000 reload the current and previous bitmap from the header.
        // FixMode.BitTiming5 swaps which of the words at +4 and +8 each one uses.
        if ((vdlControl & 0x00010000) != 0)
            _currentBitmap = ReadVram(_currentVdl + (((_compatibility.FixMode & FixMode.BitTiming5) != 0) ? 8u : 4u));
        if ((vdlControl & 0x00008000) != 0)
            _previousBitmap = ReadVram(_currentVdl + (((_compatibility.FixMode & FixMode.BitTiming5) != 0) ? 4u : 8u));

        // Bit 0x40000 makes the link relative to the end of the header: link 0x40 at entry 0x2000
        // gives 0x2050. Otherwise the link is an absolute address.
        uint nextVdlAddr = ((vdlControl & 0x00040000) != 0)
            ? _currentVdl + ReadVram(_currentVdl + 12) + 16
            : ReadVram(_currentVdl + 12);

        _currentVdl += 16;

        // CLUT entries
        int loopCount = (int)(vdlControl >>> 9) & 0x3f;
        // loopCount is bits 9 to 14, so an entry has up to 63 words. Once an output control word
        // with bit 1 set is stored, later background, output control and gray-reset words in the
        // entry are ignored, but palette words still apply.
        bool outControlInLoop = false;
        for (int i = 0; i < loopCount; i++)
        {
            uint clutEntry = ReadVram(_currentVdl);
            _currentVdl += 4;

            if ((clutEntry & VdlControl) == 0) // palette entry
            {
                int index = (int)(clutEntry & VdlPenMask) >>> VdlPenShift;
                // Bits 29 and 30 choose the components: 0 sets all three, 0x60 red only, 0x40
                // green only and 0x20 blue only. For example, 0x21000080 writes blue 0x80 to pen
                // 1.
                switch (clutEntry & VdlRgbControlMask)
                {
                    case 0: // all three components
                        _clutR[index] = (byte)((clutEntry & VdlRedMask) >> VdlRedShift);
                        _clutG[index] = (byte)((clutEntry & VdlGreenMask) >> VdlGreenShift);
                        _clutB[index] = (byte)(clutEntry & VdlBlueMask);
                        break;
                    case 0x60000000:
                        _clutR[index] = (byte)((clutEntry & VdlRedMask) >> VdlRedShift);
                        break;
                    case 0x40000000:
                        _clutG[index] = (byte)((clutEntry & VdlGreenMask) >> VdlGreenShift);
                        break;
                    case 0x20000000:
                        _clutB[index] = (byte)(clutEntry & VdlBlueMask);
                        break;
                }
            }
            else if ((clutEntry & 0xff000000u) == VdlBackground)
            {
                // A word whose top byte is exactly 0xE0 sets the background to the RGB888 value in
                // its low 24 bits.
                if (!outControlInLoop)
                {
                    uint red = (clutEntry >> VdlRedShift) & VdlBlueMask;
                    uint green = (clutEntry >> VdlGreenShift) & VdlBlueMask;
                    uint blue = clutEntry & VdlBlueMask;
                    _background = red << VdlRedShift | green << VdlGreenShift | blue;
                }
            }
            else if ((clutEntry & VdlBackground) == 0xc0000000u)
            {
                // Any other word whose top three bits are 110 is an output control word.
                if (!outControlInLoop)
                {
                    _outControl = clutEntry;
                    outControlInLoop = (_outControl & 2) != 0;
                }
            }
            else if (clutEntry == 0xffffffffu && !outControlInLoop)
            {
                // Gray identity clut
                for (int j = 0; j < 32; j++)
                {
                    // 0xFFFFFFFF matches none of the earlier cases and resets all 32 pens to the
                    // same gray ramp that Reset uses.
                    byte v = (byte)((j & 31) << 3 | (j >> 2 & 7));
                    _clutB[j] = _clutG[j] = _clutR[j] = v;
                }
            }
        }

        _nextVdl = nextVdlAddr;
        // The line count is the low 9 bits (0 to 511). Counts of 0 and 1 both let the next entry
        // run on the following line.
        _modulo = PixelsPerLine[(int)(vdlControl >>> 23) & 7];
        _persistLength = (int)vdlControl & 0x1ff;
        _lineDelay = _persistLength;
    }
}
