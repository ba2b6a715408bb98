using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using IxreVia.Contracts.Instructions;
using FMPlugin.Contracts;

namespace IxreVia.Contracts.Import
{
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
