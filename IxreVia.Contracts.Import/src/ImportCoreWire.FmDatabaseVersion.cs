/*
 * Supplies System.Text.Json metadata for FmDatabaseVersion and ImportCoreDatCache inside the
 * ImportCoreWire context. FmDatabaseVersionPropInit describes fourteen FmDatabaseVersion members,
 * nine strings and five booleans. Only Version and Folder can be filled when reading, and they
 * arrive as the two constructor arguments from FmDatabaseVersionCtorParamInit.
 * FmDatabaseVersionSerializeHandler writes the same fourteen members directly, in the same order,
 * without consulting that metadata. The ImportCoreDatCache property caches the type info resolved
 * through Options, and Create_ImportCoreDatCache builds it around a four-argument constructor
 * unless a converter registered in the options takes over.
 */
#pragma warning disable CS0293, SYSLIB1224

namespace IxreVia.Contracts.Import
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using IxreVia.Contracts.Instructions;

    public sealed partial class ImportCoreWire : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds one descriptor per FmDatabaseVersion member, each bound to the options passed in,
        /// so every call creates a fresh set. The array index fixes the member order used when the
        /// serializer works from metadata. That order matches the order
        /// FmDatabaseVersionSerializeHandler writes, so both paths put members in the same
        /// sequence.
        /// </summary>
        private static JsonPropertyInfo[] FmDatabaseVersionPropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of descriptors below. Indices 0 to 13 are each
            // assigned exactly once. Adding a member without growing the array throws
            // IndexOutOfRangeException, and growing it without filling the new slot leaves a null
            // entry.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[14];
            // Version is init-only, so its setter throws InvalidOperationException if the
            // serializer ever calls it. When reading, its value comes in as constructor parameter
            // 0 instead, as described in FmDatabaseVersionCtorParamInit.
            var __info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).Version,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The values are typed string? but the descriptor is created as string. The two differ
            // only in nullable annotation, so at runtime they are the same type.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, __info0);
            // With RespectNullableAnnotations enabled, a null Version is rejected when serializing
            // through metadata, and a JSON null for it is rejected when reading. Without that
            // option, both flags have no effect.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Folder follows the same pattern as Version: it is init-only, so its setter throws,
            // and it is filled through constructor parameter 1.
            var __info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).Folder,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Folder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("Folder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, __info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // PeopleDb has no setter and no matching constructor parameter. A PeopleDb value in
            // incoming JSON therefore has nowhere to go, and the property is only ever written
            // out.
            var __info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).PeopleDb,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PeopleDb",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("PeopleDb", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, __info2);
            // Only IsGetNullable is set here because the property has no setter to mark. ClientDb,
            // LanguageDb, ServerDb and PlHistDt below follow the same read-only pattern.
            properties[2].IsGetNullable = false;
            var __info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).ClientDb,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientDb",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("ClientDb", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, __info3);
            properties[3].IsGetNullable = false;
            var __info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).LanguageDb,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LanguageDb",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("LanguageDb", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, __info4);
            properties[4].IsGetNullable = false;
            // IsBaseDatabase is a bool, so no nullability flags apply. Like the other four
            // booleans, it has no setter and is output-only.
            var __info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).IsBaseDatabase,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsBaseDatabase",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("IsBaseDatabase", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, __info5);
            // ServerDb sits at index 6, just before its companion flag HasServerDb at index 7. The
            // descriptors keep each string next to its flag.
            var __info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).ServerDb,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ServerDb",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("ServerDb", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, __info6);
            properties[6].IsGetNullable = false;
            // HasServerDb is read from the object independently of ServerDb. Nothing here ties the
            // flag's value to whether ServerDb is null.
            var __info7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).HasServerDb,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasServerDb",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("HasServerDb", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, __info7);
            // PlHistDt at index 8 and HasPlHistDt at index 9 form the next string and flag pair,
            // read-only like the others.
            var __info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).PlHistDt,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PlHistDt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("PlHistDt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, __info8);
            properties[8].IsGetNullable = false;
            var __info9 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).HasPlHistDt,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasPlHistDt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("HasPlHistDt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<bool>(options, __info9);
            // EllaDexDbc is read-only like its neighbours. Its nullability differs, as the comment
            // below describes.
            var __info10 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).EllaDexDbc,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EllaDexDbc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("EllaDexDbc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Unlike the other strings, EllaDexDbc has no IsGetNullable = false. A null value here
            // is accepted even with RespectNullableAnnotations on. The same holds for
            // WorldRankingsDbc.
            properties[10] = JsonMetadataServices.CreatePropertyInfo<string>(options, __info10);
            // HasEllaDex at index 11 pairs with EllaDexDbc. No WorldRankingsDbc flag exists in the
            // shown descriptors.
            var __info11 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).HasEllaDex,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasEllaDex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("HasEllaDex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<bool>(options, __info11);
            var __info12 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).WorldRankingsDbc,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorldRankingsDbc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("WorldRankingsDbc", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo<string>(options, __info12);
            // IsUsable fills index 13, the final slot, so the array has no null entries when it is
            // returned.
            var __info13 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion),
                Converter = null,
                Getter = static obj => ((global::IxreVia.Contracts.Import.FmDatabaseVersion)obj).IsUsable,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsUsable",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.FmDatabaseVersion).GetProperty("IsUsable", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[13] = JsonMetadataServices.CreatePropertyInfo<bool>(options, __info13);
            // The caller gets fourteen non-null descriptors. None of them carries a converter or
            // NumberHandling of its own, so both come from the options.
            return properties;
        }

        /// <summary>
        /// Writes an FmDatabaseVersion straight to the writer. A null instance becomes a JSON null
        /// literal. Otherwise the handler emits one object with members in a fixed order. Each
        /// string member is left out entirely when null rather than written as null, and all five
        /// booleans are always written. For example, an instance with only Version set and every
        /// flag false produces Version followed by IsBaseDatabase, HasServerDb, HasPlHistDt,
        /// HasEllaDex and IsUsable, all false.
        /// </summary>
        private void FmDatabaseVersionSerializeHandler(Utf8JsonWriter writer, global::IxreVia.Contracts.Import.FmDatabaseVersion? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // WriteStartObject must be balanced by the WriteEndObject at the end of the method. If
            // a getter throws in between, the writer is left inside an unfinished object.
            writer.WriteStartObject();


            // Each getter is read once into a local, so the null check and the write use the same
            // value even if the property is computed.
            string? __valueVersion = value.Version;
            if (__valueVersion != null)
            {
                // The PropName_ fields hold the member names written to the output. Renaming the
                // JSON member means changing the field, not this call.
                writer.WriteString(PropName_version, __valueVersion);
            }


            string? __valueFolder = value.Folder;
            if (__valueFolder != null)
            {
                writer.WriteString(PropName_folder, __valueFolder);
            }


            string? __valuePeopleDb = value.PeopleDb;
            if (__valuePeopleDb != null)
            {
                writer.WriteString(PropName_peopleDb, __valuePeopleDb);
            }


            string? __valueClientDb = value.ClientDb;
            if (__valueClientDb != null)
            {
                writer.WriteString(PropName_clientDb, __valueClientDb);
            }


            string? __valueLanguageDb = value.LanguageDb;
            if (__valueLanguageDb != null)
            {
                writer.WriteString(PropName_languageDb, __valueLanguageDb);
            }

            // Booleans get no null check and no default-value skip, so false is written
            // explicitly. Readers can therefore rely on all five flags being present.
            writer.WriteBoolean(PropName_isBaseDatabase, value.IsBaseDatabase);

            string? __valueServerDb = value.ServerDb;
            if (__valueServerDb != null)
            {
                writer.WriteString(PropName_serverDb, __valueServerDb);
            }
            // HasServerDb is written right after ServerDb whether or not ServerDb was emitted.
            // Output can therefore contain hasServerDb as true while the serverDb member is
            // absent, because the handler does not compare them.
            writer.WriteBoolean(PropName_hasServerDb, value.HasServerDb);

            string? __valuePlHistDt = value.PlHistDt;
            if (__valuePlHistDt != null)
            {
                writer.WriteString(PropName_plHistDt, __valuePlHistDt);
            }
            // The same independent write applies to HasPlHistDt after PlHistDt.
            writer.WriteBoolean(PropName_hasPlHistDt, value.HasPlHistDt);

            // A null EllaDexDbc is simply omitted here, which matches its descriptor not marking
            // the getter as non-nullable.
            string? __valueEllaDexDbc = value.EllaDexDbc;
            if (__valueEllaDexDbc != null)
            {
                writer.WriteString(PropName_ellaDexDbc, __valueEllaDexDbc);
            }
            writer.WriteBoolean(PropName_hasEllaDex, value.HasEllaDex);

            // WorldRankingsDbc is handled the same way: it is omitted when null and has no
            // companion flag in the output.
            string? __valueWorldRankingsDbc = value.WorldRankingsDbc;
            if (__valueWorldRankingsDbc != null)
            {
                writer.WriteString(PropName_worldRankingsDbc, __valueWorldRankingsDbc);
            }

            // IsUsable is always the last member written before the object closes.
            writer.WriteBoolean(PropName_isUsable, value.IsUsable);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the two constructor parameters of FmDatabaseVersion in positional order:
        /// Version at 0 and Folder at 1. Their names match the Version and Folder properties, which
        /// is how JSON values for those members are routed into constructor arguments. With no
        /// default values, a missing member passes the type's default, null, unless the options
        /// require constructor parameters. IsNullable false lets RespectNullableAnnotations reject
        /// a JSON null for either one.
        /// </summary>
        private static JsonParameterInfoValues[] FmDatabaseVersionCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Version",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Folder",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// The first read resolves the type info through Options.GetTypeInfo and stores it in the
        /// backing field, and later reads return the stored instance. Two threads reading it for
        /// the first time can each resolve it, and the last assignment wins. The cast throws
        /// InvalidCastException if the options return type info for a different type.
        /// </summary>
        public JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreDatCache> ImportCoreDatCache
        {
            get => _ImportCoreDatCache ??= (JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreDatCache>)Options.GetTypeInfo(typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache));
        }

        /// <summary>
        /// Builds the metadata for ImportCoreDatCache. If the options carry a converter for that
        /// type, TryGetTypeInfoForRuntimeCustomConverter produces the type info and the object
        /// description below is skipped entirely. Either way, the result is tagged with this
        /// context as its originating resolver before it is returned.
        /// </summary>
        private JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreDatCache> Create_ImportCoreDatCache(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::IxreVia.Contracts.Import.ImportCoreDatCache>(options, out JsonTypeInfo<global::IxreVia.Contracts.Import.ImportCoreDatCache> jsonTypeInfo))
            {
                // ObjectCreator is null, so the type is never created through a parameterless
                // constructor. Every instance comes from the four-argument constructor, fed
                // arguments in position order string, long, int, bool. Those positions must line
                // up with the parameter descriptors from ImportCoreDatCacheCtorParamInit, because
                // each argument is unboxed with an exact cast: a boxed int at position 1 would
                // throw InvalidCastException. The property initializer ignores its argument and
                // captures options, so the member descriptors bind to the same options as this
                // type info.
                JsonObjectInfoValues<global::IxreVia.Contracts.Import.ImportCoreDatCache> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::IxreVia.Contracts.Import.ImportCoreDatCache((string)args[0], (long)args[1], (int)args[2], (bool)args[3]),
                    PropertyMetadataInitializer = _ => ImportCoreDatCachePropInit(options),
                    ConstructorParameterMetadataInitializer = ImportCoreDatCacheCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::IxreVia.Contracts.Import.ImportCoreDatCache).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(long), typeof(int), typeof(bool) }, null),
                    SerializeHandler = ImportCoreDatCacheSerializeHandler
                };

                // Setting NumberHandling to null adds no type-level number rule, so the handling
                // configured on the options applies.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::IxreVia.Contracts.Import.ImportCoreDatCache>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // This is assigned on both branches, so type info built from a runtime converter is
            // also reported as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
