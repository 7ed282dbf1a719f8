using System.Collections.Generic;
using System.Text.Json.Serialization;
using BraraTec.Host;

namespace BraraTec.Cli
{
    [JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(StateInfo))]
    [JsonSerializable(typeof(StateDiffResult))]
    [JsonSerializable(typeof(List<SaveStateSlotInfo>))]
    [JsonSerializable(typeof(IReadOnlyList<SaveStateSlotInfo>))]
    internal sealed partial class CliHostJsonContext : JsonSerializerContext
    {
    }
}
