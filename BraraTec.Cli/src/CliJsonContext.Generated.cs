/*
 * Describes to System.Text.Json how to read and write two result records: a per-track record of
 * six scalar values, and a list record holding an Ok flag, a Path and a list of those track
 * records. Public properties fetch each record's JsonTypeInfo from Options once and cache it in a
 * backing field. Create_CliDiscTracksResult builds the list record's metadata from delegates: the
 * property initializer, the constructor parameter list and a direct-write handler. Reading that
 * record goes through its three-argument constructor, whose argument indexes must line up with the
 * parameter positions. Writing can use the handlers, which emit members in a fixed order under
 * preset names.
 */
using System;
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
namespace BraraTec.Cli;

internal sealed partial class CliJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the six property descriptors for CliDiscTrackResult against the given options. Each
    /// descriptor pairs a typed getter and setter with the property's name and a lazy reflection
    /// lookup for its attributes. Slots 0 to 5 hold Number, Type, DataSize, Frames, Start and
    /// PayloadOffset, the same order the write handler uses.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CliDiscTrackResultPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length must equal the number of descriptors filled below. Adding a property to the
        // record means growing this array, filling the new slot here, and also writing the
        // property in the handler.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            // Number is marked as a public, non-virtual instance property. Converter null lets the
            // options pick the converter for int. JsonPropertyName null means no explicit JSON
            // name is set here, so the options' naming policy decides the name.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BraraTec.Cli.CliDiscTrackResult),
            Converter = null,
            Getter = static obj => ((global::BraraTec.Cli.CliDiscTrackResult)obj).Number,
            Setter = static (obj, value) => __set_CliDiscTrackResult_Number((global::BraraTec.Cli.CliDiscTrackResult)obj, value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Number",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTrackResult).GetProperty("Number", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };
        // CreatePropertyInfo binds these values to the options. The AttributeProviderFactory above
        // is only a delegate, so the reflection lookup for Number (public or non-public, instance,
        // type int, no index parameters) runs only when attributes are asked for.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BraraTec.Cli.CliDiscTrackResult),
            Converter = null,
            Getter = static obj => ((global::BraraTec.Cli.CliDiscTrackResult)obj).Type,
            Setter = static (obj, value) => __set_CliDiscTrackResult_Type((global::BraraTec.Cli.CliDiscTrackResult)obj, value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Type",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTrackResult).GetProperty("Type", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        // Type is a string, so unlike the value-type slots it gets explicit nullability. Both
        // flags set to false mark it non-nullable. Options that enforce nullable annotations then
        // treat a null Type as an error when writing, and IsSetNullable does the same for incoming
        // values.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        // DataSize is the only long among the track values. A JSON number beyond int range, such
        // as 5000000000, still reads into it. The same number for Number, Frames, Start or
        // PayloadOffset would fail to convert to int.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BraraTec.Cli.CliDiscTrackResult),
            Converter = null,
            Getter = static obj => ((global::BraraTec.Cli.CliDiscTrackResult)obj).DataSize,
            Setter = static (obj, value) => __set_CliDiscTrackResult_DataSize((global::BraraTec.Cli.CliDiscTrackResult)obj, value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "DataSize",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTrackResult).GetProperty("DataSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        // Frames, Start and PayloadOffset repeat the Number pattern with int values and get no
        // nullability flags, since a value type cannot hold null.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BraraTec.Cli.CliDiscTrackResult),
            Converter = null,
            Getter = static obj => ((global::BraraTec.Cli.CliDiscTrackResult)obj).Frames,
            Setter = static (obj, value) => __set_CliDiscTrackResult_Frames((global::BraraTec.Cli.CliDiscTrackResult)obj, value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Frames",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTrackResult).GetProperty("Frames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BraraTec.Cli.CliDiscTrackResult),
            Converter = null,
            Getter = static obj => ((global::BraraTec.Cli.CliDiscTrackResult)obj).Start,
            Setter = static (obj, value) => __set_CliDiscTrackResult_Start((global::BraraTec.Cli.CliDiscTrackResult)obj, value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Start",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTrackResult).GetProperty("Start", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BraraTec.Cli.CliDiscTrackResult),
            Converter = null,
            Getter = static obj => ((global::BraraTec.Cli.CliDiscTrackResult)obj).PayloadOffset,
            Setter = static (obj, value) => __set_CliDiscTrackResult_PayloadOffset((global::BraraTec.Cli.CliDiscTrackResult)obj, value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "PayloadOffset",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTrackResult).GetProperty("PayloadOffset", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
        return properties;
    }

    /// <summary>
    /// Direct-write path for one track record. It writes straight to the Utf8JsonWriter using the
    /// PropName_ values instead of walking the descriptors, so a property added to the record but
    /// not here would be missing from output that takes this path.
    /// </summary>
    private void CliDiscTrackResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BraraTec.Cli.CliDiscTrackResult value)
    {
        // A null record becomes a JSON null rather than an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Members follow the descriptor slot order. For a record with Number 2, the first member
        // is the PropName_number name followed by the number 2.
        writer.WriteStartObject();
        writer.WriteNumber(PropName_number, value.Number);
        // Given a null string, this WriteString overload writes a JSON null as the value rather
        // than throwing.
        writer.WriteString(PropName_type, value.Type);
        writer.WriteNumber(PropName_dataSize, value.DataSize);
        writer.WriteNumber(PropName_frames, value.Frames);
        writer.WriteNumber(PropName_start, value.Start);
        writer.WriteNumber(PropName_payloadOffset, value.PayloadOffset);
        // This closes the object opened by WriteStartObject. Every path past the null check must
        // reach it, or the writer is left inside an unfinished object.
        writer.WriteEndObject();
    }
    /// <summary>
    /// Lists CliDiscTrackResult's constructor parameters for reading. Each Position is the index in
    /// the argument array the constructor receives, and each Name is what incoming JSON members are
    /// matched against, so both must stay in step with the constructor's signature.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CliDiscTrackResultCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // No parameter has a default value. When a member is absent from the JSON, the
            // argument is the type's default (for example 0 for Number), unless the options
            // require all constructor parameters, in which case the read fails.
            Name = "Number",
            ParameterType = typeof(int),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Type",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "DataSize",
            ParameterType = typeof(long),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Frames",
            ParameterType = typeof(int),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Start",
            ParameterType = typeof(int),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "PayloadOffset",
            ParameterType = typeof(int),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        }
    };
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for
    /// a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliDiscTracksResult> CliDiscTracksResult
    {
        // The first access asks Options for the metadata and stores it in _CliDiscTracksResult,
        // and later accesses return the stored instance without another lookup. The cast relies on
        // Options returning metadata typed for CliDiscTracksResult.
        get => _CliDiscTracksResult ?? (_CliDiscTracksResult = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliDiscTracksResult>)Options.GetTypeInfo(typeof(global::BraraTec.Cli.CliDiscTracksResult)));
    }

    /// <summary>
    /// Builds the list record's metadata, unless the options already carry a converter for the
    /// type.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliDiscTracksResult> Create_CliDiscTracksResult(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the options supply a custom converter for CliDiscTracksResult, that converter's
        // type info is returned through the out parameter and the object description below is
        // skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraraTec.Cli.CliDiscTracksResult>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliDiscTracksResult> jsonTypeInfo))
        {
            // The property initializer lambda ignores its own argument and reuses the options
            // passed to this method. The constructor parameter list and the write handler are
            // handed over as method groups, so none of them runs until the serializer needs it.
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BraraTec.Cli.CliDiscTracksResult>
            {
                // ObjectCreator is null, so reading goes through the three-argument constructor:
                // the lambda casts args[0] to bool, args[1] to string and args[2] to the track
                // list. For JSON with Ok true, Path "a" and an empty track array, it calls the
                // constructor with true, "a" and that empty list.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::BraraTec.Cli.CliDiscTracksResult((bool)args[0], (string)args[1], (global::System.Collections.Generic.IReadOnlyList<global::BraraTec.Cli.CliDiscTrackResult>)args[2]),
                PropertyMetadataInitializer = _ => CliDiscTracksResultPropInit(options),
                ConstructorParameterMetadataInitializer = CliDiscTracksResultCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTracksResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(bool), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<global::BraraTec.Cli.CliDiscTrackResult>)}, null),
                SerializeHandler = CliDiscTracksResultSerializeHandler,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            // CreateObjectInfo combines the description with the options. No per-type number
            // handling is set afterwards beyond the default value.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::BraraTec.Cli.CliDiscTracksResult>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }
        // The resolver is recorded as this context whichever branch produced the type info,
        // including the custom-converter case.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Follows the same pattern as the track record, with three slots: Ok as bool, Path as string
    /// and Tracks as a read-only list of track records.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CliDiscTracksResultPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BraraTec.Cli.CliDiscTracksResult),
            Converter = null,
            Getter = static obj => ((global::BraraTec.Cli.CliDiscTracksResult)obj).Ok,
            Setter = static (obj, value) => __set_CliDiscTracksResult_Ok((global::BraraTec.Cli.CliDiscTracksResult)obj, value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Ok",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTracksResult).GetProperty("Ok", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BraraTec.Cli.CliDiscTracksResult),
            Converter = null,
            Getter = static obj => ((global::BraraTec.Cli.CliDiscTracksResult)obj).Path,
            Setter = static (obj, value) => __set_CliDiscTracksResult_Path((global::BraraTec.Cli.CliDiscTracksResult)obj, value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Path",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTracksResult).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        // Path is marked non-nullable in both directions, like Type in the track record.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        // Tracks is described through the IReadOnlyList interface. When reading, the serializer
        // builds a list for it and passes that list to the constructor as args[2].
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<CliDiscTrackResult>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::BraraTec.Cli.CliDiscTracksResult),
            Converter = null,
            Getter = static obj => ((global::BraraTec.Cli.CliDiscTracksResult)obj).Tracks,
            Setter = static (obj, value) => __set_CliDiscTracksResult_Tracks((global::BraraTec.Cli.CliDiscTracksResult)obj, value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Tracks",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliDiscTracksResult).GetProperty("Tracks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<CliDiscTrackResult>), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        // Both flags set to false make the list non-nullable too, so options that enforce nullable
        // annotations treat a null Tracks as an error instead of writing it.
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// Direct-write path for the list record. Ok and Path are written as plain members, then the
    /// name for Tracks is written on its own so that the list handler's output becomes that
    /// member's value.
    /// </summary>
    private void CliDiscTracksResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BraraTec.Cli.CliDiscTracksResult value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteBoolean(PropName_ok, value.Ok);
        writer.WriteString(PropName_path, value.Path);
        writer.WritePropertyName(PropName_tracks);
        // The property name is already written, so the list handler must produce exactly one JSON
        // value here. Writing no value or two values would leave Utf8JsonWriter in an invalid
        // state before WriteEndObject.
        IReadOnlyListCliDiscTrackResultSerializeHandler(writer, value.Tracks);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Constructor parameters of CliDiscTracksResult, in the order the creator lambda indexes args:
    /// Position 0 is Ok, 1 is Path and 2 is Tracks. Reordering one side without the other would
    /// cast the wrong argument.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CliDiscTracksResultCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // As with the track record, none of these has a default. An absent Ok arrives as
            // false, and an absent Path or Tracks arrives as null, unless the options require
            // every constructor parameter.
            Name = "Ok",
            ParameterType = typeof(bool),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Path",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Tracks",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<CliDiscTrackResult>),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        }
    };
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for
    /// a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliDiscVerifyResult> CliDiscVerifyResult
    {
        // Uses the same lazy cache as the CliDiscTracksResult property, this time for
        // CliDiscVerifyResult: the metadata is fetched from Options on first access and reused
        // afterwards.
        get => _CliDiscVerifyResult ?? (_CliDiscVerifyResult = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliDiscVerifyResult>)Options.GetTypeInfo(typeof(global::BraraTec.Cli.CliDiscVerifyResult)));
    }
}
