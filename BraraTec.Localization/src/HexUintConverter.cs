using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTec.Localization;

/// <summary>
/// Writes a guest address or word as a "0x"-prefixed, eight-digit hex string and reads it back;
/// null stays JSON null.
/// </summary>
public sealed class HexUintConverter : JsonConverter<uint?>
{
    public override uint? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString() ?? throw new JsonException("Expected a hex string.");
        var digits = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text;
        return uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new JsonException($"'{text}' is not a 32-bit hex value.");
    }

    public override void Write(Utf8JsonWriter writer, uint? value, JsonSerializerOptions options) =>
        writer.WriteStringValue("0x" + value!.Value.ToString("X8", CultureInfo.InvariantCulture));
}
