using BraraTec.Input;

namespace BraraTec.Frontend.Avalonia.Input;

/// <summary>
/// The pad combination that opens the quick menu: Select and Start held together, which no game
/// binding uses as a pair.
/// </summary>
internal static class GamepadMenuChord
{
    private const GamepadButtons Chord = GamepadButtons.Select | GamepadButtons.Start;

    public static bool IsPressed(GamepadState state) => (state.Buttons & Chord) == Chord;
}
