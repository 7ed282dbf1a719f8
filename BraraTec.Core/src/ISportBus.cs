/*
 * Declares two offset-based calls: SetSource returns a uint and WriteAccess takes a value.
 */
namespace BraraTec.Core;

public interface ISportBus
{
    uint SetSource(uint offset);
    void WriteAccess(uint offset, uint value);
}
