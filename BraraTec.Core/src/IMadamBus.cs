/*
 * Declares an offset-based read and write; unlike IClioBus, Poke returns nothing.
 */
namespace BraraTec.Core;

public interface IMadamBus
{
    uint Peek(uint offset);
    void Poke(uint offset, uint value);
}
