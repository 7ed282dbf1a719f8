namespace BraraTec.Madam;

/// <summary>
/// Draws the CEL engine's current CCB into the frame buffer. Each source row is decoded into
/// pixel codes first, then mapped onto the screen by the texel function the geometry chose.
/// </summary>
internal sealed class CelRasterizer
{
  /// <summary>
  /// The widest row: an 11-bit width in Pre1, and the stand-in width of packed CELs.
  /// </summary>
  private const int MaxRowTexels = 2048;

  /// <summary>
  /// Marks a texel of a packed transparent run, which is skipped without decoding.
  /// </summary>
  private const uint TransparentCode = 0xFFFF_FFFF;

  private readonly CelEngine _engine;
  private readonly uint[] _codes = new uint[MaxRowTexels];

  private int _bpp;
  private bool _planes;
  private uint _planeSize;
  private int _clipX;
  private int _clipY;
  private uint _source;
  private uint _target;
  private uint _readModulo;
  private uint _writeModulo;
  private int _rowPixels;
  private long _texels;

  internal CelRasterizer(CelEngine engine)
  {
    _engine = engine;
  }

  /// <summary>
  /// Draws a packed CEL: every row starts with the offset of the next row (8 bits below 8 bpp,
  /// otherwise 10 bits in a 16-bit field, counted in words minus 2), followed by packets of a
  /// 2-bit type (0 end of row, 1 literal, 2 transparent, 3 repeat) and a 6-bit count minus 1.
  /// </summary>
  internal void DrawPackedCel()
  {
    int height = Begin("packed", MaxRowTexels, packed: true, out bool visible, out int x, out int y);
    uint row = _engine.DataAddress;
    CelBitReader reader = _engine.BitReader;
    for (int r = 0; visible && r < height; r++)
    {
      reader.AttachBuffer(row);
      uint rowBytes = ((_bpp < 8 ? reader.Read(8) : reader.Read(16) & 0x3ff) + 2) << 2;
      int count = 0;
      while (count < MaxRowTexels && reader.BytePosition < rowBytes)
      {
        uint type = reader.Read(2);
        if (type == 0)
        {
          break;
        }

        int run = Math.Min((int)reader.Read(6) + 1, MaxRowTexels - count);
        uint code = type == 3 ? reader.Read((byte)_bpp) : TransparentCode;
        for (int i = 0; i < run; i++)
        {
          _codes[count++] = type == 1 ? reader.Read((byte)_bpp) : code;
        }
      }

      _engine.Memory.AddCycles((int)(rowBytes >> 2));
      visible = DrawRow(r, count);
      row += rowBytes;
    }

    End(x, y, height);
  }

  /// <summary>
  /// Draws an unpacked CEL whose rows are (WOFFSET + 2) words apart: WOFFSET is Pre1 bits 24-31
  /// below 8 bpp and bits 16-25 from 8 bpp up. The width is Pre1 bits 0-10 plus one.
  /// </summary>
  internal void DrawLiteralCel()
  {
    int width = (int)(_engine.Pre1 & 0x7ff) + 1;
    int height = Begin("literal", width, packed: false, out bool visible, out int x, out int y);
    uint stride = RowStride();
    CelBitReader reader = _engine.BitReader;
    for (int r = 0; visible && r < height; r++)
    {
      reader.AttachBuffer(_engine.DataAddress + (uint)r * stride);
      reader.SetBitRate((byte)_bpp);
      for (int c = 0; c < width; c++)
      {
        _codes[c] = reader.Read();
      }

      _engine.Memory.AddCycles((width * _bpp + 31) >> 5);
      visible = DrawRow(r, width);
    }

    End(x, y, height);
  }

  /// <summary>
  /// Draws a 16 bpp CEL stored in frame-buffer (left/right) form: each word holds one pixel of an
  /// even row in its upper half and one of the next row in its lower half, and the row pairs are
  /// (WOFFSET + 2) words apart.
  /// </summary>
  internal void DrawLrCel()
  {
    int width = (int)(_engine.Pre1 & 0x7ff) + 1;
    int height = Begin("lrform", width, packed: false, out bool visible, out int x, out int y);
    uint stride = RowStride();
    CelBitReader reader = _engine.BitReader;
    for (int r = 0; visible && r < height; r++)
    {
      // ReadLrForm takes the upper halfwords. Two bytes back, its byte-swapped fetch lands on
      // the lower halfwords instead, which hold the odd rows.
      reader.AttachBuffer(_engine.DataAddress + (uint)(r >> 1) * stride - ((r & 1) != 0 ? 2u : 0u));
      for (int c = 0; c < width; c++)
      {
        _codes[c] = reader.ReadLrForm(16);
      }

      _engine.Memory.AddCycles((width + 1) >> 1);
      visible = DrawRow(r, width);
    }

    End(x, y, height);
  }

  private uint RowStride()
  {
    uint offset = _bpp < 8 ? _engine.Pre1 >> 24 : (_engine.Pre1 >> 16) & 0x3ff;
    return (offset + 2) << 2;
  }

