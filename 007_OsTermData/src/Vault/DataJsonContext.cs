using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace OsTerm.Data.Vault
{
    internal sealed partial class DataJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the member metadata for SnippetDto. Reading always goes through these entries,
        /// since SnippetDtoSerializeHandler only writes.
        /// </summary>
        private static JsonPropertyInfo[] SnippetDtoPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of entries filled below, or the unfilled slots stay
            // null.
            var properties = new JsonPropertyInfo[7];

            var info0 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SnippetDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SnippetDto)obj).Id,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SnippetDto)obj).Id = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SnippetDto).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot order matches the write order in SnippetDtoSerializeHandler: Id, Label,
            // Command, Folder, ExecuteImmediately, SortOrder, ProfileId.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // The ! in each setter only silences nullable warnings. A JSON null still reaches a
            // string property unless the options respect nullable annotations.
            var info1 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SnippetDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SnippetDto)obj).Label,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SnippetDto)obj).Label = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Label",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SnippetDto).GetProperty("Label", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // When the options respect nullable annotations, these two flags make a JSON null for
            // Label fail on reading, and a null Label fail when written through this metadata.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SnippetDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SnippetDto)obj).Command,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SnippetDto)obj).Command = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Command",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SnippetDto).GetProperty("Command", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SnippetDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SnippetDto)obj).Folder,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SnippetDto)obj).Folder = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Folder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SnippetDto).GetProperty("Folder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // A bool member with no number handling of its own; only JSON true or false reads into
            // it.
            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SnippetDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SnippetDto)obj).ExecuteImmediately,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SnippetDto)obj).ExecuteImmediately = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ExecuteImmediately",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SnippetDto).GetProperty("ExecuteImmediately", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // SortOrder is an int, so a JSON number outside the Int32 range fails to read rather
            // than wrapping.
            var info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SnippetDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SnippetDto)obj).SortOrder,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SnippetDto)obj).SortOrder = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SortOrder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SnippetDto).GetProperty("SortOrder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // ProfileId is the only snippet member typed as nullable. It keeps the default
            // nullability flags and accepts a JSON null.
            var info6 = new JsonPropertyInfoValues<global::System.Nullable<long>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SnippetDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SnippetDto)obj).ProfileId,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SnippetDto)obj).ProfileId = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ProfileId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SnippetDto).GetProperty("ProfileId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.Int64>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            // Callers rely on every slot being filled. Adding a snippet property means growing the
            // array and adding a matching write in SnippetDtoSerializeHandler.
            return properties;
        }

        /// <summary>
        /// Writes a snippet straight to the writer without going through the member metadata.
        /// Member names come from the PropName_ fields, so any change to a snippet property has to
        /// be made here and in SnippetDtoPropInit alike.
        /// </summary>
        private void SnippetDtoSerializeHandler(Utf8JsonWriter writer, global::OsTerm.Data.Vault.SnippetDto? value)
        {
            // A null snippet becomes the JSON literal null and no object is started, so no
            // WriteEndObject follows.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every path past this point ends in WriteEndObject. An early return between the two
            // would leave the writer inside an unclosed object.
            writer.WriteStartObject();
            // Id is always written as a JSON number, zero included.
            writer.WriteNumber(PropName_id, value.Id);
            // A null Label, Command or Folder is left out of the object rather than written as
            // null, so a reader sees the member as missing. The nullability flags set in
            // SnippetDtoPropInit are never checked on this path.
            string? valueLabel = value.Label;
            if (valueLabel != null)
            {
                writer.WriteString(PropName_label, valueLabel);
            }
            string? valueCommand = value.Command;
            if (valueCommand != null)
            {
                writer.WriteString(PropName_command, valueCommand);
            }
            string? valueFolder = value.Folder;
            if (valueFolder != null)
            {
                writer.WriteString(PropName_folder, valueFolder);
            }

            // ExecuteImmediately and SortOrder are always written, false and zero included, so a
            // reader cannot tell a default from a value that was set.
            writer.WriteBoolean(PropName_executeImmediately, value.ExecuteImmediately);
            writer.WriteNumber(PropName_sortOrder, value.SortOrder);
            // ProfileId is left out entirely when it has no value, so the nullable serializer
            // below is only ever reached with a number and never writes null.
            long? valueProfileId = value.ProfileId;
            if (valueProfileId.HasValue)
            {
                writer.WritePropertyName(PropName_profileId);
                // Only reached with a value, so this always writes a number.
                JsonSerializer.Serialize(writer, valueProfileId, NullableInt64);
            }

            writer.WriteEndObject();
        }

        /// <inheritdoc/>
        public JsonTypeInfo<global::OsTerm.Data.Vault.SshKeyDto> SshKeyDto => _SshKeyDto ??= (JsonTypeInfo<global::OsTerm.Data.Vault.SshKeyDto>)Options.GetTypeInfo(typeof(global::OsTerm.Data.Vault.SshKeyDto));

        /// <summary>
        /// Builds the SshKeyDto type info on demand. If the options carry a converter for
        /// SshKeyDto, that converter's info is used and none of the member metadata below is built.
        /// </summary>
        private JsonTypeInfo<global::OsTerm.Data.Vault.SshKeyDto> Create_SshKeyDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::OsTerm.Data.Vault.SshKeyDto>(options, out JsonTypeInfo<global::OsTerm.Data.Vault.SshKeyDto> jsonTypeInfo))
            {
                // The member initializer uses the options captured from this method, not its own
                // argument, and runs only when the members are first needed.
                var objectInfo = new JsonObjectInfoValues<global::OsTerm.Data.Vault.SshKeyDto>
                {
                    // Reading needs the parameterless constructor. The object is created first and
                    // members are then set one by one, so members absent from the JSON keep
                    // whatever the constructor gives them.
                    ObjectCreator = static () => new global::OsTerm.Data.Vault.SshKeyDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SshKeyDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SshKeyDtoSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Clears number handling at the type level so the options alone decide, for
                // example, whether quoted numbers are accepted.
                jsonTypeInfo.NumberHandling = default;
            }
            // Set on both paths, the converter path included, so the returned info always names
            // this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] SshKeyDtoPropInit(JsonSerializerOptions options)
        {
            // Ten slots, one for each SshKeyDto member filled below. The length must match or the
            // unfilled slots stay null.
            var properties = new JsonPropertyInfo[10];

            // Id is a long read from a JSON number. A quoted number is accepted only if the
            // options allow it.
            var info0 = new JsonPropertyInfoValues<global::System.Int64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Id,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Id = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Name,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Name = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Name, Format, Algorithm, FingerprintSha256, PublicKeyLine and PrivateKey all carry
            // these two flags. When nullable annotations are respected, a null in any of them
            // fails on reading and on writing through this metadata.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Format,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Format = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Format",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("Format", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Algorithm,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Algorithm = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Algorithm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("Algorithm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // Bits is an int, so a key size outside the Int32 range fails to read.
            var info4 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Bits,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).Bits = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Bits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("Bits", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // IsEncrypted reads only JSON true or false. It is the one flag-like member on the key
            // record.
            var info5 = new JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).IsEncrypted,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).IsEncrypted = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsEncrypted",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("IsEncrypted", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).FingerprintSha256,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).FingerprintSha256 = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FingerprintSha256",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("FingerprintSha256", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info7 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).PublicKeyLine,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).PublicKeyLine = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PublicKeyLine",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("PublicKeyLine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            // ImportedAt is written as ISO 8601 text that keeps its offset, and reading expects
            // that same form, so a bare number fails.
            var info8 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).ImportedAt,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).ImportedAt = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ImportedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("ImportedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // The private key bytes are written as a Base64 string and read back from one. An
            // empty array round-trips as an empty string.
            var info9 = new JsonPropertyInfoValues<global::System.Byte[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::OsTerm.Data.Vault.SshKeyDto),
                Converter = null,
                Getter = static obj => ((global::OsTerm.Data.Vault.SshKeyDto)obj).PrivateKey,
                Setter = static (obj, value) => ((global::OsTerm.Data.Vault.SshKeyDto)obj).PrivateKey = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PrivateKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::OsTerm.Data.Vault.SshKeyDto).GetProperty("PrivateKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Byte[]), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            // Every one of the ten slots is filled by this point.
            return properties;
        }
    }
}
