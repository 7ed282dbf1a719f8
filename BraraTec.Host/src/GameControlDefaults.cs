/*
 * Resolves the default controller device name for each of eight ports. An explicit port spec, such
 * as a database value, wins when any part of it parses. Otherwise the trimmed title is matched by
 * prefix against a table of spec strings, and then against a table that sets a single device on
 * port 1. Spec strings go through ParseDeviceSpec, which leaves every port it does not name as
 * joypad. TryParseDevice matches device names to InputDeviceType members while ignoring case and
 * punctuation.
 */
using BraraTec.Input;

namespace BraraTec.Host;

/// <summary>Known controller defaults by disc title for titles whose firmware expects a specific port setup.</summary>
public static class GameControlDefaults
{
    private static readonly (string Prefix, InputDeviceType Device)[] KnownDevices =
    [
        ("Orbatak", InputDeviceType.Mouse),
    ];

    /// <summary>
    /// Checked in array order with a case-insensitive StartsWith, so where one prefix extends
    /// another, the first one listed decides both titles. The overlapping pairs here carry
    /// identical specs.
    /// </summary>
    private static readonly (string Prefix, string Spec)[] KnownSpecs =
    [
        ("Crime Patrol", "1=joypad,2=lightgun"),
        ("Crime Patrol 2", "1=joypad,2=lightgun"),
        ("Corpse Killer", "1=joypad,2=lightgun"),
        ("Demolition Man", "1=joypad"),
        ("Drug Wars", "1=joypad,2=lightgun"),
        ("Mad Dog II", "1=joypad,2=lightgun"),
        ("Mad Dog McCree", "1=joypad,2=lightgun"),
        ("Shootout at Old Tucson", "1=joypad,2=lightgun"),
        ("Space Pirates", "1=joypad,2=lightgun"),
        ("The Last Bounty Hunter", "1=joypad,2=lightgun"),
        ("Who Shot Johnny Rock", "1=joypad,2=lightgun"),
    ];

    /// <summary>Returns device names in controller-port order, or <see langword="null"/> when the disc has no known default.</summary>
    public static IReadOnlyList<string>? TryGetInputDevices(string? title, string? databaseSpec = null)
    {
        // A spec with at least one valid port entry overrides any title match, while a blank or
        // wholly invalid spec falls through to the tables.
        var parsed = ParseDeviceSpec(databaseSpec);
        if (parsed != null) return parsed;
        if (string.IsNullOrWhiteSpace(title)) return null;
        var trimmed = title.Trim();
        // KnownSpecs is searched before KnownDevices, so a title matching both gets the spec.
        foreach (var (prefix, spec) in KnownSpecs) if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return ParseDeviceSpec(spec);
        foreach (var (prefix, device) in KnownDevices)
        {
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            // The listed device goes to port 1 and every other port is joypad, so a matching title
            // yields that device followed by seven joypad names.
            var result = new string[8];
            result[0] = device.ToString();
            for (var port = 1; port < result.Length; port++) result[port] = InputDeviceType.Joypad.ToString();
            return result;
        }

        return null;
    }

    public static IReadOnlyList<string>? ParseDeviceSpec(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        // Ports are 1-based in the spec and 0-based here. With "1=joypad,2=lightgun", index 1
        // takes the member matched by "lightgun" and indexes 2 to 7 stay joypad.
        var result = Enumerable.Repeat(InputDeviceType.Joypad.ToString(), 8).ToArray();
        var recognized = false;
        foreach (var part in spec.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pieces = part.Split('=', 2, StringSplitOptions.TrimEntries);
            // An entry is skipped without notice if it has no '=', a port that is not an integer,
            // a port outside 1 to 8, or an unknown device. A later entry for the same port
            // overwrites an earlier one.
            if (pieces.Length != 2 || !int.TryParse(pieces[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var port) ||
                port < 1 || port > result.Length || !TryParseDevice(pieces[1], out var device)) continue;
            result[port - 1] = device.ToString();
            recognized = true;
        }
        // Null when no entry was valid, which lets TryGetInputDevices fall through to the title
        // tables instead of returning all joypads.
        return recognized ? result : null;
    }

    private static bool TryParseDevice(string value, out InputDeviceType device)
    {
        // Both sides keep only letters and digits and are lowercased, so "Light-Gun" and "LIGHT
        // GUN" both reduce to "lightgun" before the ordinal compare.
        var normalized = new string([.. value.Where(char.IsLetterOrDigit)]).ToLowerInvariant();
        foreach (var candidate in Enum.GetValues<InputDeviceType>())
        {
            if (string.Equals(new string([.. candidate.ToString().Where(char.IsLetterOrDigit)]).ToLowerInvariant(), normalized, StringComparison.Ordinal))
            {
                device = candidate;
                return true;
            }
        }
        device = default;
        return false;
    }
}
