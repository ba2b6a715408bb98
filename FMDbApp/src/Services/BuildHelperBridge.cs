namespace FMDbApp.Services;

/// <summary>
/// A connection to the build helper together with the attribute projection question that
/// goes over it: <c>PageProjector</c> turns a batch attribute projector into a function
/// that answers one page of players.
/// </summary>
public sealed record BuildHelperBridge(
	FMPlayerDb.Ingest.BuildHelperClient Client,
	Func<FMTools.Projection.IBatchAttributeProjector,
		Func<System.Text.Json.JsonElement, CancellationToken, Task<System.Text.Json.JsonElement>>> PageProjector);
