/*
 * Actions a hotkey can trigger; None comes first, so a default value means no action.
 */
namespace BraraTec.Input;

public enum HotkeyAction
{
    None,
    SaveState,
    LoadState,
    Screenshot,
    Fullscreen,
    Pause,
    Reset,
    SlotPrevious,
    SlotNext,
    FrameAdvance,
    Rewind,
    FastForward,
    QuickMenu,
    SwapDisc,
    ToggleInputDisplay,
    ToggleFastForward,
    ToggleGamegun
}
