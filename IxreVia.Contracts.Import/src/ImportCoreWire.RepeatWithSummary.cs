using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxreVia.Contracts.Instructions;
using IxreVia.Contracts.Shortlists;

namespace IxreVia.Contracts.Import
{
    /// <summary>
    /// Source-generated System.Text.Json metadata for the serialised cores/picks (and the contract types
    /// they carry). Nested contract types are reachable as properties of the listed roots; add them
    /// here if one is ever serialised directly.
    /// </summary>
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
}
