/*
 * Declares an offset-based read and a write that returns a bool.
 */
namespace BraraTec.Core;

public interface IClioBus
{
    uint Peek(uint offset);
    bool Poke(uint offset, uint value);
}
