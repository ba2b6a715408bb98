using System.Collections.Generic;
using System.Text.Json.Serialization;

using IxreVia.Contracts.Instructions;

namespace IxreVia.Contracts.Import;

// Source-generated serialization metadata: CamelCase with ignore-null.
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ImportCoreMessage))]
[JsonSerializable(typeof(IReadOnlyList<SaveIntakeEdit>))]
[JsonSerializable(typeof(IntakePoolCapture))]
[JsonSerializable(typeof(LegendsInstruction))]
[JsonSerializable(typeof(ShortlistInstruction))]
public sealed partial class ImportCoreWire : JsonSerializerContext
{
}
