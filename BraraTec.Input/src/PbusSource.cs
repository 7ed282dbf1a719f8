/*
 * Implements IPbusSource on top of one InputDeviceSet. It exposes joypad state by player index,
 * device assignment by port, and a port count. GetPbusData picks the packet format: the chain
 * encoder when OperaChain is selected, when any active port holds a non-joypad device, or when
 * more than six ports are active; otherwise the fixed 16-byte legacy packet. SetDevice and the
 * indexer keep the port count in step with what was set.
 */
using BraraTec.Core;

namespace BraraTec.Input;

public sealed class PbusSource : IPbusSource
{
    private readonly InputDeviceSet _devices = new();

    public int ControllerCount
    {
        get => _devices.PortCount;
        private set => _devices.SetPortCount(value);
    }
    public PbusFormat Format { get; set; }
    public InputDeviceSet Devices => _devices;

    public ControllerState this[int player]
    {
        get => _devices.GetJoypad(player);
        // Writing past the current count raises it, e.g. player 3 with count 1 gives 4. Writing
        // never lowers it.
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(player);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(
                player,
                8
            );

            _devices.SetJoypad(player, value);
            if (player >= ControllerCount)
            {
                ControllerCount = player + 1;
            }
        }
    }

    /// <summary>
    /// InputDeviceSet.SetDevice may grow the count. For Joypad or None that growth is undone by
    /// restoring the earlier count; any other device keeps the count at least port + 1.
    /// </summary>
    public void SetDevice(int port, InputDeviceType device)
    {
        var originalPortCount = ControllerCount;
        _devices.SetDevice(port, device);
        if (device is InputDeviceType.Joypad or InputDeviceType.None)
        {
            _devices.SetPortCount(originalPortCount);
            return;
        }
        ControllerCount = Math.Max(originalPortCount, port + 1);
    }

    public InputDeviceType GetDevice(int port) => _devices.GetDevice(port);

    public void SetControllerCount(int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, 8);
        ControllerCount = count;
    }

    /// <summary>
    /// Overwrites all eight slots, setting those past the input to Empty. The count becomes the
    /// input length, capped at 8, so extra entries are ignored.
    /// </summary>
    public void SetControllers(ReadOnlySpan<ControllerState> controllers)
    {
        for (var index = 0; index < 8; index++)
        {
            _devices.SetJoypad(
                index,
                index < controllers.Length ? controllers[index] : ControllerState.Empty);
        }
        ControllerCount = Math.Clamp(controllers.Length, 0, 8);
    }

    public int GetPbusData(Span<byte> destination)
    {
        // The legacy packet holds at most six joypads and no peripherals, so any of these
        // conditions forces the chain format.
        if (
            Format == PbusFormat.OperaChain
            || _devices.HasPeripheral
            || _devices.PortCount > PbusEncoder.MaxControllers
        )
        {
            return PbusChainEncoder.Encode(_devices, destination);
        }
        // The legacy path sends only the active joypad slots and always reports 16 bytes.
        PbusEncoder.Encode(_devices.Joypads, destination);
        return PbusEncoder.PacketSize;
    }
}
