/*
 * Reduces both BIOS images, the disc identifier and the tuning settings to a 64-bit value that the
 * peers compare during the handshake. A fixed domain string is hashed first, then each input in
 * order, with the tuning rendered as text by FormatTuning. The first eight bytes of the SHA-256
 * digest, read little-endian, form the result.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BraraTec.Core;

namespace BraraTec.Host.Netplay;

public static class NetplayContentHash
{
    /// <summary>
    /// Hashed ahead of the content, so both peers must use the same string to get equal values.
    /// </summary>
    private const string Domain = "5DO-netplay-v1";

    public static ulong Compute(ReadOnlySpan<byte> bios1, ReadOnlySpan<byte> bios2,
        string discId, EmulatorTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(discId);
        ArgumentNullException.ThrowIfNull(tuning);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes(Domain));
        hash.AppendData(bios1);
        hash.AppendData(bios2);
        hash.AppendData(Encoding.UTF8.GetBytes(discId));
        hash.AppendData(Encoding.UTF8.GetBytes(FormatTuning(tuning)));
        Span<byte> digest = stackalloc byte[32];
        hash.GetHashAndReset(digest);
        return BinaryPrimitives.ReadUInt64LittleEndian(digest);
    }

    /// <summary>
    /// Joins the tuning fields with '|' in a fixed order, numbers in invariant culture and flags as
    /// 1 or 0. A null RandomSeed is written as default, otherwise as eight hex digits. Any change
    /// to the order or format changes every content hash.
    /// </summary>
    public static string FormatTuning(EmulatorTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        var random = tuning.RandomSeed?.ToString("X8", CultureInfo.InvariantCulture)
            ?? "default";
        var builder = new StringBuilder();
        builder.Append(tuning.ArmClock.ToString(CultureInfo.InvariantCulture)).Append('|');
        builder.Append(tuning.Region.ToString()).Append('|');
        builder.Append(tuning.ArmTiming.ToString()).Append('|');
        builder.Append(tuning.ClioTimers.ToString()).Append('|');
        builder.Append(tuning.CelTiming.ToString()).Append('|');
        builder.Append(tuning.CdromTiming.ToString()).Append('|');
        builder.Append(tuning.CdSpeed.ToString()).Append('|');
        builder.Append(tuning.MemoryConfiguration.ToString()).Append('|');
        builder.Append(random).Append('|');
        builder.Append(tuning.FixMode.ToString()).Append('|');
        builder.Append(tuning.CpuBackend.ToString()).Append('|');
        builder.Append(tuning.HighResolution ? '1' : '0').Append('|');
        builder.Append(tuning.TrueHighResolution ? '1' : '0').Append('|');
        builder.Append(tuning.OperaDipir ? '1' : '0').Append('|');
        builder.Append(tuning.OperaSoftReset ? '1' : '0').Append('|');
        builder.Append(tuning.SwiHle ? '1' : '0');
        return builder.ToString();
    }
}
