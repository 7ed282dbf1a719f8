using System.Diagnostics;
using BraraTec.Core;

namespace BraraTec.Madam;

/// <summary>
/// Executes the frame's chained CEL-control blocks.
/// </summary>
internal sealed class CelEngine
{
  private const uint CcbStatus = 0x28;
  private const uint CcbControl0 = 0x110;
  private const uint ClipRegister = 0x134;
  private const uint PixelSourceRegister = 0x138;
  private const uint FrameBufferTargetRegister = 0x13c;
  private const uint NextCcbRegister = 0x5a4;
  private const uint CurrentCcbRegister = 0x5a0;
  private const uint PlutDataRegister = 0x5a8;
  private const uint PDataRegister = 0x5ac;

  /// <summary>
  /// Indexed by the low three bits of Pre0. Index 7 is treated as no valid depth, and that CEL is
  /// neither drawn nor given a PLUT.
  /// </summary>
  internal static readonly int[] BppTable =
    [ 1, 1, 2, 4, 6, 8, 16, 1 ];

  private readonly Madam _madam;
  private readonly IRam _ram;
  private readonly CelMemory _memory;
  private readonly CelBitReader _bitReader;
  private readonly CcbParser _parser;
  private readonly CelRasterizer _rasterizer;
  private readonly PixelDecoder _decoder = new();
  private readonly CelGeometry _geometry = new();

  private uint _nextCcb;
  private uint _pre0;
  private uint _pre1;
  private uint _pixc;
  private CcbControl _flags;
  private uint _celOriginVh;
  private uint _dataAddress;
  /// <summary>
  /// Advanced only by TraceCel, so other trace lines use _celNumber - 1 to name the CEL last
  /// announced.
  /// </summary>
  private long _celNumber;
  private uint _currentCcb;
  private int _arbitraryTraceCount;

  /// <summary>
  /// Initializes a CEL engine.
  /// </summary>
  /// <param name="madam">The Madam coprocessor.</param>
  /// <param name="ram">The RAM used by CEL reads and writes.</param>
  internal CelEngine(Madam madam, IRam ram)
  {
    ArgumentNullException.ThrowIfNull(madam);
    ArgumentNullException.ThrowIfNull(ram);

    _madam = madam;
    _ram = ram;
    _memory = new CelMemory(ram);
    _bitReader = new CelBitReader(ram);
    _parser = new CcbParser(ram, _memory);
    _rasterizer = new CelRasterizer(this);
  }

  internal Madam Madam => _madam;
  internal IRam Ram => _ram;
  internal CelMemory Memory => _memory;
  internal CelBitReader BitReader => _bitReader;
  internal PixelDecoder Decoder => _decoder;
  internal CelGeometry Geometry => _geometry;
  internal CompatibilityState Compatibility => _madam.Compatibility;
  internal uint Pre0 => _pre0;
  internal uint Pre1 => _pre1;
  internal uint PixelControl => _pixc;
  internal CcbControl Flags => _flags;
  internal uint CelOriginVh => _celOriginVh;
  internal uint DataAddress => _dataAddress;
  internal uint Control0 => _madam.ReadRegister(CcbControl0);
  internal uint PixelSource => _madam.ReadRegister(PixelSourceRegister);
  internal uint FrameBufferTarget => _madam.ReadRegister(FrameBufferTargetRegister);
  internal int ReadModulo => _madam.ReadModulo;
  internal int WriteModulo => _madam.WriteModulo;
  /// <summary>
  /// The clip register holds X in bits 0-9 and Y in bits 16-25, so each is 0 through 1023.
  /// </summary>
  internal int ClipX => (int)_madam.ReadRegister(ClipRegister) & 0b11_1111_1111;
  internal int ClipY =>
    (int)((_madam.ReadRegister(ClipRegister) >>> 16) & 0b11_1111_1111);

