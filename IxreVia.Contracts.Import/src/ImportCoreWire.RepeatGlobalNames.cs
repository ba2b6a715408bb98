namespace IxreVia.Contracts.Import
{
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::IxreVia.Contracts.Import.ImportCoreMessage))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::IxreVia.Contracts.Import.SaveIntakeEdit>))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::IxreVia.Contracts.Import.IntakePoolCapture))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::IxreVia.Contracts.Instructions.LegendsInstruction))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::IxreVia.Contracts.Instructions.ShortlistInstruction))]
public sealed partial class ImportCoreWire : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
}
