namespace BraraTec.Core;

public interface IXbusDevice
{
    void Initialize();

    void Reset();

    /// <summary>
    /// Commands arrive one byte at a time; data and status use full 32-bit words.
    /// </summary>
    void SetCommand(byte value);

    /// <summary>
    /// Lets the bus poll for an interrupt request raised by the device after a command.
    /// </summary>
    bool FiqPending { get; }

    void SetData(uint value);

    uint GetData();

    uint GetStatus();

    void SetPoll(uint value);

    uint GetPoll();

    uint GetReserved();

    /// <summary>
    /// True while a command is consuming medium time. A savestate taken then would lose the
    /// in-flight transfer, so the frontend holds serialization until the device is released.
    /// </summary>
    bool HasMediaAccess => false;

    /// <summary>Snapshot of the device state. The default captures nothing.</summary>
    void SaveState(IStateWriter writer)
    {
    }

    /// <summary>Restores the state written by <see cref="SaveState"/>.</summary>
    void LoadState(IStateReader reader)
    {
    }
}
