/*
 * Kinds of disc image file; Iso is zero, the default value.
 */
namespace BraraTec.Storage;

public enum DiscImageFormat
{
    Iso = 0,
    Bin = 1,
    Cue = 2,
    Chd = 3,
}
