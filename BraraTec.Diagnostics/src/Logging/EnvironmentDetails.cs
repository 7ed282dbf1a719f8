using System.Runtime.InteropServices;
using BraraTec.Core;

namespace BraraTec.Diagnostics.Logging;

/// <summary>Describes the machine and runtime for bug reports and diagnostics bundles.</summary>
public static class EnvironmentDetails
{
    /// <summary>Gets the operating system family and process architecture, e.g. "Linux x64".</summary>
    public static string PlatformName
    {
        get
        {
            string os = OperatingSystem.IsWindows() ? "Windows"
                : OperatingSystem.IsMacOS() ? "macOS"
                : OperatingSystem.IsLinux() ? "Linux"
                : RuntimeInformation.OSDescription;
            return os + " " + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        }
    }

    /// <summary>Returns the environment block, one "Name: value" line each under a heading.</summary>
    public static string Format()
    {
        return string.Join(
            Environment.NewLine,
            "=== Environment ===",
            $"Application: {BraraTecVersion.ProductName} {BraraTecVersion.Version}",
            "Platform: " + PlatformName,
            "OS: " + RuntimeInformation.OSDescription,
            "Runtime: " + RuntimeInformation.FrameworkDescription,
            "Architecture: " + RuntimeInformation.OSArchitecture,
            "Processors: " + Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Culture: " + System.Globalization.CultureInfo.CurrentCulture.Name);
    }
}
