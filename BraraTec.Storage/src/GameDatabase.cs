/*
 * Game records are held in two case-insensitive dictionaries, one keyed by checksum and one by id,
 * plus a list sorted by id. Load parses each XML game element with ParseRecord, which drops
 * entries lacking an id or checksum, then passes the rest to FromRecords, which builds all three
 * collections. Merge and the Default instance also end in FromRecords. Save writes the sorted list
 * back as XML, leaving out blank strings and absent optional numbers. No member changes an
 * instance after it is built; Merge returns a new one.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BraraTec.Storage;

/// <summary>
/// A game database keyed by disc checksum and id, loaded from an embedded
/// XML resource and savable back to XML.
/// </summary>
public sealed class GameDatabase
{
    private const string ResourceName = "BraraTec.Storage.Data.GameDatabase.xml";
    private const string HeaderComment =
        "Game database. Base records derived from 4DO (GPL-2.0; see docs/GPL-2.0.txt); 5DO extensions under the same terms.";

    /// <summary>
    /// Built once by the static initializer; a missing or malformed embedded resource surfaces as a
    /// TypeInitializationException the first time the class is used.
    /// </summary>
    public static GameDatabase Default { get; } = LoadEmbedded();

    private readonly Dictionary<string, GameRecord> _byChecksum;
    private readonly Dictionary<string, GameRecord> _byId;
    private readonly List<GameRecord> _records;

    private GameDatabase(
        Dictionary<string, GameRecord> byChecksum,
        Dictionary<string, GameRecord> byId,
        List<GameRecord> records)
    {
        _byChecksum = byChecksum;
        _byId = byId;
        _records = records;
    }

    /// <summary>
    /// Counts checksum entries. Two records that share an id but differ in checksum both stay here
    /// and in Records, while the id map keeps only the later one.
    /// </summary>
    public int Count => _byChecksum.Count;

    public IReadOnlyList<GameRecord> Records => _records;

    public GameRecord? FindByChecksum(string checksum)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(checksum);
        // Lookup ignores case, so "ab12" and "AB12" find the same record.
        return _byChecksum.GetValueOrDefault(checksum.ToUpperInvariant());
    }

    public GameRecord? FindById(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return _byId.GetValueOrDefault(id.ToUpperInvariant());
    }

    public static GameDatabase Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        XDocument document;
        try
        {
            document = XDocument.Load(stream);
        }
        catch (Exception ex) when (ex is XmlException or IOException)
        {
            throw new InvalidDataException("The game database XML is malformed.", ex);
        }

        var root = document.Root
            ?? throw new InvalidDataException("The game database has no root element.");

        // OfType drops the nulls ParseRecord returns. The sequence is lazy, so parsing actually
        // runs inside FromRecords' loop.
        var records = root.Elements("game")
            .Select(ParseRecord)
            .OfType<GameRecord>();

        return FromRecords(records);
    }

    public static GameDatabase FromRecords(IEnumerable<GameRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        var byChecksum = new Dictionary<string, GameRecord>(StringComparer.OrdinalIgnoreCase);
        var byId = new Dictionary<string, GameRecord>(StringComparer.OrdinalIgnoreCase);

        foreach (var record in records)
        {
            // ParseRecord already filters these out, but records passed in directly by callers may
            // still have an empty id or checksum.
            if (record.Id.Length == 0 || record.CheckSum.Length == 0)
            {
                continue;
            }

            // On a duplicate key the later record replaces the earlier one; records with checksums
            // "AB" and "ab" leave only the second.
            byChecksum[record.CheckSum] = record;
            byId[record.Id] = record;
        }

        // Sorting by id gives Records and Save a fixed order, whatever order the input came in.
        var list = byChecksum.Values
            .OrderBy(static record => record.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new GameDatabase(byChecksum, byId, list);
    }

    /// <summary>Merges records into a copy of this database; on checksum collision existing records win unless <paramref name="overwrite"/> is set.</summary>
    public GameDatabase Merge(IEnumerable<GameRecord> records, bool overwrite = false)
    {
        ArgumentNullException.ThrowIfNull(records);

        // Copies the current entries with the same comparer, so this instance is left unchanged.
        var byChecksum = new Dictionary<string, GameRecord>(_byChecksum, StringComparer.OrdinalIgnoreCase);

        foreach (var record in records)
        {
            if (record.Id.Length == 0 || record.CheckSum.Length == 0)
            {
                continue;
            }

            // Collisions are judged by checksum only. If AB maps to X and an incoming Y also has
            // AB, X is kept unless overwrite is true.
            if (overwrite || !byChecksum.ContainsKey(record.CheckSum))
            {
                byChecksum[record.CheckSum] = record;
            }
        }

        // Rebuilding through FromRecords derives the id map and sorted list only from the checksum
        // entries that survived the merge.
        return FromRecords(byChecksum.Values);
    }

    public void Save(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // UTF-8 without a byte-order mark, two-space indent and "\n" line endings give the same
        // bytes on every platform.
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
            NewLineHandling = NewLineHandling.Replace,
            OmitXmlDeclaration = false
        };

        // Disposing the writer at method end flushes the output; with default settings the
        // caller's stream is left open.
        using var writer = XmlWriter.Create(stream, settings);
        writer.WriteStartDocument();
        writer.WriteComment(HeaderComment);
        writer.WriteStartElement("database");

        foreach (var record in _records)
        {
            writer.WriteStartElement("game");
            WriteElement(writer, "id", record.Id);
            // Only the checksum is upper-cased here; ParseRecord upper-cases both id and checksum
            // when the file is read back.
            WriteElement(writer, "checkSum", record.CheckSum.ToUpperInvariant());
            WriteElement(writer, "name", record.Name);
            WriteElement(writer, "releaseYear", record.ReleaseYear);
            WriteElement(writer, "publisher", record.Publisher);
            WriteElement(writer, "regions", record.Regions);
            WriteElement(writer, "revision", record.Revision);

            // Null disc numbers are omitted, and ParseNullableInt turns the missing element back
            // into null.
            if (record.DiscNumber is { } discNumber)
            {
                WriteElement(writer, "discNumber", discNumber.ToString(CultureInfo.InvariantCulture));
            }
            if (record.DiscTotal is { } discTotal)
            {
                WriteElement(writer, "discTotal", discTotal.ToString(CultureInfo.InvariantCulture));
            }
            WriteElement(writer, "bios", record.Bios);
            WriteElement(writer, "bios2", record.Bios2);
            if (record.FixMode is { } fixMode)
            {
                // Written as 0x plus eight upper-case hex digits, so 255 becomes "0x000000FF",
                // which ParseNullableHex reads back as 255.
                WriteElement(writer, "fixMode", $"0x{fixMode:X8}");
            }
            WriteElement(writer, "inputDevices", record.InputDevices);
            WriteElement(writer, "nvram", record.Nvram);
            WriteElement(writer, "cheats", record.Cheats);

            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    public void Save(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // File.Create overwrites any existing file at the path.
        using var stream = File.Create(path);
        Save(stream);
    }

    private static void WriteElement(XmlWriter writer, string name, string value)
    {
        // Null, empty or whitespace values are skipped; on reload the missing element becomes an
        // empty string.
        if (!string.IsNullOrWhiteSpace(value))
        {
            writer.WriteElementString(name, value);
        }
    }

    private static GameRecord? ParseRecord(XElement node)
    {
        // Casting an absent XElement to string yields null, which falls back to empty.
        string id = (string?)node.Element("id") ?? string.Empty;
        string checkSum = (string?)node.Element("checkSum") ?? string.Empty;
        if (id.Length == 0 || checkSum.Length == 0)
        {
            return null;
        }

        return new GameRecord(
            id.ToUpperInvariant(),
            checkSum.ToUpperInvariant(),
            (string?)node.Element("name") ?? string.Empty,
            (string?)node.Element("releaseYear") ?? string.Empty,
            (string?)node.Element("publisher") ?? string.Empty,
            (string?)node.Element("regions") ?? string.Empty)
        {
            Revision = (string?)node.Element("revision") ?? string.Empty,
            DiscNumber = ParseNullableInt((string?)node.Element("discNumber")),
            DiscTotal = ParseNullableInt((string?)node.Element("discTotal")),
            Bios = (string?)node.Element("bios") ?? string.Empty,
            Bios2 = (string?)node.Element("bios2") ?? string.Empty,
            FixMode = ParseNullableHex((string?)node.Element("fixMode")),
            InputDevices = (string?)node.Element("inputDevices") ?? string.Empty,
            Nvram = (string?)node.Element("nvram") ?? string.Empty,
            Cheats = (string?)node.Element("cheats") ?? string.Empty
        };
    }

    private static int? ParseNullableInt(string? value)
    {
        // A null, non-numeric or overflowing value makes TryParse fail, giving null instead of an
        // exception.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : null;
    }

    private static uint? ParseNullableHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string text = value.Trim();
        // HexNumber style does not accept a 0x prefix, so it is stripped first: "0x1F" and "1F"
        // both give 31. More than eight hex digits overflows and yields null.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            text = text[2..];
        }

        return uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint parsed)
            ? parsed
            : null;
    }

    private static GameDatabase LoadEmbedded()
    {
        // The resource is looked up in this storage assembly, so ResourceName must match its
        // embedded name exactly.
        var assembly = Assembly.GetExecutingAssembly();
        using Stream stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded game database '{ResourceName}' is missing.");
        return Load(stream);
    }
}
