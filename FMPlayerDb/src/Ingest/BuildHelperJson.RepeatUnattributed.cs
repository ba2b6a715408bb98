namespace FMPlayerDb.Ingest;

public sealed partial class BuildHelperJson : System.Text.Json.Serialization.JsonSerializerContext
{
}