  /// <summary>
  /// Loads the current CEL XY position from the Madam registers.
  /// </summary>
  internal void LoadXYPosFromRegisters()
  {
    // The first register holds both integer parts (X high, Y low), and the second holds both
    // fractions. StoreXYPosToRegisters must use the same packing.
    uint x = _madam.ReadRegister(320);
    uint y = _madam.ReadRegister(324);

    _geometry.XPosition1616 = unchecked((int)x & (int)0xFFFF0000)
      | (int)((y >>> 16) & 0x0000_FFFF);
    _geometry.YPosition1616 = unchecked((int)x & 0x0000_FFFF)
      << 16
      | unchecked((int)y & 0x0000_FFFF);
  }

  /// <summary>
  /// Writes the current CEL XY position to the Madam registers.
  /// </summary>
  /// <param name="x">The x position.</param>
  /// <param name="y">The y position.</param>
  internal void StoreXYPosToRegisters(int x, int y)
  {
    // Example: x = 0x0010_8000 and y = 0x0020_4000 pack to 0x0010_0020 and 0x8000_4000.
    uint packedX = unchecked((uint)(x & (int)0xFFFF0000
      | ((y >>> 16) & 0x0000_FFFF)));
    uint packedY = unchecked((uint)((x & 0x0000_FFFF) << 16
      | (y & 0x0000_FFFF)));

    _madam.WriteRegister(320, packedX);
    _madam.WriteRegister(324, packedY);
    _geometry.XPosition1616 = x;
    _geometry.YPosition1616 = y;
  }

  /// <summary>
  /// Writes the current CEL XY position using a draw height.
  /// </summary>
  /// <param name="x">The x position.</param>
  /// <param name="y">The y position.</param>
  /// <param name="vdx">The vertical x increment.</param>
  /// <param name="vdy">The vertical y increment.</param>
  /// <param name="height">The draw height.</param>
  internal void StoreXYPosFromDrawHeight(
    int x,
    int y,
    int vdx,
    int vdy,
    int height)
  {
    // This is the position reached after `height` rows of V steps.
    StoreXYPosToRegisters(
      x + vdx * height,
      y + vdy * height);
  }

  /// <summary>
  /// Gets or sets where CEL engine diagnostics write.
  /// </summary>
  internal TextWriter? TraceWriter { get; set; }

  /// <summary>
  /// Gets the number of pixels drawn during the most recent HandleCel call.
  /// </summary>
  internal long PixelsDrawn { get; private set; }

  /// <summary>
  /// Gets the number of texels walked by the arbitrary mapper.
  /// </summary>
  internal long TexelsWalked { get; private set; }

  /// <summary>
  /// Gets the number of CELs processed during the most recent HandleCel call.
  /// </summary>
  internal int CelsProcessed { get; private set; }

  /// <summary>
  /// Gets or sets a value indicating whether pixel and texel totals are
  /// recorded during HandleCel.
  /// </summary>
  internal bool TrackWork { get; set; }

  /// <summary>
  /// Adds to the pixel total.
  /// </summary>
  /// <param name="count">The number of pixels drawn by one rasterizer row.</param>
  internal void AddPixels(int count)
  {
    // Counts only while TrackWork is set. Zero or negative counts are ignored.
    if (TrackWork && count > 0)
    {
      PixelsDrawn += count;
    }
  }

  /// <summary>
  /// Records one arbitrary mapper texel.
  /// </summary>
  internal void AddTexel()
  {
    if (TrackWork)
    {
      TexelsWalked++;
    }
  }

  internal void TraceProgress(long texels, int row, int column)
  {
    TraceWriter?.WriteLine($"cel {_celNumber - 1} progress texels={texels} row={row} col={column}");
  }

