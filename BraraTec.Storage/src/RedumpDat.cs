using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace BraraTec.Storage;

/// <summary>
/// One ROM as a Redump datafile describes it, with the hashes Redump recorded from the
/// physical medium. Hash strings are upper-case hex; empty means none was recorded or it
/// was malformed.
/// </summary>
public sealed record DatRom(
    string Name,
    long Size,
    string Crc32,
    string Md5,
    string Sha1);

/// <summary>
/// One Redump-catalogued disc: a game entry and the complete set of ROMs that make it up.
/// </summary>
public sealed record DatGame(
    string Name,
    string Description,
    IReadOnlyList<DatRom> Roms);

/// <summary>
/// A parsed Redump datafile, the reference physical-disc dumps are verified against.
/// </summary>
public sealed class RedumpDat
{
    private RedumpDat(IReadOnlyList<DatGame> games)
    {
        Games = games;
    }

    public IReadOnlyList<DatGame> Games { get; }

    public int RomCount
    {
        get
        {
            // This is recomputed on every access, not cached.
            int total = 0;
            foreach (var game in Games)
            {
                total += game.Roms.Count;
            }
            return total;
        }
    }

    public static RedumpDat Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// Parses a datafile. Only &lt;game&gt; children of the &lt;datafile&gt; root contribute,
    /// and only with at least one &lt;rom&gt; that has a name, a positive size and a
    /// well-formed hash; everything else is skipped.
    /// </summary>
    public static RedumpDat Parse(string xml)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(xml);

        XDocument document;
        try
        {
            document = XDocument.Parse(xml, LoadOptions.None);
        }
        catch (XmlException e)
        {
            // Malformed XML surfaces as InvalidDataException, the same type as the other DAT
            // errors. The original exception is kept as the inner one.
            throw new InvalidDataException("The DAT is not valid XML: " + e.Message, e);
        }

        var root = document.Root;
        // The element name is matched case-insensitively by local name only, so any namespace on
        // the root is ignored.
        if (root == null || !string.Equals(root.Name.LocalName, "datafile", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The DAT root must be a <datafile> element.");
        }

        var games = new List<DatGame>();
        foreach (var game in root.Elements())
        {
            if (!string.Equals(game.Name.LocalName, "game", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A missing name attribute becomes an empty name, and that game is skipped below.
            string name = ((string?)game.Attribute("name"))?.Trim() ?? string.Empty;
            string description = string.Empty;
            var roms = new List<DatRom>();
            foreach (var child in game.Elements())
            {
                if (string.Equals(child.Name.LocalName, "description", StringComparison.OrdinalIgnoreCase))
                {
                    description = child.Value.Trim();
                    continue;
                }
                if (!string.Equals(child.Name.LocalName, "rom", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string romName = ((string?)child.Attribute("name"))?.Trim() ?? string.Empty;
                string sizeText = ((string?)child.Attribute("size"))?.Trim() ?? string.Empty;
                // The size must be a positive integer in invariant-culture form. Signs, decimals
                // and thousands separators are rejected.
                if (romName.Length == 0
                    || !long.TryParse(sizeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long size)
                    || size <= 0)
                {
                    continue;
                }

                string crc = NormalizeHash((string?)child.Attribute("crc"), 8);
                string md5 = NormalizeHash((string?)child.Attribute("md5"), 32);
                string sha1 = NormalizeHash((string?)child.Attribute("sha1"), 40);
                // A ROM needs at least one well-formed hash. Malformed hashes become empty strings
                // and count as absent.
                if (crc.Length == 0 && md5.Length == 0 && sha1.Length == 0)
                {
                    continue;
                }
                roms.Add(new DatRom(romName, size, crc, md5, sha1));
            }

            if (name.Length == 0 || roms.Count == 0)
            {
                continue;
            }

            games.Add(new DatGame(name, description, roms));
        }

        if (games.Count == 0)
        {
            // A file with no usable games is an error, not an empty catalog.
            throw new InvalidDataException("The DAT contains no usable game entries.");
        }
        return new RedumpDat(games);
    }

    private static string NormalizeHash(string? value, int length)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Inner spaces are removed and letters upper-cased. " ab cd 12 34" becomes "ABCD1234",
        // which passes the 8-character CRC check.
        string normalized = value.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (normalized.Length != length)
        {
            return string.Empty;
        }
        foreach (char c in normalized)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return string.Empty;
            }
        }
        return normalized;
    }
}
