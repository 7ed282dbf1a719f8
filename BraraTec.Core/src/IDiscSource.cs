/*
 * Describes a disposable sector source that copies one sector, chosen by LBA, into a
 * caller-supplied span.
 */
namespace BraraTec.Core;

public interface IDiscSource : IDisposable
{
    int SectorCount { get; }
    int SectorSize { get; }
    void ReadSector(int lba, Span<byte> destination);
}