  internal void TraceArbitrary(int xA, int yA, int xB, int yB, int xC, int yC, int xD, int yD)
  {
    // At most 8 arbitrary-map lines per CEL. TraceCel resets the counter.
    if (TraceWriter is null || _arbitraryTraceCount++ >= 8)
    {
      return;
    }

    TraceWriter.WriteLine(
      $"cel {_celNumber - 1} arb A=({xA >> 16},{yA >> 16}) B=({xB >> 16},{yB >> 16}) "
      + $"C=({xC >> 16},{yC >> 16}) D=({xD >> 16},{yD >> 16}) raw="
      + $"({xA:x8},{yA:x8},{xB:x8},{yB:x8},{xC:x8},{yC:x8},{xD:x8},{yD:x8})");
  }

  internal void TraceCel(string kind, int width, int height, int bpp)
  {
    if (TraceWriter is null)
    {
      return;
    }

    CelGeometry geometry = _geometry;
    _arbitraryTraceCount = 0;
    TraceWriter.WriteLine(
      $"cel {_celNumber++} {kind} ccb={_currentCcb:x8} next={_nextCcb:x8} flags={(uint)_flags:x8} "
      + $"pre0={_pre0:x8} pre1={_pre1:x8} data={_dataAddress:x8} bpp={bpp} "
      + $"size={width}x{height} pos=({geometry.XPosition1616:x8},{geometry.YPosition1616:x8}) "
      + $"h=({geometry.Hdx1616:x8},{geometry.Hdy1616:x8}) v=({geometry.Vdx1616:x8},{geometry.Vdy1616:x8}) "
      + $"hd=({geometry.Hddx1616:x8},{geometry.Hddy1616:x8}) clip=({ClipX},{ClipY}) "
      + $"src={PixelSource:x8} dst={FrameBufferTarget:x8}");
    // For CELs over 100000 pixels, the first 16 words of the CCB are dumped too.
    if ((long)width * height > 100000)
    {
      System.Text.StringBuilder header = new();
      for (int i = 0; i < 64; i += 4)
      {
        header.Append($"{_memory.ReadWord(_currentCcb + (uint)i):x8} ");
      }
      TraceWriter.WriteLine($"cel {_celNumber - 1} ccbdata={header}");
    }
  }

