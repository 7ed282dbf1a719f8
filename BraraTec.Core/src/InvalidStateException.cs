/*
 * Sealed EmulationException subtype for invalid state; each constructor only forwards, so catching
 * EmulationException also catches it.
 */
namespace BraraTec.Core;

public sealed class InvalidStateException : EmulationException
{
    public InvalidStateException()
    {
    }

    public InvalidStateException(string message)
        : base(message)
    {
    }

    public InvalidStateException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
