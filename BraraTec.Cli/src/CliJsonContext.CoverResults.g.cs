#pragma warning disable CS8618 // Non-nullable field is uninitialized. Consider declaring as nullable.
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type.
namespace BraraTec.Cli
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    using System.Buffers;
    using System.Collections.Concurrent;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Runtime.InteropServices;

    // This attribute decides the JSON shape of every command result: camel-case names, indented
    // output, and enums written as their names instead of numbers. Changing any of these changes
    // the output of every command at once. A result type that is not listed here has no metadata
    // in this context, so serializing it through this context fails. The IReadOnlyList entries are
    // listed separately so that a bare list can be written as the top-level value.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.3018")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(UseStringEnumConverter = true, WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliErrorResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliRunResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliFiqResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDspResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCheckpointResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::BraraTec.Cli.CliCheckpointResult>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCycleClassResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::BraraTec.Cli.CliCycleClassResult>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliTimerStatResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::BraraTec.Cli.CliTimerStatResult>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliInfoResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliGameDbResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDiscTracksResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDiscAudioResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDiscPlaylistResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDiscVerifyResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDiscConvertResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliLibraryVerifyResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDiscDatResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDatTrackResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliSettingsValidationResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliSettingsMigrationResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliSettingsProfilesResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::BraraTec.Cli.CliSettingsProfile>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliMachineOptionsResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<string>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliBiosInfoResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliBiosProfileResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliBiosScanResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliBiosDiscoveryResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliBiosSelectionResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDoctorResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliAudioResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliDiagnosticsBundleResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliAudioDevicesResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliBenchResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliNetplayResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliSelfTestResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliFsListResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliFsExtractResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliNvramPathResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliNvramListResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliNvramActionResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCheatListResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCheatActionResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliMovieInfoResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliMovieActionResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliFourDoStateResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliUpdateResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliFfmpegResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCoverUpdateResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCoverMatchResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCoverMatchEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCoverDownloadResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCoverDownloadFailure))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCoverVerifyResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCoverVerifyFailure))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliCoverCacheResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliMetadataLookupResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliMetadataRecord))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BraraTec.Cli.CliMetadataMediaResult))]
    internal sealed partial class CliJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        // This is the constructor parameter list for the cover match result. Error is the only
        // parameter marked nullable, so a null query or matches list is rejected only when the
        // options respect nullable annotations.
        private static JsonParameterInfoValues[] CliCoverMatchResultCtorParamInit()
        {
            return new JsonParameterInfoValues[]
            {new JsonParameterInfoValues
            {
                Name = "Ok", ParameterType = typeof(bool), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "Query", ParameterType = typeof(string), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "Matches", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::BraraTec.Cli.CliCoverMatchEntry>), Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "Error", ParameterType = typeof(string), Position = 3, HasDefaultValue = false, DefaultValue = null, IsNullable = true}
            };
        }

        public JsonTypeInfo<global::BraraTec.Cli.CliCoverUpdateResult> CliCoverUpdateResult
        {
            // The lazy cache uses ??= with no lock. Two threads arriving first can both call
            // GetTypeInfo and both assign; the later write wins, and each caller still gets an
            // instance from Options.
            get => _CliCoverUpdateResult ??= (JsonTypeInfo<global::BraraTec.Cli.CliCoverUpdateResult>)Options.GetTypeInfo(typeof(global::BraraTec.Cli.CliCoverUpdateResult));
        }

        private JsonTypeInfo<global::BraraTec.Cli.CliCoverUpdateResult> Create_CliCoverUpdateResult(JsonSerializerOptions options)
        {
            // A converter registered for this type at runtime takes precedence. In that case the
            // object metadata below is skipped entirely, and only the resolver assignment further
            // down applies.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraraTec.Cli.CliCoverUpdateResult>(options, out JsonTypeInfo<global::BraraTec.Cli.CliCoverUpdateResult> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::BraraTec.Cli.CliCoverUpdateResult> objectInfo = new JsonObjectInfoValues<global::BraraTec.Cli.CliCoverUpdateResult>
                {
                    // No parameterless creator exists, so every read goes through the constructor
                    // below. It receives an args array ordered by the Position values in the
                    // parameter list. The casts unbox directly, so args[4] must hold an int; a
                    // long or a double there would throw.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraraTec.Cli.CliCoverUpdateResult((bool)args[0], (string)args[1], (string)args[2], (string)args[3], (int)args[4], (bool)args[5], (bool)args[6], (string)args[7]),
                    PropertyMetadataInitializer = _ => CliCoverUpdateResultPropInit(options),
                    ConstructorParameterMetadataInitializer = CliCoverUpdateResultCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverUpdateResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(bool), typeof(string), typeof(string), typeof(string), typeof(int), typeof(bool), typeof(bool), typeof(string)}, null),
                    SerializeHandler = CliCoverUpdateResultSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions
                    {
                    },
                    TypeClassifierFactory = null
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BraraTec.Cli.CliCoverUpdateResult>(options, objectInfo);
                // Null means number handling is inherited from the options rather than fixed per
                // type.
                jsonTypeInfo.NumberHandling = null;
            }
            // This is set on both paths, so a type info obtained through a runtime converter is
            // still reported as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] CliCoverUpdateResultPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of properties filled below. Whenever the
            // direct write handler cannot be used, writing walks this array, so its order decides
            // the key order in the output.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[8];
            JsonPropertyInfoValues<bool> info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Cli.CliCoverUpdateResult),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Cli.CliCoverUpdateResult)obj).Ok,
                Setter = static (obj, value) => __set_CliCoverUpdateResult_Ok((global::BraraTec.Cli.CliCoverUpdateResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ok",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverUpdateResult).GetProperty("Ok", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // A bool cannot be null, so this property has no nullability flags, unlike the string
            // properties.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
            JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Cli.CliCoverUpdateResult),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Cli.CliCoverUpdateResult)obj).CatalogUrl,
                Setter = static (obj, value) => __set_CliCoverUpdateResult_CatalogUrl((global::BraraTec.Cli.CliCoverUpdateResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CatalogUrl",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverUpdateResult).GetProperty("CatalogUrl", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The string properties follow the same pattern: create the property info, then mark
            // it as non-nullable for both get and set.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // With these flags false, a null in catalogUrl is rejected on write or read, but only
            // when the options respect nullable annotations. Otherwise a null passes through as a
            // JSON null. Error never sets these flags, so a null error is always allowed.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Cli.CliCoverUpdateResult),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Cli.CliCoverUpdateResult)obj).CacheDirectory,
                Setter = static (obj, value) => __set_CliCoverUpdateResult_CacheDirectory((global::BraraTec.Cli.CliCoverUpdateResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CacheDirectory",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverUpdateResult).GetProperty("CacheDirectory", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Cli.CliCoverUpdateResult),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Cli.CliCoverUpdateResult)obj).PackVersion,
                Setter = static (obj, value) => __set_CliCoverUpdateResult_PackVersion((global::BraraTec.Cli.CliCoverUpdateResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PackVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverUpdateResult).GetProperty("PackVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            JsonPropertyInfoValues<int> info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Cli.CliCoverUpdateResult),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Cli.CliCoverUpdateResult)obj).CoverCount,
                Setter = static (obj, value) => __set_CliCoverUpdateResult_CoverCount((global::BraraTec.Cli.CliCoverUpdateResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CoverCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverUpdateResult).GetProperty("CoverCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CoverCount is an int, so it carries no nullability flags. With number handling left
            // null it is written as a plain JSON number, never as a quoted string.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            JsonPropertyInfoValues<bool> info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Cli.CliCoverUpdateResult),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Cli.CliCoverUpdateResult)obj).FromCache,
                Setter = static (obj, value) => __set_CliCoverUpdateResult_FromCache((global::BraraTec.Cli.CliCoverUpdateResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FromCache",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverUpdateResult).GetProperty("FromCache", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);
            JsonPropertyInfoValues<bool> info6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Cli.CliCoverUpdateResult),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Cli.CliCoverUpdateResult)obj).NotModified,
                Setter = static (obj, value) => __set_CliCoverUpdateResult_NotModified((global::BraraTec.Cli.CliCoverUpdateResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NotModified",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverUpdateResult).GetProperty("NotModified", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);
            JsonPropertyInfoValues<string> info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Cli.CliCoverUpdateResult),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Cli.CliCoverUpdateResult)obj).Error,
                Setter = static (obj, value) => __set_CliCoverUpdateResult_Error((global::BraraTec.Cli.CliCoverUpdateResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverUpdateResult).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Error is the last property, and it is the only string that is not marked
            // non-nullable.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);
            return properties;
        }

        // This handler writes the keys directly in a fixed order. The order must stay in step with
        // the property array above, or the output would differ depending on which path the
        // serializer takes.
        private void CliCoverUpdateResultSerializeHandler(Utf8JsonWriter writer, global::BraraTec.Cli.CliCoverUpdateResult? value)
        {
            // A null instance becomes a JSON null literal rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The PropName_ fields hold the key names already in camel case, so the naming policy
            // is not applied again here. Renaming a property means updating the matching field as
            // well.
            writer.WriteBoolean(PropName_ok, value.Ok);
            writer.WriteString(PropName_catalogUrl, value.CatalogUrl);
            writer.WriteString(PropName_cacheDirectory, value.CacheDirectory);
            writer.WriteString(PropName_packVersion, value.PackVersion);
            // The count is written as a JSON number, which matches the int type declared in the
            // property metadata.
            writer.WriteNumber(PropName_coverCount, value.CoverCount);
            writer.WriteBoolean(PropName_fromCache, value.FromCache);
            writer.WriteBoolean(PropName_notModified, value.NotModified);
            // A null Error is written as "error": null rather than left out, because no ignore
            // condition is set. Consumers can therefore rely on the key always being present.
            writer.WriteString(PropName_error, value.Error);
            writer.WriteEndObject();
        }

        // Each Position here is the index into args in the constructor call above. Reordering the
        // constructor without keeping these positions in step would pass values to the wrong
        // parameters, or fail the casts.
        private static JsonParameterInfoValues[] CliCoverUpdateResultCtorParamInit()
        {
            return new JsonParameterInfoValues[]
            {new JsonParameterInfoValues
            {
                // No parameter has a default value. Even so, a missing JSON property yields the
                // type's default (false, 0 or null) unless the options enforce required
                // constructor parameters. JSON properties are matched to these parameters by name.
                Name = "Ok", ParameterType = typeof(bool), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "CatalogUrl", ParameterType = typeof(string), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "CacheDirectory", ParameterType = typeof(string), Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "PackVersion", ParameterType = typeof(string), Position = 3, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "CoverCount", ParameterType = typeof(int), Position = 4, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "FromCache", ParameterType = typeof(bool), Position = 5, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "NotModified", ParameterType = typeof(bool), Position = 6, HasDefaultValue = false, DefaultValue = null, IsNullable = false},
            new JsonParameterInfoValues
            {
                Name = "Error", ParameterType = typeof(string), Position = 7, HasDefaultValue = false, DefaultValue = null, IsNullable = true}
            };
        }

        // This uses the same lazy, unlocked caching as the cover update accessor; a concurrent
        // first access may resolve the type twice.
        public JsonTypeInfo<global::BraraTec.Cli.CliCoverVerifyFailure> CliCoverVerifyFailure
        {
            get => _CliCoverVerifyFailure ??= (JsonTypeInfo<global::BraraTec.Cli.CliCoverVerifyFailure>)Options.GetTypeInfo(typeof(global::BraraTec.Cli.CliCoverVerifyFailure));
        }

        // The verify failure record has three string constructor parameters and no parameterless
        // constructor. Reads therefore always go through the parameterized creator, in parameter
        // order.
        private JsonTypeInfo<global::BraraTec.Cli.CliCoverVerifyFailure> Create_CliCoverVerifyFailure(JsonSerializerOptions options)
        {
            // A runtime converter for the failure type bypasses the metadata built below, in the
            // same way as for the update result.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraraTec.Cli.CliCoverVerifyFailure>(options, out JsonTypeInfo<global::BraraTec.Cli.CliCoverVerifyFailure> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::BraraTec.Cli.CliCoverVerifyFailure> objectInfo = new JsonObjectInfoValues<global::BraraTec.Cli.CliCoverVerifyFailure>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraraTec.Cli.CliCoverVerifyFailure((string)args[0], (string)args[1], (string)args[2]),
                    PropertyMetadataInitializer = _ => CliCoverVerifyFailurePropInit(options),
                    ConstructorParameterMetadataInitializer = CliCoverVerifyFailureCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliCoverVerifyFailure).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(string), typeof(string), typeof(string)}, null),
                    SerializeHandler = CliCoverVerifyFailureSerializeHandler,
                    PolymorphismOptions = new JsonPolymorphismOptions
                    {
                    },
                    TypeClassifierFactory = null
                };
                // The property and constructor metadata are supplied as callbacks, so they are
                // built only when the serializer first needs them, not when this method runs.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::BraraTec.Cli.CliCoverVerifyFailure>(options, objectInfo);
                // Number handling again falls back to the options, since nothing numeric is
                // configured for this type.
                jsonTypeInfo.NumberHandling = null;
            }
            // The resolver is set outside the branch, so even a converter-backed type info is tied
            // to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
