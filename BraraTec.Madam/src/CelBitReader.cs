using BraraTec.Core;

namespace BraraTec.Madam;

/// <summary>
/// Reads variable bit-depth CEL data using the CEL engine's byte-swapped
/// fetch order.
/// </summary>
public sealed class CelBitReader
{
  /// <summary>
  /// Masks[n] keeps the low n bits. Only widths 0 through 8 are indexed here, all for reads within
  /// one byte.
  /// </summary>
  private static readonly uint[] Masks =
  [
    0,
    0b1,
    0b11,
    0b111,
    0b1111,
    0b1_1111,
    0b11_1111,
    0b111_1111,
    0b1111_1111
  ];

  private readonly IRam _ram;

  private uint _buffer;
  private uint _point;
  private int _bitPoint;
  /// <summary>
  /// The width is never 0. SetBitRate turns 0 into 1 and clamps anything over 32 to 32.
  /// </summary>
  private int _bitRate = 1;

  /// <summary>
  /// Initializes a reader over RAM.
  /// </summary>
  /// <param name="ram">The RAM containing CEL data.</param>
  public CelBitReader(IRam ram)
  {
    ArgumentNullException.ThrowIfNull(ram);
    _ram = ram;
  }

  /// <summary>
  /// Gets the current byte position.
  /// </summary>
  public uint BytePosition => _point;

  /// <summary>
  /// Gets the current bit position.
  /// </summary>
  public int BitPosition => _bitPoint;

  /// <summary>
  /// Gets the active bit width.
  /// </summary>
  public int BitRate => _bitRate;

  /// <summary>
  /// Attaches a data buffer and resets the read position.
  /// </summary>
  /// <param name="buffer">The source buffer address.</param>
  public void AttachBuffer(uint buffer)
  {
    _buffer = buffer;
    _point = 0;
    _bitPoint = 0;
  }

  /// <summary>
  /// Sets the number of bits read by <see cref="Read()"/>.
  /// </summary>
  /// <param name="bits">The bit width from 0 through 32.</param>
  public void SetBitRate(byte bits)
  {
    _bitRate = bits <= 32 ? bits : 32;

    if (_bitRate == 0)
    {
      _bitRate = 1;
    }
  }

  /// <summary>
  /// Sets the byte and bit position.
  /// </summary>
  /// <param name="bytePosition">The byte position.</param>
  /// <param name="bitPosition">The bit position from 0 through 7.</param>
  public void SetPosition(uint bytePosition, byte bitPosition)
  {
    _point = bytePosition;
    _bitPoint = bitPosition;
  }

  /// <summary>
  /// Sets the absolute source bit position.
  /// </summary>
  /// <param name="bitPosition">The absolute bit position.</param>
  public void SetPos(uint bitPosition)
  {
    SetPosition(bitPosition >> 3, (byte)(bitPosition & 0b111));
  }

  /// <summary>
  /// Skips a number of bits.
  /// </summary>
  /// <param name="bits">The number of bits to skip.</param>
  public void Skip(uint bits)
  {
    // Example: at bit 5, skipping 12 bits gives 17, so the reader moves 2 bytes ahead and lands on
    // bit 1.
    bits += (uint)_bitPoint;
    _point += bits >> 3;
    _bitPoint = (int)(bits & 0b111);
  }

  /// <summary>
  /// Reads the configured bit width.
  /// </summary>
  /// <returns>The integer read from the current position.</returns>
  public uint Read()
  {
    uint value = 0;

    // A zero buffer address means no data. Reads return 0 and do not advance.
    if (_buffer == 0)
    {
      return value;
    }

    int remaining = _bitRate;

    // Fast path when the value fits in the current byte
    if ((8 - _bitPoint) > _bitRate)
    {
      value = ReadByte(_point);
      value >>= 8 - _bitPoint - _bitRate;
      value &= Masks[_bitRate];
      _bitPoint += _bitRate;
      return value;
    }

    // Take the unread low bits of the partly used byte first. The index 8 - _bitPoint is at most
    // 7.
    if (_bitPoint != 0)
    {
      value = ReadByte(_point) & Masks[8 - _bitPoint];
      ++_point;
      remaining -= 8 - _bitPoint;
    }

    while (remaining >= 8)
    {
      value = (value << 8) | ReadByte(_point);
      ++_point;
      remaining -= 8;
    }

    // Take the top `remaining` bits of the next byte. _point stays on it because the byte is only
    // partly consumed.
    if (remaining > 0)
    {
      value <<= remaining;
      value |= (uint)(ReadByte(_point) >> (8 - remaining));
    }

    _bitPoint = remaining;
    return value;
  }

  /// <summary>
  /// Sets the bit width and reads a value.
  /// </summary>
  /// <param name="bits">The bit width from 0 through 32.</param>
  /// <returns>The integer read from the current position.</returns>
  public uint Read(byte bits)
  {
    SetBitRate(bits);
    return Read();
  }

  /// <summary>
  /// Reads lrform pixel bits (msb first).
  /// </summary>
  /// <param name="bits">The number of bits to read.</param>
  /// <returns>The integer read.</returns>
  public uint ReadLrForm(byte bits)
  {
    SetBitRate(bits);
    uint value = 0;

    if (_buffer == 0)
    {
      return value;
    }

    for (int i = 0; i < bits; i++)
    {
      value <<= 1;

      // We are swapping the order of the 16 bit chunks.
      uint offset = (_point & 0b1) + ((_point >> 1) << 2);
      value |= (uint)((ReadByte(offset) >> (7 - _bitPoint)) & 0b1);

      _bitPoint++;
      if (_bitPoint == 8)
      {
        _bitPoint = 0;
        _point++;
      }
    }

    return value;
  }

  /// <summary>
  /// Offset p is read at p ^ 3 within its 32-bit word: 0 reads byte 3, 1 reads byte 2, and 5 reads
  /// byte 6.
  /// </summary>
  private byte ReadByte(uint point)
  {
    // Our data is in bytes. It's in big endian order, so cast to bytes and XOR it.
    // It's a weird ass format, but it chews up less memory space per CEL
    // than padding data to align to 32 bit words.
    return _ram.Read8(_buffer + (point ^ 3));
  }
}
