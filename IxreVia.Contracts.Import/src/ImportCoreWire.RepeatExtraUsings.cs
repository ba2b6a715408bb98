namespace IxreVia.Contracts.Import;

using IxreVia.Contracts.Footprint;
using IxreVia.Contracts.Identity;
using IxreVia.Contracts.Instructions;
using IxreVia.Contracts.Save;
using IxreVia.Contracts.Shortlists;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>Source-generated JSON contract for the import core's wire messages (camelCase, nulls omitted).</summary>
[JsonSourceGenerationOptions(
  PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
  DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ImportCoreMessage))]
[JsonSerializable(typeof(IReadOnlyList<SaveIntakeEdit>))]
[JsonSerializable(typeof(IntakePoolCapture))]
[JsonSerializable(typeof(LegendsInstruction))]
[JsonSerializable(typeof(ShortlistInstruction))]
public sealed partial class ImportCoreWire : JsonSerializerContext;
