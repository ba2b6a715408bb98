#nullable enable
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CA1869
#pragma warning disable IDE0079

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace IxreVia.Contracts.Import
{
    public sealed partial class ImportCoreWire : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ImportCoreDatCachePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.ImportCoreDatCache)obj).Path,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;
            properties[0] = property0;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.ImportCoreDatCache)obj).Bytes,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Bytes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache).GetProperty("Bytes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.ImportCoreDatCache)obj).Players,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Players",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache).GetProperty("Players", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.ImportCoreDatCache)obj).Built,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Built",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache).GetProperty("Built", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            return properties;
        }

        private void ImportCoreDatCacheSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::IxreVia.Contracts.Import.ImportCoreDatCache? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? pathValue = value.Path;
            if (pathValue != null)
            {
                writer.WritePropertyName(PropName_path);
                writer.WriteStringValue(pathValue);
            }

            writer.WriteNumber(PropName_bytes, value.Bytes);

            writer.WriteNumber(PropName_players, value.Players);

            writer.WriteBoolean(PropName_built, value.Built);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ImportCoreDatCacheCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Path",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Bytes",
                    ParameterType = typeof(long),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Players",
                    ParameterType = typeof(int),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Built",
                    ParameterType = typeof(bool),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
            };
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreError> ImportCoreError
        {
            get => _ImportCoreError ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreError>)Options.GetTypeInfo(typeof(global::IxreVia.Contracts.Import.ImportCoreError));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreError> Create_ImportCoreError(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::IxreVia.Contracts.Import.ImportCoreError>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreError> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::IxreVia.Contracts.Import.ImportCoreError>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::IxreVia.Contracts.Import.ImportCoreError((string)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => ImportCoreErrorPropInit(options),
                    ConstructorParameterMetadataInitializer = ImportCoreErrorCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.ImportCoreError).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(string)], modifiers: null),
                    SerializeHandler = ImportCoreErrorSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::IxreVia.Contracts.Import.ImportCoreError>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ImportCoreErrorPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.ImportCoreError),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.ImportCoreError)obj).Kind,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.ImportCoreError).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;
            properties[0] = property0;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.ImportCoreError),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.ImportCoreError)obj).Message,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.ImportCoreError).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            var property1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;
            properties[1] = property1;

            return properties;
        }

        private void ImportCoreErrorSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::IxreVia.Contracts.Import.ImportCoreError? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string? kindValue = value.Kind;
            if (kindValue != null)
            {
                writer.WritePropertyName(PropName_kind);
                writer.WriteStringValue(kindValue);
            }

            string? messageValue = value.Message;
            if (messageValue != null)
            {
                writer.WritePropertyName(PropName_message);
                writer.WriteStringValue(messageValue);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ImportCoreErrorCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Kind",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Message",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
            };
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreExported> ImportCoreExported
        {
            get => _ImportCoreExported ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreExported>)Options.GetTypeInfo(typeof(global::IxreVia.Contracts.Import.ImportCoreExported));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreExported> Create_ImportCoreExported(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::IxreVia.Contracts.Import.ImportCoreExported>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreExported> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::IxreVia.Contracts.Import.ImportCoreExported>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::IxreVia.Contracts.Import.ImportCoreExported((string)args[0], (long)args[1], (int)args[2], (string?)args[3], (long?)args[4], (string?)args[5], (global::System.Collections.Generic.IReadOnlyDictionary<string, string?>?)args[6], (global::System.Collections.Generic.IReadOnlyList<string>?)args[7], (global::System.Collections.Generic.IReadOnlyList<string>?)args[8]),
                    PropertyMetadataInitializer = _ => ImportCoreExportedPropInit(options),
                    ConstructorParameterMetadataInitializer = ImportCoreExportedCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.ImportCoreExported).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(long), typeof(int), typeof(string), typeof(long?), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string?>), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(global::System.Collections.Generic.IReadOnlyList<string>)], modifiers: null),
                    SerializeHandler = ImportCoreExportedSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::IxreVia.Contracts.Import.ImportCoreExported>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CA1869
#pragma warning restore IDE0079
