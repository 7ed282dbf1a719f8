namespace BraraTec.Lobby.Protocol
{
    partial class LobbyJsonContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RoomStatusPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[11];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).UdpRoomId,
                Setter = static (obj, value) => __set_RoomStatus_UdpRoomId((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UdpRoomId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("UdpRoomId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsRequired = true;
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).JoinCode,
                Setter = static (obj, value) => __set_RoomStatus_JoinCode((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "JoinCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("JoinCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsRequired = true;
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).Emulator,
                Setter = static (obj, value) => __set_RoomStatus_Emulator((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Emulator",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("Emulator", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).ProtocolVersion,
                Setter = static (obj, value) => __set_RoomStatus_ProtocolVersion((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProtocolVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("ProtocolVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).ContentId,
                Setter = static (obj, value) => __set_RoomStatus_ContentId((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContentId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("ContentId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsRequired = true;
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).ContentHash,
                Setter = static (obj, value) => __set_RoomStatus_ContentHash((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContentHash",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("ContentHash", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).MaxPlayers,
                Setter = static (obj, value) => __set_RoomStatus_MaxPlayers((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxPlayers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("MaxPlayers", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::BraraTec.Lobby.Protocol.RoomPlayerStatus[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).Players,
                Setter = static (obj, value) => __set_RoomStatus_Players((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Players",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("Players", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::BraraTec.Lobby.Protocol.RoomPlayerStatus[]), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).CreatedAt,
                Setter = static (obj, value) => __set_RoomStatus_CreatedAt((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("CreatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).ExpiresAt,
                Setter = static (obj, value) => __set_RoomStatus_ExpiresAt((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("ExpiresAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::BraraTec.Lobby.Protocol.RoomStatus),
                Converter = null,
                Getter = static obj => ((global::BraraTec.Lobby.Protocol.RoomStatus)obj).Closed,
                Setter = static (obj, value) => __set_RoomStatus_Closed((global::BraraTec.Lobby.Protocol.RoomStatus)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Closed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.RoomStatus).GetProperty("Closed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            return properties;
        }

        private void RoomStatusSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::BraraTec.Lobby.Protocol.RoomStatus? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
global::System.String? valueUdpRoomId = value.UdpRoomId;
            if (valueUdpRoomId != null)
            {
                writer.WriteString(PropName_udpRoomId, valueUdpRoomId);
            }
global::System.String? valueJoinCode = value.JoinCode;
            if (valueJoinCode != null)
            {
                writer.WriteString(PropName_joinCode, valueJoinCode);
            }
global::System.String? valueEmulator = value.Emulator;
            if (valueEmulator != null)
            {
                writer.WriteString(PropName_emulator, valueEmulator);
            }
                    writer.WriteNumber(PropName_protocolVersion, value.ProtocolVersion);
global::System.String? valueContentId = value.ContentId;
            if (valueContentId != null)
            {
                writer.WriteString(PropName_contentId, valueContentId);
            }
global::System.String? valueContentHash = value.ContentHash;
            if (valueContentHash != null)
            {
                writer.WriteString(PropName_contentHash, valueContentHash);
            }
                    writer.WriteNumber(PropName_maxPlayers, value.MaxPlayers);
global::BraraTec.Lobby.Protocol.RoomPlayerStatus[]? valuePlayers = value.Players;
            if (valuePlayers != null)
            {
                writer.WritePropertyName(PropName_players);
                RoomPlayerStatusArraySerializeHandler(writer, valuePlayers);
            }
                    writer.WriteString(PropName_createdAt, value.CreatedAt);
                    writer.WriteString(PropName_expiresAt, value.ExpiresAt);
                    writer.WriteBoolean(PropName_closed, value.Closed);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RoomStatusCtorParamInit()
        {
            return
            [
                new()
                {
                    Name = "UdpRoomId",
                    ParameterType = typeof(global::System.String),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "JoinCode",
                    ParameterType = typeof(global::System.String),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Emulator",
                    ParameterType = typeof(global::System.String),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "ContentId",
                    ParameterType = typeof(global::System.String),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true,
                }
            ];
        }

        /// <summary>
        /// Gets the source-generated type metadata for BraraTec.Lobby.Protocol.SignalMessage
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Lobby.Protocol.SignalMessage> SignalMessage
        {
            get => _SignalMessage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Lobby.Protocol.SignalMessage>)Options.GetTypeInfo(typeof(global::BraraTec.Lobby.Protocol.SignalMessage));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Lobby.Protocol.SignalMessage> Create_SignalMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::BraraTec.Lobby.Protocol.SignalMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::BraraTec.Lobby.Protocol.SignalMessage>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::BraraTec.Lobby.Protocol.SignalMessage>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::BraraTec.Lobby.Protocol.SignalMessage(){
                            Type = ((string)args[0])!,
                        },
                    PropertyMetadataInitializer = _ => SignalMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = SignalMessageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::BraraTec.Lobby.Protocol.SignalMessage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SignalMessageSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
