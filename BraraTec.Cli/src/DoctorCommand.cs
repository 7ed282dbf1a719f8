/*
 * Runs the doctor check from command-line arguments. It reads flags and folder paths, passes
 * either the given folders or the default discovery to DoctorReport.Collect, prints the result as
 * JSON or text, and turns the summary into an exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BraraTec.Host;

namespace BraraTec.Cli;

/// <summary>
/// CLI surface over the setup/readiness report.
/// </summary>
internal static class DoctorCommand
{
    internal static int Run(string[] args)
    {
        bool json = HasFlag(args, "--json");
        bool strict = HasFlag(args, "--strict");
        bool recursive = HasFlag(args, "--recursive");
        var folders = ReadFolders(args);

        // With no folder arguments the default discovery is used; otherwise each folder is paired
        // with the text "--folder". Both searches are recursive only when --recursive is present.
        DoctorResult result = DoctorReport.Collect(
            folders.Count == 0
                ? BiosDiscovery.DiscoverDefault(recursive)
                : BiosDiscovery.Discover(
                    folders.Select(folder => new BiosDiscoveryLocation(folder, "--folder")),
                    recursive));

        if (json)
        {
            Console.WriteLine(JsonSerializer.Serialize(
                CliDoctorResult.From(result),
                CliJsonContext.Default.CliDoctorResult));
        }
        else
        {
            Console.WriteLine(DoctorReport.FormatText(result));
        }

        // Strict mode exits with 1 only when the overall summary is Fail, so warnings still
        // exit with 0; without strict the exit code is always 0.
        return strict
            && result.Summary is DoctorStatus.Fail
                ? 1
                : 0;
    }

    private static List<string> ReadFolders(string[] args)
    {
        var folders = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // Both "--folder=path" and "--folder path" forms are accepted, so ["--folder", "a",
            // "--folder=b"] yields [a, b]. A trailing "--folder" with no value is ignored.
            if (arg.StartsWith("--folder=", StringComparison.OrdinalIgnoreCase))
            {
                folders.Add(arg["--folder=".Length..]);
            }
            else if (string.Equals(arg, "--folder", StringComparison.OrdinalIgnoreCase)
                && i + 1 < args.Length)
            {
                folders.Add(args[i + 1]);
                // Skips the consumed value so it is not read again as a folder option. HasFlag
                // still scans every argument, so "--folder --json" gives a folder "--json" and
                // also turns on JSON output.
                i++;
            }
        }
        return folders;
    }

    private static bool HasFlag(string[] args, string flag)
    {
        foreach (string arg in args)
        {
            if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
