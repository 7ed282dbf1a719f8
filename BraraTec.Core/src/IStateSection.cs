/*
 * Lets a component save and load its own payload under an Id and Version; StateWriter.WriteSection
 * frames it and rejects Id 0.
 */
namespace BraraTec.Core;

public interface IStateSection
{
    uint Id { get; }
    ushort Version { get; }
    void Save(IStateWriter writer);
    void Load(IStateReader reader);
}
