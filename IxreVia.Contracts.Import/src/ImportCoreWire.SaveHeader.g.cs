#nullable disable annotations // Unannotated enabled

namespace IxreVia.Contracts.Import
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Text;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::IxreVia.Contracts.Instructions;
    using global::System.Runtime.CompilerServices;
    using global::System.Reflection;

    public sealed partial class ImportCoreWire : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static JsonPropertyInfo[] SaveHeaderPropInit(JsonSerializerOptions options)
        {
            var info = new JsonPropertyInfo[]
            {
                JsonMetadataServices.CreatePropertyInfo<global::System.DateOnly>(options, new JsonPropertyInfoValues<global::System.DateOnly>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).GameDate,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "GameDate",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("GameDate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.DateOnly), global::System.Array.Empty<global::System.Type>(), null),
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).Build,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Build",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("Build", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).Manager,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Manager",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("Manager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
                JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).Club,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Club",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("Club", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
                JsonMetadataServices.CreatePropertyInfo<uint>(options, new JsonPropertyInfoValues<uint>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).ClubId,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ClubId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("ClubId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(uint), global::System.Array.Empty<global::System.Type>(), null),
                }),
                JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).Divisions,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Divisions",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("Divisions", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
                }),
                JsonMetadataServices.CreatePropertyInfo<ushort>(options, new JsonPropertyInfoValues<ushort>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).DataVersion,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "DataVersion",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("DataVersion", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.UInt16), global::System.Array.Empty<global::System.Type>(), null),
                }),
                JsonMetadataServices.CreatePropertyInfo<int>(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).DaySlot,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "DaySlot",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("DaySlot", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
                }),
                JsonMetadataServices.CreatePropertyInfo<uint>(options, new JsonPropertyInfoValues<uint>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).CareerId,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "CareerId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("CareerId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(uint), global::System.Array.Empty<global::System.Type>(), null),
                }),
                JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::IxreVia.Contracts.Import.SaveHumanManager>>(options, new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::IxreVia.Contracts.Import.SaveHumanManager>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveHeader),
                    Converter = null,
                    Getter = static obj => ((global::IxreVia.Contracts.Import.SaveHeader)obj).Humans,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Humans",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveHeader).GetProperty("Humans", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::IxreVia.Contracts.Import.SaveHumanManager>), global::System.Array.Empty<global::System.Type>(), null),
                }),
            };
            info[1].IsGetNullable = false;
            info[1].IsSetNullable = false;
            info[2].IsGetNullable = false;
            info[2].IsSetNullable = false;
            info[3].IsGetNullable = false;
            info[3].IsSetNullable = false;
            info[5].IsGetNullable = false;
            info[5].IsSetNullable = false;
            info[9].IsGetNullable = false;
            info[9].IsSetNullable = false;
            return info;
        }

        private void SaveHeaderSerializeHandler(Utf8JsonWriter writer, global::IxreVia.Contracts.Import.SaveHeader? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_gameDate);
            JsonSerializer.Serialize(writer, value.GameDate, DateOnly);
            if(value.Build != null)
            {
                writer.WritePropertyName(PropName_build);
                writer.WriteStringValue(value.Build);
            }

            if(value.Manager != null)
            {
                writer.WritePropertyName(PropName_manager);
                writer.WriteStringValue(value.Manager);
            }

            if(value.Club != null)
            {
                writer.WritePropertyName(PropName_club);
                writer.WriteStringValue(value.Club);
            }

            writer.WritePropertyName(PropName_clubId);
            writer.WriteNumberValue(value.ClubId);
            if(value.Divisions != null)
            {
                writer.WritePropertyName(PropName_divisions);
                IReadOnlyListStringSerializeHandler(writer, value.Divisions);
            }

            writer.WritePropertyName(PropName_dataVersion);
            writer.WriteNumberValue(value.DataVersion);
            writer.WritePropertyName(PropName_daySlot);
            writer.WriteNumberValue(value.DaySlot);
            writer.WritePropertyName(PropName_careerId);
            writer.WriteNumberValue(value.CareerId);
            if(value.Humans != null)
            {
                writer.WritePropertyName(PropName_humans);
                IReadOnlyListSaveHumanManagerSerializeHandler(writer, value.Humans);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] SaveHeaderCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "GameDate",
                ParameterType = typeof(global::System.DateOnly),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Build",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Manager",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Club",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "ClubId",
                ParameterType = typeof(uint),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Divisions",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "DataVersion",
                ParameterType = typeof(ushort),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "DaySlot",
                ParameterType = typeof(int),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "CareerId",
                ParameterType = typeof(uint),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Humans",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::IxreVia.Contracts.Import.SaveHumanManager>),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
                IsMemberInitializer = true
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::IxreVia.Contracts.Import.SaveHeaderEntry> SaveHeaderEntry
        {
            get => _SaveHeaderEntry ??= (JsonTypeInfo<global::IxreVia.Contracts.Import.SaveHeaderEntry>)Options.GetTypeInfo(typeof(global::IxreVia.Contracts.Import.SaveHeaderEntry));
        }

        private JsonTypeInfo<global::IxreVia.Contracts.Import.SaveHeaderEntry> Create_SaveHeaderEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::IxreVia.Contracts.Import.SaveHeaderEntry>(options, out JsonTypeInfo<global::IxreVia.Contracts.Import.SaveHeaderEntry> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::IxreVia.Contracts.Import.SaveHeaderEntry>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::IxreVia.Contracts.Import.SaveHeaderEntry((string)args[0], (string)args[1], (global::System.DateTime)args[2], (uint?)args[3], (global::System.DateOnly?)args[4], (string)args[5], (string)args[6]),
                    PropertyMetadataInitializer = _ => SaveHeaderEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = SaveHeaderEntryCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::IxreVia.Contracts.Import.SaveHeaderEntry).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new global::System.Type[] { typeof(string), typeof(string), typeof(global::System.DateTime), typeof(uint?), typeof(global::System.DateOnly?), typeof(string), typeof(string) }, null),
                    SerializeHandler = SaveHeaderEntrySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::IxreVia.Contracts.Import.SaveHeaderEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
