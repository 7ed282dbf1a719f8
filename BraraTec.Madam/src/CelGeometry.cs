/*
 * Holds a CEL's 16.16 fixed-point position and step vectors, its sprite size, clip bounds and CCB
 * flags, all set by the caller before TryInitVisual runs. TryInitVisual first rejects CELs with no
 * winding flag or whose corners lie wholly beyond one clip edge. It then picks a mapping: a line
 * map for unit axis-aligned steps at whole-pixel positions, a scale map for other axis-aligned
 * steps, or an arbitrary map after a winding test. Line and scale maps can shift the stored
 * position by half a pixel and set the texture start and limit values, and ConsumeHeightStart
 * counts down the skipped source rows.
 */
namespace BraraTec.Madam;

/// <summary>
/// Holds CEL geometry and prepares CEL maps.
/// </summary>
public sealed class CelGeometry
{
  /// <summary>
  /// 0.5 and 1.0 in 16.16 fixed point.
  /// </summary>
  private const int FixedHalf = 1 << 15;
  private const int FixedOne = 1 << 16;

  /// <summary>
  /// Gets or sets the 16.16 x position.
  /// </summary>
  public int XPosition1616 { get; set; }

  /// <summary>
  /// Gets or sets the 16.16 y position.
  /// </summary>
  public int YPosition1616 { get; set; }

  /// <summary>
  /// Gets or sets the 16.16 horizontal x increment.
  /// </summary>
  public int Hdx1616 { get; set; }

  /// <summary>
  /// Gets or sets the 16.16 horizontal y increment.
  /// </summary>
  public int Hdy1616 { get; set; }

  /// <summary>
  /// Gets or sets the 16.16 vertical x increment.
  /// </summary>
  public int Vdx1616 { get; set; }

  /// <summary>
  /// Gets or sets the 16.16 vertical y increment.
  /// </summary>
  public int Vdy1616 { get; set; }

  /// <summary>
  /// Gets or sets the 16.16 horizontal perspective x increment.
  /// </summary>
  public int Hddx1616 { get; set; }

  /// <summary>
  /// Gets or sets the 16.16 horizontal perspective y increment.
  /// </summary>
  public int Hddy1616 { get; set; }

  /// <summary>
  /// Gets or sets the source sprite width.
  /// </summary>
  public int SpriteWidth { get; set; }

  /// <summary>
  /// Gets or sets the source sprite height.
  /// </summary>
  public int SpriteHeight { get; set; }

  /// <summary>
  /// Gets or sets the horizontal clip.
  /// </summary>
  public int ClipX { get; set; }

  /// <summary>
  /// Gets or sets the vertical clip.
  /// </summary>
  public int ClipY { get; set; }

  /// <summary>
  /// Gets or sets CCB flags used during initialization.
  /// </summary>
  public CcbControl Flags { get; set; }

  /// <summary>
  /// Gets the selected rasterization method.
  /// </summary>
  public TexelFunction TexelFunction { get; private set; }

  /// <summary>
  /// Gets the initial horizontal texture skip.
  /// </summary>
  public int TextureWidthStart { get; private set; }

  /// <summary>
  /// Gets the initial vertical texture skip.
  /// </summary>
  public int TextureHeightStart { get; private set; }

  /// <summary>
  /// Gets the horizontal texture draw limit.
  /// </summary>
  public int TextureWidthLimit { get; private set; }

  /// <summary>
  /// Gets the vertical texture draw limit.
  /// </summary>
  public int TextureHeightLimit { get; private set; }

  /// <summary>
  /// Gets the horizontal scale map texel increment.
  /// </summary>
  public int TexelIncrementX { get; private set; }

  /// <summary>
  /// Gets the vertical scale map texel increment.
  /// </summary>
  public int TexelIncrementY { get; private set; }

