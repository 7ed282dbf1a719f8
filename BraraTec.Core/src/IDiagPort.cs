/*
 * Declares a port that returns a uint from Get and accepts one in Send.
 */
namespace BraraTec.Core;

public interface IDiagPort
{
    uint Get();
    void Send(uint value);
}
