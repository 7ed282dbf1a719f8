/*
 * Turns an NVRAM file, its validation result and an optional game name into display strings,
 * recomputed from File on every read.
 */
using System.Globalization;
using BraraTec.Core;

namespace BraraTec.Host;

/// <summary>One NVRAM image with its display labels.</summary>
public sealed record NvramInventoryEntry(NvramFile File, bool IsValid, string? Error, string? GameName)
{
    public string ModeLabel=>File.Mode==NvramStorageMode.PerGame ? "Per game" : "Shared";
    /// <summary>
    /// With no GameId the label is "Shared"; with a GameId but a blank GameName it shows the id.
    /// </summary>
    public string GameLabel=>string.IsNullOrEmpty(File.GameId)?"Shared":string.IsNullOrWhiteSpace(GameName)?File.GameId!:GameName;
    public string GameIdLabel=>File.GameId??string.Empty;
    /// <summary>
    /// A zero length shows "missing"; 1234567 shows "1,234,567 bytes".
    /// </summary>
    public string SizeLabel=>File.Length==0?"missing":File.Length.ToString("N0",CultureInfo.InvariantCulture) + " bytes";
    public string ModifiedLabel=>File.LastWriteTimeUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm",CultureInfo.InvariantCulture)??"unknown";
    public string StateLabel=>IsValid?"valid":"invalid: " + Error;
}