  /// <summary>
  /// Attempts to initialize the visual map.
  /// </summary>
  /// <param name="packed">Whether the CEL is packed.</param>
  /// <returns>Whether drawing should continue.</returns>
  public bool TryInitVisual(bool packed)
  {
    // With neither winding flag set, nothing is drawn.
    if ((Flags & (CcbControl.Clockwise | CcbControl.CounterClockwise)) == 0)
    {
      return false;
    }

    // Unpacked CELs test four corners in whole pixels, the far one adding the perspective change
    // accumulated over every row. Example: x = 10.0, Hdx = 1.0 and width 4 give xPos1 = 14. The
    // CEL is rejected only when all four corners lie beyond the same edge.
    if (!packed)
    {
      int xPos0 = XPosition1616 >> 16;
      int xPos1 = (XPosition1616
        + Hdx1616 * SpriteWidth) >> 16;
      int xPos2 = (XPosition1616
        + Vdx1616 * SpriteHeight) >> 16;
      int xPos3 = (XPosition1616
        + Vdx1616 * SpriteHeight
        + (Hdx1616 + Hddx1616 * SpriteHeight) * SpriteWidth) >> 16;

      if (xPos0 < 0 && xPos1 < 0 && xPos2 < 0 && xPos3 < 0)
      {
        return false;
      }

      if (xPos0 > ClipX && xPos1 > ClipX
        && xPos2 > ClipX && xPos3 > ClipX)
      {
        return false;
      }

      int yPos0 = YPosition1616 >> 16;
      int yPos1 = (YPosition1616
        + Hdy1616 * SpriteWidth) >> 16;
      int yPos2 = (YPosition1616
        + Vdy1616 * SpriteHeight) >> 16;
      int yPos3 = (YPosition1616
        + Vdy1616 * SpriteHeight
        + (Hdy1616 + Hddy1616 * SpriteHeight) * SpriteWidth) >> 16;

      if (yPos0 < 0 && yPos1 < 0 && yPos2 < 0 && yPos3 < 0)
      {
        return false;
      }

      if (yPos0 > ClipY && yPos1 > ClipY
        && yPos2 > ClipY && yPos3 > ClipY)
      {
        return false;
      }
    }
    else
    {
      // Packed CELs test only the origin and the last-row start, without using the width; the
      // horizontal steps stand in for the far edge, so a CEL left of 0 is rejected only if those
      // steps cannot move it rightward.
      int xPos0 = XPosition1616 >> 16;
      int xPos1 = (XPosition1616
        + Vdx1616 * SpriteHeight) >> 16;

      if (xPos0 < 0 && xPos1 < 0 && Hdx1616 <= 0 && Hddx1616 <= 0)
      {
        return false;
      }

      if (xPos0 > ClipX && xPos1 > ClipX && Hdx1616 >= 0 && Hddx1616 >= 0)
      {
        return false;
      }

      int yPos0 = YPosition1616 >> 16;
      int yPos1 = (YPosition1616
        + Vdy1616 * SpriteHeight) >> 16;

      if (yPos0 < 0 && yPos1 < 0 && Hdy1616 <= 0 && Hddy1616 <= 0)
      {
        return false;
      }

      if (yPos0 > ClipY && yPos1 > ClipY && Hdy1616 >= 0 && Hddy1616 >= 0)
      {
        return false;
      }
    }

    // Without perspective, an axis-aligned placement may use a line or scale map.
    if (Hddx1616 == 0 && Hddy1616 == 0)
    {
      // Qualify for line/scale map.
      if (Hdx1616 == 0 && Vdy1616 == 0)
      {
        // Here the horizontal step has no x part and the vertical step no y part. Opposite signs
        // of Hdy and Vdx require Clockwise, and any other sign combination requires
        // CounterClockwise; without the required flag the CEL is rejected by the final return of
        // this block.
        if ((Hdy1616 < 0 && Vdx1616 > 0)
          || (Hdy1616 > 0 && Vdx1616 < 0))
        {
          if ((Flags & CcbControl.Clockwise) != 0)
          {
            // Unit steps at a whole-pixel position, with both fractional parts zero, qualify for
            // the line map; anything else falls back to the scale map.
            if (Abs(Hdy1616) == FixedOne
              && Abs(Vdx1616) == FixedOne
              && (((YPosition1616 | XPosition1616) & 0x0000_FFFF) == 0))
            {
              return InitLineMap();
            }

            InitScaleMap();
            return true;
          }
        }
        else if ((Flags & CcbControl.CounterClockwise) != 0)
        {
          if (Abs(Hdy1616) == FixedOne
            && Abs(Vdx1616) == FixedOne
            && (((YPosition1616 | XPosition1616) & 0x0000_FFFF) == 0))
          {
            return InitLineMap();
          }

          InitScaleMap();
          return true;
        }

        return false;
      }

      if (Hdy1616 == 0 && Vdx1616 == 0)
      {
        // Rows run along x here: opposite signs of Hdx and Vdy require CounterClockwise, and any
        // other combination requires Clockwise.
        if ((Hdx1616 < 0 && Vdy1616 > 0)
          || (Hdx1616 > 0 && Vdy1616 < 0))
        {
          if ((Flags & CcbControl.CounterClockwise) != 0)
          {
            if (Abs(Hdx1616) == FixedOne
              && Abs(Vdy1616) == FixedOne
              && (((YPosition1616 | XPosition1616) & 0x0000_FFFF) == 0))
            {
              return InitLineMap();
            }

            InitScaleMap();
            return true;
          }
        }
        else if ((Flags & CcbControl.Clockwise) != 0)
        {
          if (Abs(Hdx1616) == FixedOne
            && Abs(Vdy1616) == FixedOne
            && (((YPosition1616 | XPosition1616) & 0x0000_FFFF) == 0))
          {
            return InitLineMap();
          }

          InitScaleMap();
          return true;
        }

        return false;
      }
    }

    // All other placements go to the arbitrary map unless the winding test culls them; packed CELs
    // use a width of 2048 for that test.
    if (QuadCcwTest(packed ? 2048 : SpriteWidth))
    {
      return false;
    }

    InitArbitraryMap();
    return true;
  }

