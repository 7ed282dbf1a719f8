/*
 * Turns text such as "0x100=DEAD;68=E8" into address and byte entries, then writes each byte into
 * machine RAM at consecutive addresses. Parse throws FormatException on the first malformed group,
 * and Apply parses everything before writing, so a bad specification writes nothing.
 */
using System.Globalization;

namespace BraraTec.Host;

/// <summary>
/// Parses deterministic memory mutations for diagnostic captures and writes them to RAM byte by byte.
/// </summary>
public static class MemoryPatch
{
    public static IReadOnlyList<MemoryPatchEntry> Parse(string specification)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(specification);
        var entries = new List<MemoryPatchEntry>();
        // Groups are separated by ';' or '|', trimmed, and empty groups are dropped.
        foreach (var group in specification.Split([';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = group.IndexOf('=');
            // Rejects a missing '=' (index -1), a leading '=' as in "=00" and a trailing '=' as in
            // "64=".
            if (equals <= 0 || equals == group.Length - 1)
                throw new FormatException($"Patch '{group}' must be address=hexbytes.");

            // Only the first '=' splits the group; any later '=' ends up in the byte text and
            // fails the hex parse.
            var addressText = group[..equals].Trim();
            var valueText = group[(equals + 1)..].Trim();
            if (!TryParseAddress(addressText, out var address))
                throw new FormatException($"Patch address '{addressText}' is not a valid 32-bit address.");

            // Removes "0x", spaces, commas and hyphens anywhere in the text, so "0xDE, 0xAD" and
            // "DE-AD" both give DE AD. An odd digit count such as "0" fails in FromHexString.
            var hex = valueText
                .Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(" ", string.Empty, StringComparison.Ordinal)
                .Replace(",", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal);
            byte[] bytes;
            try { bytes = Convert.FromHexString(hex); }
            catch (FormatException ex)
            { throw new FormatException($"Patch bytes '{valueText}' are not valid hexadecimal.", ex); }
            // Reached when the byte text held only separators, as in "64=0x", which leaves an
            // empty hex string.
            if (bytes.Length == 0) throw new FormatException($"Patch at {addressText} has no bytes.");

            entries.Add(new MemoryPatchEntry(address, bytes));
        }
        // Reached when every group was empty, as in ";;".
        if (entries.Count == 0) throw new FormatException("The patch specification is empty.");
        return entries;
    }

    /// <summary>
    /// Returns the number of bytes written: "0x100=DEAD;68=E8" gives 3.
    /// </summary>
    public static int Apply(BraraTec.Machine.BraraTecMachine machine, string specification)
    {
        ArgumentNullException.ThrowIfNull(machine);
        var entries = Parse(specification);
        var byteCount = 0;
        foreach (var entry in entries)
        {
            // BraraTecMemory stores little-endian words; byte writes are the architecturally visible mutation.
            for (var i = 0; i < entry.Bytes.Length; i++)
            {
                machine.Memory.Ram.Write8(entry.Address + (uint)i, entry.Bytes[i]);
                byteCount++;
            }
        }
        return byteCount;
    }

    /// <summary>
    /// Hex needs the "0x" prefix; "100" without it is decimal 100. Negative values and values above
    /// uint.MaxValue fail to parse.
    /// </summary>
    private static bool TryParseAddress(string text, out uint address)
    {
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return uint.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address);
        return uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out address);
    }
}