  /// <summary>
  /// Sets the sprite size and prepares the map. In true high resolution the CEL is drawn at twice
  /// the scale into four VRAM planes, so the geometry and the clip are doubled for the draw.
  /// </summary>
  private int Begin(string kind, int width, bool packed, out bool visible, out int x, out int y)
  {
    CelGeometry geometry = _engine.Geometry;
    _bpp = CelEngine.BppTable[_engine.Pre0 & 7];
    int height = (int)((_engine.Pre0 >> 6) & 0x3ff) + 1;
    geometry.SpriteWidth = width;
    geometry.SpriteHeight = height;
    x = geometry.XPosition1616;
    y = geometry.YPosition1616;
    _engine.TraceCel(kind, width, height, _bpp);

    _planes = _engine.Compatibility.TrueHighResolution;
    _planeSize = (uint)_engine.Ram.Layout.VramSize;
    if (_planes)
    {
      Scale(geometry, 1);
      geometry.ClipX = geometry.ClipX * 2 + 1;
      geometry.ClipY = geometry.ClipY * 2 + 1;
    }

    _clipX = geometry.ClipX;
    _clipY = geometry.ClipY;
    _source = _engine.PixelSource;
    _target = _engine.FrameBufferTarget;
    _readModulo = (uint)_engine.ReadModulo;
    _writeModulo = (uint)_engine.WriteModulo;
    _texels = 0;
    visible = geometry.TryInitVisual(packed);
    return height;
  }

  /// <summary>
  /// Restores the increments that later CCBs may reuse and leaves the position after the CEL's
  /// rows.
  /// </summary>
  private void End(int x, int y, int height)
  {
    CelGeometry geometry = _engine.Geometry;
    if (_planes)
    {
      Scale(geometry, -1);
      geometry.ClipX = _engine.ClipX;
      geometry.ClipY = _engine.ClipY;
    }

    _engine.StoreXYPosFromDrawHeight(x, y, geometry.Vdx1616, geometry.Vdy1616, height);
  }

  private static void Scale(CelGeometry geometry, int shift)
  {
    geometry.XPosition1616 = Shift(geometry.XPosition1616, shift);
    geometry.YPosition1616 = Shift(geometry.YPosition1616, shift);
    geometry.Hdx1616 = Shift(geometry.Hdx1616, shift);
    geometry.Hdy1616 = Shift(geometry.Hdy1616, shift);
    geometry.Vdx1616 = Shift(geometry.Vdx1616, shift);
    geometry.Vdy1616 = Shift(geometry.Vdy1616, shift);
    geometry.Hddx1616 = Shift(geometry.Hddx1616, shift);
    geometry.Hddy1616 = Shift(geometry.Hddy1616, shift);
  }

  private static int Shift(int value, int shift) => shift > 0 ? value << shift : value >> -shift;

  /// <summary>
  /// Maps one decoded source row onto the screen.
  /// </summary>
  /// <returns>False once the line map's visible rows are done.</returns>
  private bool DrawRow(int r, int count)
  {
    CelGeometry geometry = _engine.Geometry;
    _rowPixels = 0;
    if (geometry.ConsumeHeightStart())
    {
      return true;
    }

    // Row start and H step of row r: V steps from the origin, and the H step grown by r
    // perspective steps.
    int rowX = geometry.XPosition1616 + r * geometry.Vdx1616;
    int rowY = geometry.YPosition1616 + r * geometry.Vdy1616;
    int hdx = geometry.Hdx1616 + r * geometry.Hddx1616;
    int hdy = geometry.Hdy1616 + r * geometry.Hddy1616;
    switch (geometry.TexelFunction)
    {
      case TexelFunction.Line:
        if (r >= geometry.TextureHeightLimit)
        {
          return false;
        }

        int limit = Math.Min(count, geometry.TextureWidthLimit);
        for (int c = geometry.TextureWidthStart; c < limit; c++)
        {
          if (Decode(c, out PixelDecodeResult pixel))
          {
            Plot((rowX + c * hdx) >> 16, (rowY + c * hdy) >> 16, pixel);
          }
        }

        break;
      case TexelFunction.Scale:
        int stepX = geometry.TexelIncrementX >> 2;
        int stepY = geometry.TexelIncrementY;
        for (int c = 0; c < count; c++)
        {
          if (!Decode(c, out PixelDecodeResult pixel))
          {
            continue;
          }

          // The texel covers from its own corner up to the corner of the next column and row.
          int x0 = (rowX + c * hdx) >> 16;
          int y0 = (rowY + c * hdy) >> 16;
          int x1 = (rowX + geometry.Vdx1616 + (c + 1) * hdx) >> 16;
          int y1 = (rowY + geometry.Vdy1616 + (c + 1) * hdy) >> 16;
          for (int py = y0; (y1 - py) * stepY > 0; py += stepY)
          {
            for (int px = x0; (x1 - px) * stepX > 0; px += stepX)
            {
              Plot(px, py, pixel);
            }
          }
        }

        break;
      default:
        DrawArbitraryRow(r, count, rowX, rowY, hdx, hdy);
        break;
    }

    _engine.AddPixels(_rowPixels);
    return true;
  }