  /// <summary>
  /// Consumes the initial texture height skip.
  /// </summary>
  /// <returns>Whether the source row should be skipped.</returns>
  internal bool ConsumeHeightStart()
  {
    // Each call uses up one skipped row: a start of 3 yields true three times, then false.
    if (TextureHeightStart == 0)
    {
      return false;
    }

    --TextureHeightStart;
    return true;
  }

  /// <summary>
  /// 16.16 values as doubles, so 0x18000 becomes 1.5.
  /// </summary>
  private double Hdx => Hdx1616 / (double)FixedOne;
  private double Hdy => Hdy1616 / (double)FixedOne;
  private double Vdx => Vdx1616 / (double)FixedOne;
  private double Vdy => Vdy1616 / (double)FixedOne;
  private double Hddx => Hddx1616 / (double)FixedOne;
  private double Hddy => Hddy1616 / (double)FixedOne;

  private bool InitLineMap()
  {
    TexelFunction = TexelFunction.Line;
    TextureWidthStart = 0;
    TextureHeightStart = 0;
    TextureHeightLimit = SpriteHeight;

    // The stored position moves back half a pixel on each axis that steps negatively, through
    // either its horizontal or its vertical step.
    if (Hdx1616 < 0)
    {
      XPosition1616 -= FixedHalf;
    }
    else if (Vdx1616 < 0)
    {
      XPosition1616 -= FixedHalf;
    }

    if (Hdy1616 < 0)
    {
      YPosition1616 -= FixedHalf;
    }
    else if (Vdy1616 < 0)
    {
      YPosition1616 -= FixedHalf;
    }

    // The row count is clamped where rows run off an edge. Example: x = 5 stepping left over 10
    // rows reaches -4, so 6 rows (x 5 down to 0) are kept; stepping right from x = 315 with ClipX
    // 319 keeps 319 - 315 + 1 = 5. Only one of Vdx and Vdy is nonzero in a line map, so only one
    // of these blocks applies.
    if (Vdx1616 < 0)
    {
      int lastRowX = ((XPosition1616 - ((SpriteHeight - 1) << 16))
        >> 16);

      if (lastRowX < 0)
      {
        TextureHeightLimit = (XPosition1616 >> 16) + 1;
      }

      if (TextureHeightLimit > SpriteHeight)
      {
        TextureHeightLimit = SpriteHeight;
      }
    }
    else if (Vdx1616 > 0
      && (XPosition1616 + (SpriteHeight << 16)) >> 16 > ClipX)
    {
      TextureHeightLimit = ClipX - (XPosition1616 >> 16) + 1;
    }

    if (Vdy1616 < 0)
    {
      int lastRowY = ((YPosition1616 - ((SpriteHeight - 1) << 16))
        >> 16);

      if (lastRowY < 0)
      {
        TextureHeightLimit = (YPosition1616 >> 16) + 1;
      }

      if (TextureHeightLimit > SpriteHeight)
      {
        TextureHeightLimit = SpriteHeight;
      }
    }
    else if (Vdy1616 > 0
      && (YPosition1616 + (SpriteHeight << 16)) >> 16 > ClipY)
    {
      TextureHeightLimit = ClipY - (YPosition1616 >> 16) + 1;
    }

    // The width limit counts pixels to the edge that the horizontal step moves toward; only one of
    // Hdx and Hdy is nonzero here.
    if (Hdx1616 < 0)
    {
      TextureWidthLimit = (XPosition1616 >> 16) + 1;
    }
    else if (Hdx1616 > 0)
    {
      TextureWidthLimit = ClipX - (XPosition1616 >> 16) + 1;
    }

    if (Hdy1616 < 0)
    {
      TextureWidthLimit = (YPosition1616 >> 16) + 1;
    }
    else if (Hdy1616 > 0)
    {
      TextureWidthLimit = ClipY - (YPosition1616 >> 16) + 1;
    }

    // If the start is left of the edge and the step moves further left, nothing is visible. If the
    // step moves right, that many texels or rows are skipped; for example, x = -3 gives a start of
    // 3.
    if (XPosition1616 < 0)
    {
      if (Hdx1616 < 0)
      {
        return false;
      }

      if (Hdx1616 > 0)
      {
        TextureWidthStart = -(XPosition1616 >> 16);
      }

      if (Vdx1616 < 0)
      {
        return false;
      }

      if (Vdx1616 > 0)
      {
        TextureHeightStart = -(XPosition1616 >> 16);
      }
    }
    else if ((XPosition1616 >> 16) > ClipX)
    {
      // Past ClipX the rule mirrors: a step moving right rejects the CEL, and one moving left
      // skips x - ClipX.
      if (Hdx1616 > 0)
      {
        return false;
      }

      if (Hdx1616 < 0)
      {
        TextureWidthStart = (XPosition1616 >> 16) - ClipX;
      }

      if (Vdx1616 > 0)
      {
        return false;
      }

      if (Vdx1616 < 0)
      {
        TextureHeightStart = (XPosition1616 >> 16) - ClipX;
      }
    }

    // The y axis follows the same rules against 0 and ClipY.
    if (YPosition1616 < 0)
    {
      if (Hdy1616 < 0)
      {
        return false;
      }

      if (Hdy1616 > 0)
      {
        TextureWidthStart = -(YPosition1616 >> 16);
      }

      if (Vdy1616 < 0)
      {
        return false;
      }

      if (Vdy1616 > 0)
      {
        TextureHeightStart = -(YPosition1616 >> 16);
      }
    }
    else if ((YPosition1616 >> 16) > ClipY)
    {
      if (Hdy1616 > 0)
      {
        return false;
      }

      if (Hdy1616 < 0)
      {
        TextureWidthStart = (YPosition1616 >> 16) - ClipY;
      }

      if (Vdy1616 > 0)
      {
        return false;
      }

      if (Vdy1616 < 0)
      {
        TextureHeightStart = (YPosition1616 >> 16) - ClipY;
      }
    }

    // Drawing proceeds only with at least one pixel of room along a row.
    return TextureWidthLimit > 0;
  }

