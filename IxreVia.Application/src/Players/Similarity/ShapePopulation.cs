using FMPlayerDb;

namespace IxreVia.Application.Players.Similarity;

/// <summary>
/// The shape of every player the index carries, as flat arrays.
///
/// <para>The population is loaded once into this structure and every request scans it, with no
/// database access and no allocation per candidate.</para>
/// </summary>
public sealed class ShapePopulation
{
    /// <summary>No match-engine ability: the player's engine value could not be read.</summary>
    public const short NoMatchEngineAbility = -1;

    /// <summary>
    /// Every per-player array holds Count entries, except Residuals with Count × 54 and Positions
    /// with Count × 14.
    /// </summary>
    public int Count { get; }
    public bool IsProjected { get; }

    public long[] UniqueIds { get; }
    public long[] ClubIds { get; }

    /// <summary>
    /// 54 residuals per player, slot by slot, in <see cref="PlayerShape.Slots"/> order.
    /// </summary>
    public float[] Residuals { get; }
    /// <summary>
    /// 14 ratings per player in PositionColumns order, clamped to 0..20 to fit a byte.
    /// </summary>
    public byte[] Positions { get; }
    /// <summary>
    /// Always positive, because rows without a positive current ability are never loaded.
    /// </summary>
    public short[] CurrentAbility { get; }
    public short[] MatchEngineAbility { get; }
    public long[] TraitMasks { get; }

    /// <summary>
    /// The dominant position group each player was modelled in.
    /// </summary>
    public byte[] Groups { get; }

    private readonly Dictionary<long, int> _indexByUid;

    private ShapePopulation(
        bool isProjected,
        List<long> uids, List<long> clubs,
        List<float> residuals, List<byte> positions,
        List<short> abilities, List<short> meAbilities, List<long> traits,
        List<byte> groups)
    {
        IsProjected = isProjected;
        Count = uids.Count;

        UniqueIds = uids.ToArray();
        ClubIds = clubs.ToArray();
        Residuals = residuals.ToArray();
        Positions = positions.ToArray();
        CurrentAbility = abilities.ToArray();
        MatchEngineAbility = meAbilities.ToArray();
        TraitMasks = traits.ToArray();
        Groups = groups.ToArray();

        // A repeated unique id maps to its last row, while Count still includes every row.
        _indexByUid = new Dictionary<long, int>(Count);
        for (var i = 0; i < Count; i++) _indexByUid[UniqueIds[i]] = i;
    }

    /// <summary>The population's index for a player, or -1.</summary>
    public int IndexOf(long uniqueId) => _indexByUid.TryGetValue(uniqueId, out var i) ? i : -1;

    /// <summary>
    /// The player's 54-residual span inside <see cref="Residuals"/> — read-only, no copying.
    /// </summary>
    public ReadOnlySpan<float> ResidualsOf(int index) => Residuals.AsSpan(index * PlayerShape.SlotCount, PlayerShape.SlotCount);

    public ReadOnlySpan<byte> PositionsOf(int index) => Positions.AsSpan(index * PlayerShape.PositionCount, PlayerShape.PositionCount);

    /// <summary>
    /// Loads and models the whole population; <c>projected</c> is passed on to the query.
    /// </summary>
    public static ShapePopulation Build(PlayerQuery query, bool projected)
    {
        ArgumentNullException.ThrowIfNull(query);

        // This order fixes the indices below: 54 slot columns, then the 14 position columns from
        // offset 54, then CurrentAbility at 68, MeAbility at 69, TraitMask at 70 and ClubId at 71.
        var columns = new List<string>(PlayerShape.ReadColumns);
        columns.AddRange(PlayerShape.PositionColumns);
        var abilityIndex = columns.Count;
        columns.Add("CurrentAbility");
        var engineIndex = columns.Count;
        columns.Add("MeAbility");
        var traitIndex = columns.Count;
        columns.Add("TraitMask");
        var clubIndex = columns.Count;
        columns.Add("ClubId");

        var uids = new List<long>();
        var clubs = new List<long>();
        var residuals = new List<float>();
        var positions = new List<byte>();
        var abilities = new List<short>();
        var meAbilities = new List<short>();
        var traits = new List<long>();
        var groups = new List<byte>();

        // One pair of buffers serves all rows. Residuals clears the residual buffer on each call,
        // and AddRange copies it out.
        var positionBuffer = new int[PlayerShape.PositionCount];
        var residualBuffer = new float[PlayerShape.SlotCount];

        foreach (var row in query.ReadIntVectors(columns, projected))
        {
            var values = row.Values;
            var ability = (int)values[abilityIndex];
            // Ability feeds the model mean, so rows with zero or negative ability are dropped
            // before modelling.
            if (ability <= 0) continue;

            for (var i = 0; i < positionBuffer.Length; i++) positionBuffer[i] = (int)values[PlayerShape.SlotCount + i];

            var group = PlayerShape.Residuals(values.AsSpan(0, PlayerShape.SlotCount), positionBuffer, ability, residualBuffer);
            // A row with no dominant group, or with no positive raw value on a slot its group
            // compares, is dropped. Every list is appended only after this check, so the lists
            // stay in step.
            if (group < 0 || !HasComparableAttribute(values, PlayerShape.ComparableSlots(group))) continue;

            uids.Add(row.UniqueId);
            groups.Add((byte)group);
            clubs.Add(values[clubIndex]);
            residuals.AddRange(residualBuffer);

            for (var i = 0; i < positionBuffer.Length; i++)
                positions.Add((byte)Math.Clamp(positionBuffer[i], 0, 20));

            abilities.Add((short)Math.Clamp(ability, 0, short.MaxValue));
            // A non-positive engine value becomes NoMatchEngineAbility.
            meAbilities.Add(values[engineIndex] > 0 ? (short)values[engineIndex] : NoMatchEngineAbility);
            traits.Add(values[traitIndex]);
        }

        return new ShapePopulation(projected, uids, clubs, residuals, positions, abilities, meAbilities, traits, groups);
    }

    /// <summary>
    /// At least one comparable slot with a positive value. Rows without one are left out rather
    /// than rated on nothing.
    /// </summary>
    private static bool HasComparableAttribute(long[] values, ReadOnlySpan<bool> slots)
    {
        for (var s = 0; s < slots.Length; s++)
            if (slots[s] && values[s] > 0) return true;

        return false;
    }
}
