using System.Globalization;
using System.Text;

namespace BraraTec.Input;

/// <summary>
/// Text input scripts for player 1: one "frame buttons" line per change, for example "120 A,Up",
/// where the buttons are written as <see cref="PbusDecoder.FormatButtons"/> prints them ("None"
/// releases everything). Each entry holds until the next one. Blank lines and text after '#' are
/// ignored; frames must rise from line to line.
/// </summary>
public static class InputScript
{
    public static IReadOnlyList<InputScriptEntry> Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Parse(File.ReadAllLines(path));
    }

    private static List<InputScriptEntry> Parse(IEnumerable<string> lines)
    {
        List<InputScriptEntry> entries = [];
        int number = 0;
        foreach (string raw in lines)
        {
            number++;
            int comment = raw.IndexOf('#');
            string line = (comment >= 0 ? raw[..comment] : raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            int space = line.IndexOfAny([' ', '\t']);
            string frameText = space < 0 ? line : line[..space];
            if (!int.TryParse(frameText, NumberStyles.None, CultureInfo.InvariantCulture, out int frame))
            {
                throw new FormatException($"Line {number}: '{frameText}' is not a frame number.");
            }

            if (entries.Count > 0 && frame <= entries[^1].Frame)
            {
                throw new FormatException($"Line {number}: frame {frame} does not follow frame {entries[^1].Frame}.");
            }

            ControllerState state;
            try
            {
                state = ParseButtons(space < 0 ? string.Empty : line[(space + 1)..]);
            }
            catch (ArgumentException exception)
            {
                throw new FormatException($"Line {number}: {exception.Message}", exception);
            }

            entries.Add(new InputScriptEntry(frame, state));
        }

        return entries;
    }

    /// <summary>Writes entries in the format <see cref="Load"/> reads.</summary>
    public static void Save(string path, IReadOnlyList<InputScriptEntry> entries)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(entries);
        StringBuilder text = new("# frame buttons\n");
        foreach (InputScriptEntry entry in entries)
        {
            text.Append(entry.Frame.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(PbusDecoder.FormatButtons(entry.State)).Append('\n');
        }

        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, text.ToString());
    }

    /// <summary>
    /// Reads "None" or a comma-separated list such as "A,B,Up", ignoring case and spaces around
    /// names. An empty list is rejected, so a typo cannot silently release every button.
    /// </summary>
    public static ControllerState ParseButtons(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string trimmed = text.Trim();
        if (trimmed.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            return ControllerState.Empty;
        }

        ControllerButton buttons = ControllerButton.None;
        foreach (string part in trimmed.Split(',', StringSplitOptions.TrimEntries))
        {
            if (part.Length == 0 || part.Equals("None", StringComparison.OrdinalIgnoreCase)
                || !Enum.TryParse(part, ignoreCase: true, out ControllerButton button)
                || !Enum.IsDefined(button) || int.TryParse(part, out _))
            {
                throw new ArgumentException($"'{part}' is not a button (A, B, C, P, X, L, R, Up, Down, Left, Right or None).", nameof(text));
            }

            buttons |= button;
        }

        return new ControllerState(buttons);
    }

    /// <summary>Moves every entry <paramref name="frames"/> later, e.g. to start a script at a loaded state's frame.</summary>
    public static IReadOnlyList<InputScriptEntry> Offset(IReadOnlyList<InputScriptEntry> entries, long frames)
    {
        ArgumentNullException.ThrowIfNull(entries);
        List<InputScriptEntry> moved = new(entries.Count);
        foreach (InputScriptEntry entry in entries)
        {
            moved.Add(entry with { Frame = checked((int)(entry.Frame + frames)) });
        }

        return moved;
    }
}
