/*
 * Checks at startup whether the program runs as a self-contained native executable and whether the
 * native graphics libraries it needs sit in the same folder. DetectPlatform picks the platform and
 * RequiredLibraries names the files for it. FindMissing lists the files absent from a directory,
 * and BuildStartupMessage turns that list into user-facing text with platform-specific extraction
 * advice.
 */
using System.Collections.Generic;
using System.Reflection;

namespace BraraTec.Host;

/// <summary>Prevents users from starting the AOT apphost outside the complete release directory.</summary>
public static class NativeRuntimeCheck
{
    /// <summary>
    /// Any value outside the three known platforms throws rather than returning an empty list.
    /// </summary>
    public static IReadOnlyList<string> RequiredLibraries(NativeRuntimePlatform platform)=>platform switch
    {
        NativeRuntimePlatform.Windows => ["libSkiaSharp.dll", "libHarfBuzzSharp.dll"],
        NativeRuntimePlatform.Linux => ["libSkiaSharp.so", "libHarfBuzzSharp.so"],
        NativeRuntimePlatform.MacOS => ["libSkiaSharp.dylib", "libHarfBuzzSharp.dylib"],
        _ => throw new System.ArgumentOutOfRangeException(nameof(platform), platform, "Unknown platform.")
    };

    public static NativeRuntimePlatform DetectPlatform()
    {
        if(System.OperatingSystem.IsWindows())return NativeRuntimePlatform.Windows;
        if(System.OperatingSystem.IsLinux())return NativeRuntimePlatform.Linux;
        if(System.OperatingSystem.IsMacOS())return NativeRuntimePlatform.MacOS;
        // Any other operating system is rejected with an exception.
        throw new System.PlatformNotSupportedException("5DO supports Windows, Linux, and macOS.");
    }

    public static bool IsSelfContainedApphost(string directory,string managedAssemblyFileName)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(managedAssemblyFileName);
        // The apphost counts as self-contained when the managed assembly is absent beside it; for
        // example, an entry name of BraraTec means there is no BraraTec.dll in the folder.
        return !System.IO.File.Exists(System.IO.Path.Combine(directory,managedAssemblyFileName));
    }

    /// <summary>
    /// Returns false when there is no entry assembly or it has no name.
    /// </summary>
    public static bool IsSelfContainedApphost()
        =>(Assembly.GetEntryAssembly()?.GetName().Name) is {} name && IsSelfContainedApphost(System.AppContext.BaseDirectory, name + ".dll");

    public static IReadOnlyList<string> FindMissing(string directory,NativeRuntimePlatform platform)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var missing=new System.Collections.Generic.List<string>();
        foreach(string name in RequiredLibraries(platform))
            if(!System.IO.File.Exists(System.IO.Path.Combine(directory,name)))missing.Add(name);
        // Names come back in RequiredLibraries order; an empty list means nothing is missing.
        return missing;
    }

    public static string BuildStartupMessage(string directory,IReadOnlyList<string> missing,NativeRuntimePlatform platform)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        System.ArgumentNullException.ThrowIfNull(missing);
        // The message may only be built when at least one file is missing.
        if(missing.Count==0)throw new System.ArgumentException("At least one missing file is required.",nameof(missing));
        // Unlike RequiredLibraries, an unknown platform gets generic advice instead of an
        // exception.
        string extractionAdvice=platform switch
        {
            NativeRuntimePlatform.Windows => "Right-click the downloaded ZIP, choose Extract All, and run BraraTec.exe from the extracted folder.",
            NativeRuntimePlatform.Linux => "Extract the downloaded .tar.gz completely and run ./BraraTec from the extracted folder.",
            NativeRuntimePlatform.MacOS => "Open the .dmg and drag 5DO to Applications, or extract the .tar.gz completely.",
            _ => "Extract the downloaded archive completely before running 5DO."
        };
        // Each missing file is listed on its own line, indented two spaces, followed by the advice
        // and the folder path.
        return "5DO cannot start because these files are missing from its folder:" + System.Environment.NewLine
            + string.Join(System.Environment.NewLine,System.Linq.Enumerable.Select(missing,static name=>"  "+name)) + System.Environment.NewLine + System.Environment.NewLine
            + "The release archive must be extracted as a whole. " + extractionAdvice + System.Environment.NewLine
            + "Running the executable from inside the archive, or copying only the executable, cannot work." + System.Environment.NewLine + System.Environment.NewLine
            + "Folder: " + directory;
    }
}
