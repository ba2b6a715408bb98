namespace FMPlayerDb.Ingest;

using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)]
[JsonSerializable(typeof(BuildHelperMessage))]
public sealed partial class BuildHelperJson : JsonSerializerContext
{
}
