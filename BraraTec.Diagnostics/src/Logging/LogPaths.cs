using BraraTec.Core;

namespace BraraTec.Diagnostics.Logging;

public static class LogPaths
{
    /// <summary>
    /// Returns the "logs" folder of the data directory; without a data-directory override,
    /// profile or portable install, that is the per-user LocalApplicationData folder named after productName.
    /// </summary>
    public static string GetLogDirectory(string productName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productName);
        string data = PortablePaths.IsPortable || PortablePaths.IsCustomDataDirectory
            ? PortablePaths.DataDirectory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), productName);
        return Path.Combine(data, "logs");
    }
}
