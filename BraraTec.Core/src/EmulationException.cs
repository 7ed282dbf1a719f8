/*
 * Base exception for emulation failures; all three constructors forward to Exception without
 * adding state.
 */
namespace BraraTec.Core;

public class EmulationException : Exception
{
    public EmulationException()
    {
    }

    public EmulationException(string message)
        : base(message)
    {
    }

    public EmulationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
