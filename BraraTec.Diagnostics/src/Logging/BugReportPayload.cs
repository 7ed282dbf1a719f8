/*
 * Defines the JSON shape of a bug report; each property is written under the camelCase name in its
 * attribute, so renaming a parameter keeps the wire names.
 */
using System.Text.Json.Serialization;

namespace BraraTec.Diagnostics.Logging;

public sealed record BugReportPayload(
    [property: JsonPropertyName("message")]
    string Message,
    [property: JsonPropertyName("applicationName")]
    string ApplicationName,
    [property: JsonPropertyName("version")]
    string Version,
    [property: JsonPropertyName("userInfo")]
    string UserInfo,
    [property: JsonPropertyName("environment")]
    string Environment,
    [property: JsonPropertyName("stackTrace")]
    string StackTrace);
