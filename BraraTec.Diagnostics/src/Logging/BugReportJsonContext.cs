using System.Text.Json.Serialization;

namespace BraraTec.Diagnostics.Logging
{
    [JsonSerializable(typeof(BugReportPayload))]
    internal sealed partial class BugReportJsonContext : JsonSerializerContext
    {
    }
}
