namespace BraraTec.Frontend.Avalonia
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::BraraTec.Frontend.Avalonia.GlProbeReport))]
    internal sealed partial class GlProbeJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
