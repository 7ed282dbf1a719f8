using System.Diagnostics;
using System.Security.Cryptography;
using BraraTec.Core;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// Finds an ffmpeg executable for MP4 recording: <c>BRARATEC_FFMPEG</c>, then one beside the
/// program, then the managed install folder, then the PATH. Installing needs a pinned build for the
/// platform (<see cref="CurrentSource"/>).
/// </summary>
public static class FfmpegProvisioner
{
    private static readonly string ExecutableName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>
    /// The pinned build for this platform. No build is pinned in this tree, so this is null and
    /// <see cref="InstallAsync"/> refuses.
    /// </summary>
    public static FfmpegDownloadSource? CurrentSource => null;

    public static string GetInstallDirectory() => Path.Combine(PortablePaths.DataDirectory, "ffmpeg");

    public static string? FindInstalled()
    {
        var path = Path.Combine(GetInstallDirectory(), ExecutableName);
        return File.Exists(path) ? path : null;
    }

    public static string? FindUsable()
    {
        var configured = Environment.GetEnvironmentVariable("BRARATEC_FFMPEG");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured.Trim())) return Path.GetFullPath(configured.Trim());
        var beside = Path.Combine(PortablePaths.ApplicationDirectory, ExecutableName);
        if (File.Exists(beside)) return beside;
        if (FindInstalled() is { } installed) return installed;
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory.Trim(), ExecutableName);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>True when the file exists, matches the expected SHA-256 (when one is given) and answers <c>-version</c>.</summary>
    public static bool VerifyExecutable(string path, string? expectedSha256)
    {
        if (!File.Exists(path)) return false;
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            using var stream = File.OpenRead(path);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        }
        return GetVersion(path) is not null;
    }

    /// <summary>The version word of <c>ffmpeg -version</c>'s first line, or null when it does not run.</summary>
    public static string? GetVersion(string path)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path, "-hide_banner -version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process is null) return null;
            var first = process.StandardOutput.ReadLine() ?? string.Empty;
            process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(10_000)) { process.Kill(); return null; }
            if (process.ExitCode != 0) return null;
            var words = first.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.Length >= 3 && words[1] == "version" ? words[2] : first.Trim();
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Debug(error, "FFmpeg at {Path} could not be run.", path);
            return null;
        }
    }

    public static Task<FfmpegInstallResult> InstallAsync(IProgress<FfmpegInstallProgress>? progress, bool force, CancellationToken cancellationToken)
    {
        if (!force && FindInstalled() is { } installed && VerifyExecutable(installed, null))
            return Task.FromResult(new FfmpegInstallResult(installed, GetVersion(installed) ?? string.Empty, string.Empty, string.Empty, new FileInfo(installed).Length));
        throw new PlatformNotSupportedException($"No pinned FFmpeg build is known for this platform. Place {ExecutableName} in {GetInstallDirectory()} or set BRARATEC_FFMPEG.");
    }
}
