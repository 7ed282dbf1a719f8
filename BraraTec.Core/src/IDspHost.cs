/*
 * Declares what a DSP needs from its host: input FIFO reads with and without increment, FIFO
 * status queries, output writes and raising a FIQ.
 */
namespace BraraTec.Core;

public interface IDspHost
{
    ushort ReadInputFifo(ushort channel);
    ushort ReadInputFifoNoIncrement(ushort channel);
    ushort GetInputFifoStatus(byte channel);
    ushort GetOutputFifoStatus(byte channel);
    void WriteOutputFifo(ushort channel, ushort value);
    void GenerateFiq(uint reason1, uint reason2);
}
