/*
 * Describing a change calls the list overload, which describes each choice and joins them with
 * blank lines; the change overload then adds a line saying when it was applied or that it is still
 * staged.
 */
namespace IxreVia.Contracts.Import;

/// <summary>
/// Renders staged intake changes into the detail text the Changes page shows.
/// </summary>
public static class IntakeChangeSummary
{
	private const string Bare = "Edited here.";

	/// <summary>
	/// Each detail sits on its own line, indented four spaces beneath the "Kind: Summary" line.
	/// </summary>
	public static string Describe(IntakeChoice? choice) =>
		choice is null
			? Bare
			: string.Join("\n", new[] { $"{choice.Kind}: {choice.Summary}" }.Concat(choice.Details.Select(detail => "    " + detail)));

	/// <summary>
	/// A null or empty list gives the same fallback text as a null choice.
	/// </summary>
	public static string Describe(IReadOnlyList<IntakeChoice>? choices) =>
		choices is not { Count: > 0 } ? Bare : string.Join("\n\n", choices.Select(Describe));

	public static string Describe(IntakeChange? change) =>
		change is null
			? Bare
			: Describe(change.Choices)
				+ "\n\n"
				+ (change.AppliedUtc is { } applied
					? $"Applied to the created player {applied.ToLocalTime():d MMM HH:mm}."
					: "Staged — press Apply Changes to write it.");
}
