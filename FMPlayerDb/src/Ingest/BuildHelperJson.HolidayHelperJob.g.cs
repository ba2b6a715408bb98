using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using FMPlayerDb.Ingest;

#nullable disable annotations // Source generator is oblivious to the annotated status of different properties and only considers the type.

namespace FMPlayerDb.Ingest
{
    public sealed partial class BuildHelperJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Each entry's Position is the index of that argument in the constructor call, so
        /// reordering entries without reordering the constructor's parameters binds values to the
        /// wrong arguments. PriorRefusal is the only entry marked nullable. History is a string but
        /// marked non-nullable, so it rejects null when the options enforce nullable annotations.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DecodedCoreResultCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Players",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Resolved",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Records",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "NewHolders",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ValuesKept",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "PriorRefusal",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = true,
            },
            new()
            {
                Name = "Unidentified",
                ParameterType = typeof(int),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "History",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "ShippedBuilt",
                ParameterType = typeof(bool),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="global::FMPlayerDb.Ingest.HolidayHelperJob"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FMPlayerDb.Ingest.HolidayHelperJob> HolidayHelperJob
        {
            // Looked up once through Options and then cached in the field, so any options-level
            // converter for the type is honoured. Later reads reuse the first result.
            get => _HolidayHelperJob ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FMPlayerDb.Ingest.HolidayHelperJob>)Options.GetTypeInfo(typeof(global::FMPlayerDb.Ingest.HolidayHelperJob));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FMPlayerDb.Ingest.HolidayHelperJob> Create_HolidayHelperJob(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a runtime converter for this type, that converter's info is
            // used and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FMPlayerDb.Ingest.HolidayHelperJob>(options, out JsonTypeInfo<global::FMPlayerDb.Ingest.HolidayHelperJob> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::FMPlayerDb.Ingest.HolidayHelperJob>
                {
                    // No parameterless creator is given, so deserialization always goes through
                    // the four-argument constructor. JSON values are gathered into args by
                    // Position and cast back to their declared types.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::FMPlayerDb.Ingest.HolidayHelperJob((string)args[0], (string)args[1], (global::FMPlayerDb.Pages.HolidayCareer)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => HolidayHelperJobPropInit(options),
                    ConstructorParameterMetadataInitializer = HolidayHelperJobCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::FMPlayerDb.Ingest.HolidayHelperJob).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(string), typeof(global::FMPlayerDb.Pages.HolidayCareer), typeof(string)], modifiers: null),
                    SerializeHandler = HolidayHelperJobSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::FMPlayerDb.Ingest.HolidayHelperJob>(options, objectInfo);
                // No type-level override here, so number handling for this object falls back to
                // whatever the options specify.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both branches, so even converter-backed info is tagged as coming from this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] HolidayHelperJobPropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of properties built below. Each slot is filled by
            // index.
            var properties = new JsonPropertyInfo[4];

            // The setter always throws because the property is init-only. Values reach the object
            // only through constructor arguments, never through property assignment.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FMPlayerDb.Ingest.HolidayHelperJob),
                Converter = null,
                Getter = static obj => ((global::FMPlayerDb.Ingest.HolidayHelperJob)obj).SavePath,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SavePath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FMPlayerDb.Ingest.HolidayHelperJob).GetProperty("SavePath", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // With nullable annotations enforced by the options, a null SavePath is rejected on
            // both write and read. WorkImage and Career get the same treatment below.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FMPlayerDb.Ingest.HolidayHelperJob),
                Converter = null,
                Getter = static obj => ((global::FMPlayerDb.Ingest.HolidayHelperJob)obj).WorkImage,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "WorkImage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FMPlayerDb.Ingest.HolidayHelperJob).GetProperty("WorkImage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::FMPlayerDb.Pages.HolidayCareer>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FMPlayerDb.Ingest.HolidayHelperJob),
                Converter = null,
                Getter = static obj => ((global::FMPlayerDb.Ingest.HolidayHelperJob)obj).Career,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Career",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FMPlayerDb.Ingest.HolidayHelperJob).GetProperty("Career", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::FMPlayerDb.Pages.HolidayCareer), types: global::System.Array.Empty<Type>(), modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::FMPlayerDb.Ingest.HolidayHelperJob),
                Converter = null,
                Getter = static obj => ((global::FMPlayerDb.Ingest.HolidayHelperJob)obj).Culture,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Culture",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::FMPlayerDb.Ingest.HolidayHelperJob).GetProperty("Culture", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<Type>(), modifiers: null),
            };

            // Nullability flags are left at their defaults, so Culture accepts null in both
            // directions.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        /// <summary>
        /// Members are written in a fixed order: SavePath, WorkImage, Career, Culture. A null
        /// member is left out entirely rather than written as null. A job with no Culture yields
        /// {"SavePath":…,"WorkImage":…,"Career":{…}}.
        /// </summary>
        private void HolidayHelperJobSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::FMPlayerDb.Ingest.HolidayHelperJob value)
        {
            // A null job becomes the JSON literal null, not an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Each getter is read once into a local, so the null test and the write see the same
            // value.
            var __value_SavePath = value.SavePath;
            if (__value_SavePath is not null)
            {
                writer.WriteString(PropName_SavePath, __value_SavePath);
            }

            var __value_WorkImage = value.WorkImage;
            if (__value_WorkImage is not null)
            {
                writer.WriteString(PropName_WorkImage, __value_WorkImage);
            }

            var __value_Career = value.Career;
            if (__value_Career is not null)
            {
                // The nested career is written directly with this context's handler rather than
                // through a converter lookup on the options.
                writer.WritePropertyName(PropName_Career);
                HolidayCareerSerializeHandler(writer, __value_Career);
            }

            var __value_Culture = value.Culture;
            if (__value_Culture is not null)
            {
                writer.WriteString(PropName_Culture, __value_Culture);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Only Culture declares a default (null), so a payload without "Culture" still binds. The
        /// other three parameters have no default to fall back on when their property is absent.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HolidayHelperJobCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Binding matches these names against JSON property names. Renaming a constructor
                // parameter without renaming the matching property, or the other way round, stops
                // that value from reaching the constructor.
                Name = "SavePath",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "WorkImage",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "Career",
                ParameterType = typeof(global::FMPlayerDb.Pages.HolidayCareer),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(global::FMPlayerDb.Pages.HolidayCareer),
                IsNullable = false,
            },
            new()
            {
                Name = "Culture",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="global::FMPlayerDb.Pages.HolidayCareer"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FMPlayerDb.Pages.HolidayCareer> HolidayCareer
        {
            // Same lazy, options-resolved caching as the job contract above.
            get => _HolidayCareer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FMPlayerDb.Pages.HolidayCareer>)Options.GetTypeInfo(typeof(global::FMPlayerDb.Pages.HolidayCareer));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::FMPlayerDb.Pages.HolidayCareer> Create_HolidayCareer(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::FMPlayerDb.Pages.HolidayCareer>(options, out JsonTypeInfo<global::FMPlayerDb.Pages.HolidayCareer> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::FMPlayerDb.Pages.HolidayCareer>
                {
                    // The nine args are cast strictly by position: id, name, members, loanees, two
                    // uint-keyed maps, competitions, figures and a long-keyed map. Their order
                    // must follow the constructor's parameter list. Collections are bound as
                    // read-only interfaces. Numeric dictionary keys travel as JSON property-name
                    // strings, so key 42u appears as "42".
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::FMPlayerDb.Pages.HolidayCareer((long)args[0], (string)args[1], (global::System.Collections.Generic.IReadOnlyList<global::FMPlayerDb.Pages.HolidayCareerMember>)args[2], (global::System.Collections.Generic.IReadOnlyList<global::FMPlayerDb.Pages.HolidayCareerLoanee>)args[3], (global::System.Collections.Generic.IReadOnlyDictionary<uint, string>)args[4], (global::System.Collections.Generic.IReadOnlyDictionary<uint, long>)args[5], (global::System.Collections.Generic.IReadOnlyList<global::FMPlayerDb.Pages.HolidayCareerCompetition>)args[6], (global::System.Collections.Generic.IReadOnlyList<global::FMPlayerDb.Pages.HolidayCareerFigure>)args[7], (global::System.Collections.Generic.IReadOnlyDictionary<long, string>)args[8]),
                    PropertyMetadataInitializer = _ => HolidayCareerPropInit(options),
                    ConstructorParameterMetadataInitializer = HolidayCareerCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::FMPlayerDb.Pages.HolidayCareer).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(long), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<global::FMPlayerDb.Pages.HolidayCareerMember>), typeof(global::System.Collections.Generic.IReadOnlyList<global::FMPlayerDb.Pages.HolidayCareerLoanee>), typeof(global::System.Collections.Generic.IReadOnlyDictionary<uint, string>), typeof(global::System.Collections.Generic.IReadOnlyDictionary<uint, long>), typeof(global::System.Collections.Generic.IReadOnlyList<global::FMPlayerDb.Pages.HolidayCareerCompetition>), typeof(global::System.Collections.Generic.IReadOnlyList<global::FMPlayerDb.Pages.HolidayCareerFigure>), typeof(global::System.Collections.Generic.IReadOnlyDictionary<long, string>)], modifiers: null),
                    SerializeHandler = HolidayCareerSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::FMPlayerDb.Pages.HolidayCareer>(options, objectInfo);
                // As with the job, number handling for this object is taken from the options.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