  /// <summary>
  /// Handles the start of a CEL chain.
  /// </summary>
  /// <returns>The estimated CEL memory timing cycles.</returns>
  internal int HandleCel()
  {
    // This value is discarded. Only the count taken at the end is returned.
    _memory.TakeCycles();
    PixelsDrawn = 0;
    TexelsWalked = 0;
    CelsProcessed = 0;

    // Always work off the current value of the register
    _nextCcb = _madam.ReadRegister(NextCcbRegister);
    uint maximumAddress = (uint)(_ram.Layout.RamSize - 1);

    // The high byte and the two low bits are ignored before the range check. An out-of-range start
    // clears the register and draws nothing.
    if ((_nextCcb & 0x00ff_fffcu) > maximumAddress)
    {
      // Most of the OS does this to work around a Madam bug in CEL popping.
      _nextCcb = 0;
      _madam.WriteRegister(NextCcbRegister, 0);
      return 0;
    }

    // MADAM hack from Black Hole
    _madam.WriteRegister(CcbStatus, _madam.ReadRegister(CcbStatus) | 0x10);

    bool last = false;

    // The loop stops on a zero next pointer or on the Last flag. The parser's NextIsLast forces
    // Last.
    while (_nextCcb != 0 && !last)
    {
      ++CelsProcessed;
      _currentCcb = _nextCcb;
      _madam.WriteRegister(CurrentCcbRegister, _currentCcb);
      // _currentCcb keeps the raw register value, but parsing uses the aligned 24-bit address.
      CcbHeader ccb = _parser.Parse(_nextCcb & 0x00ff_fffcu);
      _flags = ccb.Flags;
      _nextCcb = ccb.NextCcb;

      if (ccb.NextIsLast)
      {
        _flags |= CcbControl.Last;
      }

      if ((_flags & CcbControl.Last) != 0)
      {
        // Stop once we get to the last CCB
        last = true;
        // Zeroed so the value written back at the end marks the chain as finished.
        _nextCcb = 0;
      }

      // Take the XY position from the CCB when present, otherwise from the
      // XY position registers.
      if ((_flags & CcbControl.HasPosition) != 0)
      {
        StoreXYPosToRegisters(ccb.XPosition, ccb.YPosition);
      }
      else
      {
        LoadXYPosFromRegisters();
      }
      // Bit 0 is the lowest bit of the 16.16 X position, and bit 15 the lowest bit of Y.
      _celOriginVh = (uint)((_geometry.XPosition1616 & 0b1)
        | ((_geometry.YPosition1616 & 0b1) << 15));

      // Increments, perspective and pixel control not loaded by this CCB keep the values from
      // earlier CCBs in the chain.
      if ((_flags & CcbControl.LoadSize) != 0)
      {
        _geometry.Hdx1616 = ccb.Hdx;
        _geometry.Hdy1616 = ccb.Hdy;
        _geometry.Vdx1616 = ccb.Vdx;
        _geometry.Vdy1616 = ccb.Vdy;
      }

      if ((_flags & CcbControl.LoadPerspective) != 0)
      {
        _geometry.Hddx1616 = ccb.Hddx;
        _geometry.Hddy1616 = ccb.Hddy;
      }

      if ((_flags & CcbControl.LoadPixelProcessor) != 0)
      {
        // Pixel processor control word.
        _pixc = ccb.PixelControl;
      }

      _pre0 = ccb.Pre0;
      _pre1 = ccb.Pre1;

      int bppIdx = unchecked((int)_pre0) & 0b111;
      int bpp = bppIdx == 7 ? -1 : BppTable[bppIdx];

      if (bpp != -1)
      {
        // Load the PLUT if the PLUTDATA control bit is set
        if ((_flags & CcbControl.LoadPlut) != 0 && !ccb.PlutDataInvalid)
        {
          // 1- and 2-entry depths (indices 0 and 1) load 2 entries, 2 bpp loads 4, 4 bpp loads 16,
          // and 6, 8 and 16 bpp load 32.
          int colors = bppIdx switch
          {
            0 or 1 => 2,
            2 => 4,
            3 => 16,
            _ => 32
          };

          _madam.LoadPlut(ccb.PlutData, colors);
          _madam.WriteRegister(PlutDataRegister, ccb.PlutData);
        }

        // Actual source data address
        if ((_flags & CcbControl.Skip) == 0 && !ccb.PDataInvalid)
        {
          // With the preamble in the CCB, pixels start at PData. Otherwise they start after the
          // preamble words read from PData.
          _dataAddress = (_flags & CcbControl.CcbPreamble) != 0
            ? ccb.PData
            : ccb.PDataCursor;
          _madam.WriteRegister(PDataRegister, _dataAddress);
          _geometry.Flags = _flags;
          _geometry.ClipX = ClipX;
          _geometry.ClipY = ClipY;

          // The timestamp is taken only when tracing.
          long traceTicks = TraceWriter is null ? 0 : Stopwatch.GetTimestamp();
          if ((_flags & CcbControl.Packed) != 0)
          {
            _rasterizer.DrawPackedCel();
          }
          else if ((_pre1 & (uint)CcbPreamble1.LrForm) != 0 && BppTable[bppIdx] == 16)
          {
            _rasterizer.DrawLrCel();
          }
          else
          {
            _rasterizer.DrawLiteralCel();
          }
          if (TraceWriter is not null)
          {
            TimeSpan elapsed = Stopwatch.GetElapsedTime(traceTicks);
            TraceWriter.WriteLine($"cel {_celNumber - 1} done ms={elapsed.TotalMilliseconds:F3}");
          }
        }
      }
    }

    // Always write the current value back to the register
    _madam.WriteRegister(NextCcbRegister, _nextCcb);
    return _memory.TakeCycles();
  }
}
