/*
 * Gives a controller count, a Poll call, and the state of a player by index.
 */
namespace BraraTec.Input;

public interface IGamepadBackend
{
    int ControllerCount { get; }
    void Poll();
    ControllerState GetState(int player);
}
