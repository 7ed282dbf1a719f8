using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Collections.Concurrent;

#pragma warning disable CS0618, CS0612, CS0162

namespace BraraTec.Cli
{
    internal sealed partial class CliJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void CliInfoResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BraraTec.Cli.CliInfoResult? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_ok, value.Ok);
            writer.WriteString(PropName_path, value.Path);
            writer.WriteNumber(PropName_sectorCount, value.SectorCount);
            writer.WriteString(PropName_volumeLabel, value.VolumeLabel);
            writer.WriteNumber(PropName_volumeBlockCount, value.VolumeBlockCount);
            writer.WriteNumber(PropName_blockSize, value.BlockSize);
            writer.WriteString(PropName_gameId, value.GameId);
            writer.WriteNumber(PropName_fixMode, value.FixMode);
            writer.WriteBoolean(PropName_known, value.Known);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_publisher, value.Publisher);
            writer.WriteString(PropName_releaseYear, value.ReleaseYear);
            writer.WriteString(PropName_regions, value.Regions);
            writer.WriteString(PropName_revision, value.Revision);
            writer.WritePropertyName(PropName_discNumber);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DiscNumber, NullableInt32);
            writer.WritePropertyName(PropName_discTotal);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DiscTotal, NullableInt32);
            writer.WriteString(PropName_bios, value.Bios);
            writer.WriteString(PropName_bios2, value.Bios2);
            writer.WriteString(PropName_inputDevices, value.InputDevices);
            writer.WriteString(PropName_nvram, value.Nvram);
            writer.WriteString(PropName_cheats, value.Cheats);
            writer.WriteBoolean(PropName_audioCd, value.AudioCd);
            writer.WriteNumber(PropName_trackCount, value.TrackCount);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CliInfoResultCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Ok",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Path",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "SectorCount",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "VolumeLabel",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "VolumeBlockCount",
                ParameterType = typeof(uint),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "BlockSize",
                ParameterType = typeof(uint),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "GameId",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "FixMode",
                ParameterType = typeof(uint),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Known",
                ParameterType = typeof(bool),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Publisher",
                ParameterType = typeof(string),
                Position = 10,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ReleaseYear",
                ParameterType = typeof(string),
                Position = 11,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Regions",
                ParameterType = typeof(string),
                Position = 12,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Revision",
                ParameterType = typeof(string),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
            new()
            {
                Name = "DiscNumber",
                ParameterType = typeof(int?),
                Position = 14,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "DiscTotal",
                ParameterType = typeof(int?),
                Position = 15,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Bios",
                ParameterType = typeof(string),
                Position = 16,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
            new()
            {
                Name = "Bios2",
                ParameterType = typeof(string),
                Position = 17,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
            new()
            {
                Name = "InputDevices",
                ParameterType = typeof(string),
                Position = 18,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
            new()
            {
                Name = "Nvram",
                ParameterType = typeof(string),
                Position = 19,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
            new()
            {
                Name = "Cheats",
                ParameterType = typeof(string),
                Position = 20,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
            new()
            {
                Name = "AudioCd",
                ParameterType = typeof(bool),
                Position = 21,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
            new()
            {
                Name = "TrackCount",
                ParameterType = typeof(int),
                Position = 22,
                HasDefaultValue = true,
                DefaultValue = 0,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliLibraryVerifyEntry> CliLibraryVerifyEntry
            => _CliLibraryVerifyEntry ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliLibraryVerifyEntry>)Options.GetTypeInfo(typeof(global::BraraTec.Cli.CliLibraryVerifyEntry));
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliLibraryVerifyEntry> Create_CliLibraryVerifyEntry(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraraTec.Cli.CliLibraryVerifyEntry>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Cli.CliLibraryVerifyEntry> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BraraTec.Cli.CliLibraryVerifyEntry> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraraTec.Cli.CliLibraryVerifyEntry((string)args[0], (string)args[1], (string)args[2], (string)args[3], (int)args[4], (int)args[5], (string)args[6], (string)args[7], (string)args[8], (string)args[9]),
                    PropertyMetadataInitializer = _ => CliLibraryVerifyEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = CliLibraryVerifyEntryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraraTec.Cli.CliLibraryVerifyEntry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{ typeof(string), typeof(string), typeof(string), typeof(string), typeof(int), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string)}, null),
                    SerializeHandler = CliLibraryVerifyEntrySerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
