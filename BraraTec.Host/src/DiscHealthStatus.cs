/*
 * Declares five disc health states, with Unknown as the default zero value.
 */
namespace BraraTec.Host;

public enum DiscHealthStatus
{
    Unknown,
    Verified,
    Mismatch,
    ReadError,
    NoDat
}