  private void InitScaleMap()
  {
    TexelFunction = TexelFunction.Scale;

    if (Hdx1616 < 0)
    {
      XPosition1616 -= FixedHalf;
    }
    else if (Vdx1616 < 0)
    {
      XPosition1616 -= FixedHalf;
    }

    if (Hdy1616 < 0)
    {
      YPosition1616 -= FixedHalf;
    }
    else if (Vdy1616 < 0)
    {
      YPosition1616 -= FixedHalf;
    }

    // Each increment is the sign of the summed steps on its axis, and the x increment is then
    // scaled by four; for example, Hdx = 1.5 and Vdx = 0 give +4.
    int stepSumX1616 = Hdx1616 + Vdx1616;
    int stepSumY1616 = Hdy1616 + Vdy1616;

    TexelIncrementX = stepSumX1616 < 0 ? -1 : 1;
    TexelIncrementY = stepSumY1616 < 0 ? -1 : 1;
    TexelIncrementX <<= 2;

    TextureWidthStart = 0;
    TextureHeightStart = 0;
  }

  private void InitArbitraryMap()
  {
    TexelFunction = TexelFunction.Arbitrary;
    TextureWidthStart = 0;
    TextureHeightStart = 0;
  }

  private bool QuadCcwTest(int width)
  {
    const CcbControl bothDirections =
      CcbControl.Clockwise | CcbControl.CounterClockwise;

    // With both winding flags set, no CEL is culled here.
    if ((Flags & bothDirections) == bothDirections)
    {
      return false;
    }

    // Winding is computed for four step-vector variants that add Hddx and Hddy scaled by the
    // height, the width or both; if any variant disagrees, the result is false and the CEL is
    // drawn.
    CcbControl test = TexelCcwTest(Hdx, Hdy, Vdx, Vdy);

    if (test != TexelCcwTest(Hdx, Hdy, Vdx + Hddx * width, Vdy + Hddy * width))
    {
      return false;
    }

    if (test != TexelCcwTest(
      Hdx + Hddx * SpriteHeight,
      Hdy + Hddy * SpriteHeight,
      Vdx,
      Vdy))
    {
      return false;
    }

    if (test != TexelCcwTest(
      Hdx + Hddx * SpriteHeight,
      Hdy + Hddy * SpriteHeight,
      Vdx + Hddx * SpriteHeight * width,
      Vdy + Hddy * SpriteHeight * width))
    {
      return false;
    }

    // When all four variants agree, this returns true, making TryInitVisual reject the CEL, only
    // if that winding equals the single flag set.
    return test == (Flags & bothDirections);
  }

  private static CcbControl TexelCcwTest(
    double hdx,
    double hdy,
    double vdx,
    double vdy)
  {
    // The expression reduces to vdx*hdy - hdx*vdy. With hdx = vdy = 1 and the rest 0 it is -1,
    // giving CounterClockwise; a zero result counts as Clockwise.
    double scalar =
      (hdx + vdx) * (hdy - vdy) + vdx * vdy - hdx * hdy;
    return scalar < 0
      ? CcbControl.CounterClockwise
      : CcbControl.Clockwise;
  }

  private static int Abs(int value)
  {
    return value > 0 ? value : -value;
  }
}
