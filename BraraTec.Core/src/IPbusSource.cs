/*
 * Declares one call that fills a caller-supplied span and returns an int.
 */
namespace BraraTec.Core;

public interface IPbusSource
{
    int GetPbusData(Span<byte> destination);
}
