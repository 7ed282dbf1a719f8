/*
 * Video standard of a BIOS; Unknown is zero, the default value.
 */
namespace BraraTec.Storage;

public enum BiosVideoStandard
{
    Unknown = 0,
    Ntsc = 1,
    Pal = 2,
}
