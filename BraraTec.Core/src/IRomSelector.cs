/*
 * Declares one call that selects a ROM bank by integer index.
 */
namespace BraraTec.Core;

public interface IRomSelector
{
    void SelectRom(int bank);
}
