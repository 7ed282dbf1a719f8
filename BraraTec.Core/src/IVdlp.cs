/*
 * Declares one call that processes a VDL starting at an address.
 */
namespace BraraTec.Core;

public interface IVdlp
{
    void ProcessVdl(uint address);
}
