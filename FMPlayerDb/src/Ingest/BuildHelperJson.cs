using System.Text.Json.Serialization;

namespace FMPlayerDb.Ingest;

/// <summary>
/// JSON serializer context using System.Text.Json source generation.
/// Eliminates reflection-based serialization, reducing peak memory in sub-processes.
/// </summary>
[JsonSerializable(typeof(BuildHelperMessage))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)]
public sealed partial class BuildHelperJson : JsonSerializerContext;
