#nullable enable

namespace IxreVia.Contracts.Import
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class ImportCoreWire : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] SaveShortlistsAppliedPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::IxreVia.Contracts.Shortlists.SaveShortlistSnapshotDto>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveShortlistsApplied),
                Converter = null,
                Getter = static (obj) => ((global::IxreVia.Contracts.Import.SaveShortlistsApplied)obj).Snapshot,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Snapshot",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveShortlistsApplied).GetProperty("Snapshot", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::IxreVia.Contracts.Shortlists.SaveShortlistSnapshotDto), global::System.Array.Empty<global::System.Type>(), null)
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveShortlistsApplied),
                Converter = null,
                Getter = static (obj) => ((global::IxreVia.Contracts.Import.SaveShortlistsApplied)obj).BackupPath,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BackupPath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveShortlistsApplied).GetProperty("BackupPath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            });
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.SaveShortlistsApplied),
                Converter = null,
                Getter = static (obj) => ((global::IxreVia.Contracts.Import.SaveShortlistsApplied)obj).Notes,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Notes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.SaveShortlistsApplied).GetProperty("Notes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null)
            });
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            return properties;
        }

        private void SaveShortlistsAppliedSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::IxreVia.Contracts.Import.SaveShortlistsApplied? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            global::IxreVia.Contracts.Shortlists.SaveShortlistSnapshotDto? valueOfSnapshot = value.Snapshot;
            if (valueOfSnapshot != null)
            {
                writer.WritePropertyName(PropName_snapshot);
                SaveShortlistSnapshotDtoSerializeHandler(writer, valueOfSnapshot);
            }

            string? valueOfBackupPath = value.BackupPath;
            if (valueOfBackupPath != null)
            {
                writer.WriteString(PropName_backupPath, valueOfBackupPath);
            }

            global::System.Collections.Generic.IReadOnlyList<string>? valueOfNotes = value.Notes;
            if (valueOfNotes != null)
            {
                writer.WritePropertyName(PropName_notes);
                IReadOnlyListStringSerializeHandler(writer, valueOfNotes);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] SaveShortlistsAppliedCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Snapshot",
                ParameterType = typeof(global::IxreVia.Contracts.Shortlists.SaveShortlistSnapshotDto),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "BackupPath",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Notes",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>Defines the source generated JSON serialization contract metadata for a given type.</summary>
        public JsonTypeInfo<global::IxreVia.Contracts.Instructions.LegendPlacementDto> LegendPlacementDto
        {
            get => _LegendPlacementDto ??= (JsonTypeInfo<global::IxreVia.Contracts.Instructions.LegendPlacementDto>)Options.GetTypeInfo(typeof(global::IxreVia.Contracts.Instructions.LegendPlacementDto));
        }

        private JsonTypeInfo<global::IxreVia.Contracts.Instructions.LegendPlacementDto> Create_LegendPlacementDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::IxreVia.Contracts.Instructions.LegendPlacementDto>(options, out JsonTypeInfo<global::IxreVia.Contracts.Instructions.LegendPlacementDto> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::IxreVia.Contracts.Instructions.LegendPlacementDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new global::IxreVia.Contracts.Instructions.LegendPlacementDto((global::System.String)args[0], (global::System.UInt32)args[1], (global::System.String)args[2], (global::System.String)args[3], (global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Int32>)args[4], (global::System.Int32)args[5], (global::System.Int32)args[6], (global::System.Collections.Generic.IReadOnlyList<global::System.Int32>)args[7], (global::System.Collections.Generic.IReadOnlyList<global::System.Int32>)args[8], (global::System.Int32?)args[9], (global::System.String)args[10], (global::System.String)args[11], (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[12], (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[13], (global::System.String)args[14]),
                    PropertyMetadataInitializer = (_) => LegendPlacementDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = LegendPlacementDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Instructions.LegendPlacementDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::System.String), typeof(global::System.UInt32), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Int32>), typeof(global::System.Int32), typeof(global::System.Int32), typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Int32>), typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Int32>), typeof(global::System.Int32?), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), typeof(global::System.String) }, null),
                    SerializeHandler = LegendPlacementDtoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
