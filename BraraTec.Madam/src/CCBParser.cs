/*
 * Decodes a CCB in RAM into a CcbHeader by walking its words with a cursor that starts one word
 * past the flags word. Each pointer field is self-relative or absolute according to its own flag.
 * The next, source, PLUT and position slots always advance the cursor, while size, perspective and
 * pixel-control words take space only when their load flags are set. Preamble words come from the
 * CCB or from the start of the source data, and the final cursor becomes BodyAddress.
 */
using BraraTec.Core;

namespace BraraTec.Madam;

/// <summary>
/// Parses the CCB/preamble block that starts a CEL engine command.
/// </summary>
public sealed class CcbParser
{
  // The CEL engine/DMA ignore the two high pointer bits.
  private const uint PointerMask = 0x00ff_ffff;

  private readonly IRam _ram;
  private readonly CelMemory? _celMemory;

  /// <summary>
  /// Highest valid byte address; pointers above it are marked invalid or end the chain.
  /// </summary>
  private uint MaximumVramAddress =>
    (uint)(_ram.Layout.RamSize - 1);

  /// <summary>
  /// Initializes a CCB parser for a RAM image.
  /// </summary>
  /// <param name="ram">The RAM containing CCBs.</param>
  public CcbParser(IRam ram)
    : this(ram, null)
  {
  }

  internal CcbParser(IRam ram, CelMemory? celMemory)
  {
    ArgumentNullException.ThrowIfNull(ram);
    _ram = ram;
    _celMemory = celMemory;
  }

  /// <summary>
  /// Parses a CCB at an address.
  /// </summary>
  /// <param name="address">The 32-bit-aligned CCB address.</param>
  /// <returns>A parsed CCB header.</returns>
  public CcbHeader Parse(uint address)
  {
    CcbHeader header = new()
    {
      Address = address,
      Flags = (CcbControl)ReadWord(address)
    };

    uint cursor = address + 4;

    // The low two bits are cleared to word-align the pointer. A relative pointer counts from the
    // word after its field: for a CCB at 0x1000 the field sits at 0x1004, so a value of 0x100
    // yields 0x100 + 0x1004 + 4 = 0x1108, masked to 24 bits.
    header.NextCcb = ReadWord(cursor) & ~3u;
    if ((header.Flags & CcbControl.NextPointerAbsolute) == 0)
    {
      header.NextCcb = (header.NextCcb + cursor + 4) & PointerMask;
    }

    // A zero or out-of-RAM next pointer makes this CCB the final one in the chain.
    header.NextIsLast =
      header.NextCcb == 0 || header.NextCcb > MaximumVramAddress;
    cursor += 4;

    header.PData = ReadWord(cursor) & ~3u;
    if ((header.Flags & CcbControl.SourcePointerAbsolute) == 0)
    {
      header.PData = (header.PData + cursor + 4) & PointerMask;
    }

    header.PDataInvalid = header.PData > MaximumVramAddress;
    cursor += 4;

    if ((header.Flags & CcbControl.LoadPlut) != 0)
    {
      header.PlutData = ReadWord(cursor) & ~3u;
      if ((header.Flags & CcbControl.PlutPointerAbsolute) == 0)
      {
        header.PlutData = (header.PlutData + cursor + 4) & PointerMask;
      }

      header.PlutDataInvalid = header.PlutData > MaximumVramAddress;
    }
    // The PLUT slot is passed over whether or not it was loaded.
    cursor += 4;

    if ((header.Flags & CcbControl.HasPosition) != 0)
    {
      header.XPosition = (int)ReadWord(cursor);
      cursor += 4;
      header.YPosition = (int)ReadWord(cursor);
      cursor += 4;
    }
    else
    {
      // The position slot is reserved even when unused, so the size words always start at the same
      // offset.
      cursor += 8;
    }

    if ((header.Flags & CcbControl.LoadSize) != 0)
    {
      // Horizontal steps drop their low four bits with a sign-preserving shift; the vertical steps
      // below are kept as read.
      header.Hdx = (int)ReadWord(cursor) >> 4;
      cursor += 4;
      header.Hdy = (int)ReadWord(cursor) >> 4;
      cursor += 4;
      header.Vdx = (int)ReadWord(cursor);
      cursor += 4;
      header.Vdy = (int)ReadWord(cursor);
      cursor += 4;
    }

    if ((header.Flags & CcbControl.LoadPerspective) != 0)
    {
      header.Hddx = (int)ReadWord(cursor) >> 4;
      cursor += 4;
      header.Hddy = (int)ReadWord(cursor) >> 4;
      cursor += 4;
    }

    if ((header.Flags & CcbControl.LoadPixelProcessor) != 0)
    {
      header.PixelControl = ReadWord(cursor);
      cursor += 4;
    }

    // With the preamble in the CCB, source data begins at PData itself; a packed CEL carries only
    // the first preamble word.
    if ((header.Flags & CcbControl.CcbPreamble) != 0)
    {
      header.PDataCursor = header.PData;
      header.Pre0 = ReadWord(cursor);
      cursor += 4;

      if ((header.Flags & CcbControl.Packed) == 0)
      {
        header.Pre1 = ReadWord(cursor);
        cursor += 4;
      }
    }
    else if (!header.PDataInvalid)
    {
      // Without CCBPRE, the source pointer starts with the preamble.
      header.PDataCursor = header.PData;
      header.Pre0 = ReadWord(header.PDataCursor);
      header.PDataCursor += 4;

      if ((header.Flags & CcbControl.Packed) == 0)
      {
        header.Pre1 = ReadWord(header.PDataCursor);
        header.PDataCursor += 4;
      }
    }

    header.BodyAddress = cursor;
    return header;
  }

  private uint ReadWord(uint address)
  {
    return _celMemory?.ReadWord(address) ?? _ram.Read32(address);
  }
}
