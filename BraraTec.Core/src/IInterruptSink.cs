/*
 * Exposes whether a FIQ is needed and a call to raise one with two reason words.
 */
namespace BraraTec.Core;

public interface IInterruptSink
{
    bool NeedFiq { get; }
    void GenerateFiq(uint reason1, uint reason2);
}
