namespace BraraTec.Core;

/// <summary>
/// CLIO XBUS transaction surface. Writes latch the selected peripheral command; reads return
/// the selected peripheral result.
/// </summary>
public interface IClioXbus
{
    int SelectedDevice { get; }

    /// <summary>
    /// By default the address is the selected device index reinterpreted as unsigned, so a negative
    /// index wraps to a large value.
    /// </summary>
    uint SelectedDeviceAddress => (uint)SelectedDevice;

    void SetSelect(uint value);

    void SetPoll(uint value);

    void SetCommandFifo(uint value);

    void SetDataFifo(uint value);

    uint GetResult();

    uint GetPoll();

    uint GetStatusFifo();

    uint GetDataFifo();

    void Reset();
}
