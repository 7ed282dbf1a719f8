using System.Diagnostics;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// Opens a release page in the user's browser.
/// </summary>
public static class UpdateLauncher
{
    /// <summary>Opens <paramref name="url"/> if it is an http(s) URL; returns whether the shell accepted it.</summary>
    public static bool TryOpen(string url)
    {
        // Only absolute http or https URLs reach the shell, so file paths and other schemes are
        // refused before any process starts.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal)))
        {
            return false;
        }

        try
        {
            // UseShellExecute hands the URL to the default browser instead of treating it as an
            // executable path.
            var start = new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true,
            };
            // A null process from the shell counts as failure and is routed to the same catch as
            // other launch errors.
            using var process = Process.Start(start) ?? throw new InvalidOperationException(
                "The shell did not start a browser.");
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.ComponentModel.Win32Exception
            or PlatformNotSupportedException)
        {
            Log.Debug(exception, "The release page could not be opened.");
            return false;
        }
    }
}
