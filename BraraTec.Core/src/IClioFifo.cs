/*
 * Declares two address-keyed FIFO calls: one sets a value, one returns a uint.
 */
namespace BraraTec.Core;

public interface IClioFifo
{
    void SetFifo(uint address, uint value);
    uint FifoStruct(uint address);
}
