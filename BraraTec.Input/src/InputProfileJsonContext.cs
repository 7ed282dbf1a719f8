namespace BraraTec.Input
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, PropertyNameCaseInsensitive = true, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BraraTec.Input.InputProfile))]
    internal sealed partial class InputProfileJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
