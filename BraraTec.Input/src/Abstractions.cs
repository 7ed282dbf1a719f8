/*
 * Holds input for up to eight ports: a device type per port, one state slot per device kind per
 * port, and a count of active ports. Callers pick a port's device type with SetDevice and fill the
 * matching state slot. Encode then walks the active ports in order and writes each one's state
 * with PbusChainEncoder, choosing the writer by device type and normalizing or clamping some
 * states first. SetDevice can raise the port count but never lowers it. Reset clears the state
 * slots but keeps the device types and the port count.
 */
namespace BraraTec.Input;

/// <summary>
/// Joypad comes first, so default(InputDeviceType) and every fresh entry in _devices is Joypad.
/// </summary>
public enum InputDeviceType
{
    Joypad,
    Flightstick,
    Mouse,
    Lightgun,
    ArcadeLightgun,
    OrbatakTrackball,
    None
}

public enum PbusFormat
{
    Legacy,
    OperaChain,
}

public sealed class InputDeviceSet
{
    /// <summary>
    /// Every array is indexed by port 0–7. The device type decides which array Encode reads for a
    /// port; the other arrays keep their values but are not written.
    /// </summary>
    private readonly InputDeviceType[] _devices = new InputDeviceType[8];
    private readonly ControllerState[] _joypads = new ControllerState[8];
    private readonly FlightstickState[] _flightsticks = new FlightstickState[8];
    private readonly MouseState[] _mice = new MouseState[8];
    private readonly LightgunState[] _lightguns = new LightgunState[8];
    private readonly ArcadeLightgunState[] _arcadeLightguns = new ArcadeLightgunState[8];
    private readonly OrbatakTrackballState[] _trackballs = new OrbatakTrackballState[8];
    private readonly OrbatakButtonsState[] _trackballButtons = new OrbatakButtonsState[8];
    /// <summary>
    /// Starts at 1, so a new set encodes port 0 as a joypad until the count changes.
    /// </summary>
    private int _portCount = 1;

    public int PortCount => _portCount;
    public void SetPortCount(int count)
    {
        // A count of 0 is allowed; it leaves Joypads empty and makes Encode write no port records.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, 8);
        _portCount = count;
    }
    /// <summary>
    /// Covers the first _portCount joypad slots whatever device type those ports are set to.
    /// </summary>
    public ReadOnlySpan<ControllerState> Joypads => _joypads.AsSpan(0, _portCount);

    public InputDeviceType GetDevice(int port)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(port, 8);
        return _devices[port];
    }
    public void SetDevice(int port, InputDeviceType device)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(port, 8);
        _devices[port] = device;
        // Grows the count to cover the port, e.g. port 3 with count 1 gives 4. It never shrinks,
        // even when the device is None.
        _portCount = Math.Max(_portCount, port + 1);
    }
    /// <summary>
    /// True as soon as any active port is not Joypad, None included; ports at or above the count
    /// are ignored.
    /// </summary>
    public bool HasPeripheral
    {
        get
        {
            for (var index = 0; index < _portCount; index++)
            {
                if (_devices[index] != InputDeviceType.Joypad)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public ControllerState GetJoypad(int port)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(port, 8);
        return _joypads[port];
    }
    public void SetJoypad(int port, ControllerState state)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(port, 8);
        _joypads[port] = state;
    }
    public FlightstickState GetFlightstick(int port) => _flightsticks[ValidatePort(port)];
    public void SetFlightstick(int port, FlightstickState state) => _flightsticks[ValidatePort(port)] = state;
    public MouseState GetMouse(int port) => _mice[ValidatePort(port)];
    public void SetMouse(int port, MouseState state) => _mice[ValidatePort(port)] = state;
    public LightgunState GetLightgun(int port) => _lightguns[ValidatePort(port)];
    public void SetLightgun(int port, LightgunState state) => _lightguns[ValidatePort(port)] = state;
    public ArcadeLightgunState GetArcadeLightgun(int port) => _arcadeLightguns[ValidatePort(port)];
    public void SetArcadeLightgun(int port, ArcadeLightgunState state) => _arcadeLightguns[ValidatePort(port)] = state;
    public OrbatakTrackballState GetTrackball(int port) => _trackballs[ValidatePort(port)];
    public void SetTrackball(int port, OrbatakTrackballState state) => _trackballs[ValidatePort(port)] = state;
    public OrbatakButtonsState GetTrackballButtons(int port) => _trackballButtons[ValidatePort(port)];
    public void SetTrackballButtons(int port, OrbatakButtonsState state) => _trackballButtons[ValidatePort(port)] = state;

    public void Reset()
    {
        // Device types and the port count are left as they are.
        _joypads.AsSpan().Clear();
        _flightsticks.AsSpan().Clear();
        _mice.AsSpan().Clear();
        _lightguns.AsSpan().Clear();
        _arcadeLightguns.AsSpan().Clear();
        _trackballs.AsSpan().Clear();
        _trackballButtons.AsSpan().Clear();
    }
    /// <summary>
    /// Runs over all eight slots, not just active ports. Mouse deltas are zeroed and other mouse
    /// fields are kept, while trackball state is replaced with zero deltas.
    /// </summary>
    public void ClearTransientMotion()
    {
        for (var index = 0; index < _mice.Length; index++)
        {
            _mice[index] = _mice[index] with { DeltaX = 0, DeltaY = 0 };
        }
        for (var index = 0; index < _trackballs.Length; index++)
        {
            _trackballs[index] = new OrbatakTrackballState();
        }
    }
    public int Encode(Span<byte> destination)
    {
        // The buffer must hold the largest possible packet whatever the ports contain, so the size
        // check happens once, before anything is written.
        if (destination.Length < PbusChainEncoder.MaxPacketSize)
        {
            throw new ArgumentException($"The PBUS chain packet needs at least {PbusChainEncoder.MaxPacketSize} bytes.", nameof(destination));
        }
        var position = 0;
        for (var index = 0; index < _portCount; index++)
        {
            // None has no case, so such a port adds no bytes; a trackball port writes two records,
            // motion then buttons.
            switch (_devices[index])
            {
                case InputDeviceType.Joypad:
                    PbusChainEncoder.WriteJoypad(_joypads[index], destination, ref position);
                    break;
                case InputDeviceType.Flightstick:
                    PbusChainEncoder.WriteFlightstick(_flightsticks[index], destination, ref position);
                    break;
                case InputDeviceType.Mouse:
                    PbusChainEncoder.WriteMouse(_mice[index].Clamped(), destination, ref position);
                    break;
                case InputDeviceType.Lightgun:
                    PbusChainEncoder.WriteLightgun(_lightguns[index].Normalized(), destination, ref position);
                    break;
                case InputDeviceType.ArcadeLightgun:
                    PbusChainEncoder.WriteArcadeLightgun(_arcadeLightguns[index].Normalized(), destination, ref position);
                    break;
                case InputDeviceType.OrbatakTrackball:
                    PbusChainEncoder.WriteOrbatakTrackball(_trackballs[index].Clamped(), destination, ref position);
                    PbusChainEncoder.WriteOrbatakButtons(_trackballButtons[index], destination, ref position);
                    break;
            }
        }
        // The returned length is whatever Pad reports for the final write position.
        return PbusChainEncoder.Pad(destination, position);
    }
    /// <summary>
    /// Returns the port so it can be used inline as an array index.
    /// </summary>
    private static int ValidatePort(int port)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(port, 8);
        return port;
    }
}