  /// <summary>
  /// Fills each texel's quadrilateral: A and B on this row, D and C on the next, whose H step has
  /// grown by one perspective step. A pixel is drawn when its centre lies inside.
  /// </summary>
  private void DrawArbitraryRow(int r, int count, int rowX, int rowY, int hdx, int hdy)
  {
    CelGeometry geometry = _engine.Geometry;
    int nextX = rowX + geometry.Vdx1616;
    int nextY = rowY + geometry.Vdy1616;
    int nextHdx = hdx + geometry.Hddx1616;
    int nextHdy = hdy + geometry.Hddy1616;
    for (int c = 0; c < count; c++)
    {
      _engine.AddTexel();
      if ((++_texels & 0xffff) == 0)
      {
        _engine.TraceProgress(_texels, r, c);
      }

      if (!Decode(c, out PixelDecodeResult pixel))
      {
        continue;
      }

      int xA = rowX + c * hdx, yA = rowY + c * hdy;
      int xB = xA + hdx, yB = yA + hdy;
      int xD = nextX + c * nextHdx, yD = nextY + c * nextHdy;
      int xC = xD + nextHdx, yC = yD + nextHdy;
      _engine.TraceArbitrary(xA, yA, xB, yB, xC, yC, xD, yD);
      int left = Math.Max(Math.Min(Math.Min(xA, xB), Math.Min(xC, xD)) >> 16, 0);
      int right = Math.Min(Math.Max(Math.Max(xA, xB), Math.Max(xC, xD)) >> 16, _clipX);
      int top = Math.Max(Math.Min(Math.Min(yA, yB), Math.Min(yC, yD)) >> 16, 0);
      int bottom = Math.Min(Math.Max(Math.Max(yA, yB), Math.Max(yC, yD)) >> 16, _clipY);
      for (int py = top; py <= bottom; py++)
      {
        long cy = ((long)py << 16) + 0x8000;
        for (int px = left; px <= right; px++)
        {
          long cx = ((long)px << 16) + 0x8000;
          int side = Side(xA, yA, xB, yB, cx, cy) | Side(xB, yB, xC, yC, cx, cy)
            | Side(xC, yC, xD, yD, cx, cy) | Side(xD, yD, xA, yA, cx, cy);
          // Inside when the centre is on the same side of all four edges, in either winding.
          if (side != 3)
          {
            Plot(px, py, pixel);
          }
        }
      }
    }
  }

  /// <summary>
  /// 1 when the point lies left of the edge, 2 when right of it, 0 when on it.
  /// </summary>
  private static int Side(long x0, long y0, long x1, long y1, long px, long py)
  {
    long cross = (x1 - x0) * (py - y0) - (y1 - y0) * (px - x0);
    return cross > 0 ? 1 : cross < 0 ? 2 : 0;
  }

  /// <summary>
  /// Decodes texel c of the current row.
  /// </summary>
  /// <returns>False for transparent texels.</returns>
  private bool Decode(int c, out PixelDecodeResult pixel)
  {
    uint code = _codes[c];
    if (code == TransparentCode)
    {
      pixel = default;
      return false;
    }

    pixel = _engine.Decoder.DecodeFast(
      code,
      _engine.Pre0,
      (uint)_engine.Flags,
      _engine.Madam.Plut,
      _engine.Pre1,
      _engine.Control0);
    return !pixel.Transparent;
  }

  /// <summary>
  /// Blends one pixel with the source frame buffer and writes it to the target. Frame-buffer words
  /// hold two lines: the even line at byte offset 0 and the odd line at 2. In true high
  /// resolution, bit 0 of x and y pick one of the four planes.
  /// </summary>
  private void Plot(int x, int y, PixelDecodeResult pixel)
  {
    if ((uint)x > (uint)_clipX || (uint)y > (uint)_clipY)
    {
      return;
    }

    uint plane = 0;
    if (_planes)
    {
      plane = (uint)(((y & 1) << 1) | (x & 1)) * _planeSize;
      x >>= 1;
      y >>= 1;
    }

    uint offset = (uint)(x << 2) + (uint)((y & 1) << 1) + plane;
    uint pair = (uint)(y >> 1);
    CelMemory memory = _engine.Memory;
    ushort frame = memory.ReadHalfword(_source + pair * _readModulo + offset);
    CcbControl flags = _engine.Flags;
    ushort processed = PixelProcessor.Process(pixel.Pixel, frame, pixel.Amv, _engine.PixelControl, flags);
    ushort output = Projector.Apply(
      pixel.RawVhBits,
      processed,
      frame,
      flags,
      _engine.Control0,
      _engine.Pre1,
      _engine.CelOriginVh);
    memory.WriteHalfword(_target + pair * _writeModulo + offset, output);
    _rowPixels++;
  }
}
