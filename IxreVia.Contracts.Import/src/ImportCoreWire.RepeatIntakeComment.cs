using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxreVia.Contracts.Import;

// Intake preview + session contract, source-generated.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ImportCoreMessage))]
[JsonSerializable(typeof(IReadOnlyList<SaveIntakeEdit>))]
[JsonSerializable(typeof(IntakePoolCapture))]
[JsonSerializable(typeof(IxreVia.Contracts.Instructions.LegendsInstruction))]
[JsonSerializable(typeof(IxreVia.Contracts.Instructions.ShortlistInstruction))]
public sealed partial class ImportCoreWire : JsonSerializerContext;
