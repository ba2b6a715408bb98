using FMPlayerDb.Pages;
using System.Text.Json.Serialization;

namespace FMPlayerDb.Ingest
{
    // Source-generated JSON for the buildhelper protocol.
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonSerializable(typeof(BuildHelperMessage))]
    public sealed partial class BuildHelperJson : JsonSerializerContext
    {
    }
}
