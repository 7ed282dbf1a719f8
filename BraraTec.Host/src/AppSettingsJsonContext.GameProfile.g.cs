#nullable enable
#pragma warning disable CS0162 // Unreachable code detected

namespace BraraTec.Host
{
    using global::BraraTec.Host;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class AppSettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private JsonTypeInfo<global::BraraTec.Host.FrameSkipMode>? Create_FrameSkipMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered at runtime on the options takes precedence over the
            // enum-as-string default; only when none is found is the string converter built here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraraTec.Host.FrameSkipMode>(options, out JsonTypeInfo<global::BraraTec.Host.FrameSkipMode> jsonTypeInfo))
            {
                // Writing names instead of numbers keeps saved settings readable and stable if the
                // enum's numeric values are reordered.
                JsonConverter converter = ExpandConverter(typeof(global::BraraTec.Host.FrameSkipMode), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::BraraTec.Host.FrameSkipMode>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::BraraTec.Host.FrameSkipMode>(options, converter);
            }

            // Marks this context as the source of the metadata, so the options can tell it came
            // from this resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached on first use; later reads return the same instance from the field.
        /// </summary>
        public JsonTypeInfo<global::BraraTec.Host.GameProfile> GameProfile => _GameProfile ??= (JsonTypeInfo<global::BraraTec.Host.GameProfile>)Options.GetTypeInfo(typeof(global::BraraTec.Host.GameProfile));

        /// <summary>
        /// Profiles are built through the parameterless constructor and then filled property by
        /// property, so no constructor parameters are described.
        /// </summary>
        private JsonTypeInfo<global::BraraTec.Host.GameProfile>? Create_GameProfile(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As with the enum, a runtime custom converter for the profile replaces all metadata
            // built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraraTec.Host.GameProfile>(options, out JsonTypeInfo<global::BraraTec.Host.GameProfile> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::BraraTec.Host.GameProfile> objectInfo = new JsonObjectInfoValues<global::BraraTec.Host.GameProfile>
                {
                    ObjectCreator = static () => new global::BraraTec.Host.GameProfile(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => GameProfilePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraraTec.Host.GameProfile).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = GameProfileSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions 
                    {
                    }

                    ,
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BraraTec.Host.GameProfile>(options, objectInfo);
                // Default number handling means numbers in a profile must be JSON numbers; quoted
                // numeric strings are not accepted.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
