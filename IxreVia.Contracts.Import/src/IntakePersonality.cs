namespace IxreVia.Contracts.Import;

/// <summary>
/// Generates the stored personality for an intake after its explicit attributes are chosen.
/// </summary>
public static class IntakePersonality
{
	public static int[] Draw(Random rng)
	{
		ArgumentNullException.ThrowIfNull(rng);

		// Keep every plugin-created value inside the native 1..20 point range.
		var personality = new int[8];
		for (var i = 0; i < personality.Length; i++)
			personality[i] = 1 + rng.Next(0, 10) + rng.Next(0, 11);
		return personality;
	}

	/// <summary>
	/// The personality stream of a re-roll: its own stream of the roll's seed, clear of the roll's
	/// (seed) and the ability pair's (seed + 1), so one seed reproduces the whole re-roll.
	/// </summary>
	public static Random ForReroll(int seed) => new(unchecked(seed + 2));

	public static int DrawHiddenAttribute(Random rng)
	{
		ArgumentNullException.ThrowIfNull(rng);
		return 1 + rng.Next(0, 10) + rng.Next(0, 11);
	}
}
