/*
 * Runs Lua source in a hard-sandboxed MoonSharp script whose input calls (frame, hold, press,
 * release), exposed both as globals and on an input table, write controller states into a
 * frame-keyed sorted dictionary held by an Emitter. A later write to the same frame replaces the
 * earlier one. After the chunk finishes, Coalesce turns the dictionary into entries in ascending
 * frame order and drops each state equal to the one before it. Interpreter errors and argument
 * errors are rethrown as FormatException naming the chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BraraTec.Input;
using MoonSharp.Interpreter;

namespace BraraTec.Scripting;

/// <summary>Sandboxed Lua surface that emits an engine-owned finite input script.</summary>
public static class LuaInputScript
{
    /// <summary>Default limit on authored frame numbers.</summary>
    public const int DefaultMaxFrame = 10_000_000;

    /// <summary>Runs a source-only Lua chunk and validates it as an input script.</summary>
    public static IReadOnlyList<InputScriptEntry> Compile(
        string source,
        string chunkName = "input.lua",
        int maxFrames = DefaultMaxFrame)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(maxFrames);

        Script script = new(CoreModules.Preset_HardSandbox);
        // Sorted by frame so Coalesce walks states in ascending frame order however the script
        // ordered its calls.
        SortedDictionary<int, ControllerState> states = [];
        Emitter emitter = new(states, maxFrames);

        script.Globals["frame"] = (Action<int, string>)emitter.Frame;
        script.Globals["hold"] = (Action<int, int, string>)emitter.Hold;
        script.Globals["press"] = (Action<int, string, int>)emitter.Press;
        script.Globals["release"] = (Action<int>)emitter.Release;

        Table surface = new(script)
        {
            ["frame"] = (Action<int, string>)emitter.Frame,
            ["hold"] = (Action<int, int, string>)emitter.Hold,
            ["press"] = (Action<int, string, int>)emitter.Press,
            ["release"] = (Action<int>)emitter.Release,
        };
        script.Globals["input"] = surface;

        try
        {
            // The emitter callbacks run while the chunk executes, so states is filled as a side
            // effect of this call.
            script.DoString(source, codeFriendlyName: chunkName);
        }
        catch (InterpreterException exception)
        {
            throw new FormatException(
                $"Lua input script '{chunkName}' failed: {exception.DecoratedMessage}", exception);
        }
        catch (ArgumentException exception)
        {
            throw new FormatException(
                $"Lua input script '{chunkName}' emitted invalid input: {exception.Message}", exception);
        }

        return Coalesce(states);
    }

    /// <summary>Loads and compiles a Lua input script file.</summary>
    public static IReadOnlyList<InputScriptEntry> Load(string path, int maxFrames = DefaultMaxFrame)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Only the file name, without directories, becomes the chunk name shown in error messages.
        return Compile(File.ReadAllText(path), Path.GetFileName(path), maxFrames);
    }

    private static List<InputScriptEntry> Coalesce(SortedDictionary<int, ControllerState> states)
    {
        if (states.Count == 0)
        {
            return [];
        }

        List<InputScriptEntry> entries = new(states.Count);
        ControllerState previous = default;
        // Ensures the earliest frame is always emitted, even when its state equals default.
        bool first = true;
        foreach (KeyValuePair<int, ControllerState> state in states)
        {
            // Example: {0: A, 5: A, 9: none} yields entries at 0 and 9, because frame 5 repeats
            // frame 0's state.
            if (!first && state.Value == previous)
            {
                continue;
            }

            entries.Add(new InputScriptEntry(state.Key, state.Value, default(InputScriptPointer)));
            previous = state.Value;
            first = false;
        }

        return entries;
    }

    private sealed class Emitter(SortedDictionary<int, ControllerState> states, int maxFrames)
    {
        public void Frame(int frame, string buttons)
        {
            Set(frame, Parse(buttons));
        }

        public void Hold(int from, int to, string buttons)
        {
            if (to < from)
            {
                throw new ArgumentException($"hold({from}, {to}) ends before it starts.", nameof(to));
            }

            if (to > maxFrames)
            {
                throw new ArgumentOutOfRangeException(nameof(to), to, $"The hold end exceeds the {maxFrames} limit.");
            }

            // Set rejects a negative or too-large start; the to >= from check above keeps the end
            // no earlier than the start.
            Set(from, Parse(buttons));
            // hold(10, 20, "A") writes A at 10 and no buttons at 21, so frames 10 through 20 are
            // held; when to equals maxFrames no release is written because maxFrames + 1 would
            // exceed the limit.
            if (to < maxFrames)
            {
                Set(to + 1, default);
            }
        }

        public void Press(int frame, string buttons, int count)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
            Set(frame, Parse(buttons));
            // Set has already bounded frame to 0..maxFrames, so this subtraction cannot overflow
            // where frame + count could. With maxFrames 100, press(98, "A", 2) releases at 100,
            // while a count of 3 throws.
            if (count > maxFrames - frame)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(count), count, $"press({frame}, ..., {count}) exceeds the {maxFrames} limit.");
            }

            Set(frame + count, default);
        }

        public void Release(int frame) => Set(frame, default);

        private void Set(int frame, ControllerState state)
        {
            if (frame < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(frame), frame, "A frame cannot be negative.");
            }

            if (frame > maxFrames)
            {
                throw new ArgumentOutOfRangeException(nameof(frame), frame, $"The frame exceeds the {maxFrames} limit.");
            }

            // Plain assignment, so a later call such as frame(21, "B") replaces the release a hold
            // wrote at 21.
            states[frame] = state;
        }

        private static ControllerState Parse(string buttons)
            => string.IsNullOrWhiteSpace(buttons) ? default : InputScript.ParseButtons(buttons);
    }
}
