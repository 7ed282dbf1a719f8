/*
 * Turns catalog JSON text or a file into a CoverCatalogLoadResult holding either the catalog and
 * its built index or an error message. LoadFile reads the text and hands it to LoadJson, which
 * deserializes through the generated CoverCatalogJsonContext and then calls
 * CoverCatalogIndex.Build. Parse, validation and I/O failures become messages, while other
 * exception types still propagate.
 */
using System.Text.Json;

namespace BraraTec.Host;

public static class CoverCatalogLoader
{
    /// <summary>Deserializes and validates one cover catalog.</summary>
    public static CoverCatalogLoadResult LoadJson(string json, bool stripAnnotations = true)
    {
        // Null or whitespace input throws here, outside the try, instead of returning an error
        // result.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // A leading byte-order-mark character is removed before parsing.
        json = json.TrimStart('\uFEFF');
        try
        {
            var catalog = JsonSerializer.Deserialize(
                json,
                CoverCatalogJsonContext.Default.CoverCatalog);
            // A JSON null literal deserializes to null and is reported as an empty catalog.
            if (catalog is null)
                return new CoverCatalogLoadResult(null, null, "The cover catalog is empty.");
            var index = CoverCatalogIndex.Build(catalog, stripAnnotations);
            return new CoverCatalogLoadResult(catalog, index, null);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or ArgumentException)
        {
            return new CoverCatalogLoadResult(null, null, exception.Message);
        }
    }

    public static CoverCatalogLoadResult LoadFile(string path, bool stripAnnotations = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            // The whole file is read into memory; whitespace-only content gets the same
            // empty-catalog message as LoadJson.
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return new CoverCatalogLoadResult(null, null, "The cover catalog is empty.");
            return LoadJson(json, stripAnnotations);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new CoverCatalogLoadResult(null, null, exception.Message);
        }
    }
}
