using BraraTec.Input;

namespace BraraTec.Frontend.Avalonia.Input;

/// <summary>
/// A native gamepad API seen as a dense list of pads: <see cref="Poll"/> samples the hardware,
/// <see cref="Count"/> is how many pads the last poll saw, and <see cref="Read"/> returns pad
/// <c>index</c> of that poll (empty outside the range).
/// </summary>
internal interface IRawGamepadSource : IDisposable
{
    int Count { get; }

    void Poll();

    GamepadState Read(int index);
}
