using System.Text.Json.Serialization;

namespace FMPlayerDb.Ingest;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)]
[JsonSerializable(typeof(BuildHelperMessage))]
public sealed partial class BuildHelperJson : JsonSerializerContext
{
}
