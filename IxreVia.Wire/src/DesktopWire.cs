/*
 * Converts projection, trajectory, player-build and legend-build models to and from their wire
 * DTOs, in both directions. Outgoing ToWire overloads flatten attribute dictionaries into int
 * arrays whose columns follow a name list sent alongside, with -1 for a missing value. Incoming
 * FromWire overloads rebuild dictionaries from that list, skipping unknown names and negative
 * entries. Request readers clamp or reject values and raise ValidationException naming the field,
 * while response readers rebuild without clamping. Positions and roles travel as their runtime
 * class names and are resolved back against Positions.All and each position's role lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using IxreVia.Contracts.Desktop;
using IxreVia.Contracts.Errors;
using FMTools.Builder;
using FMTools.Models;
using FMTools.Projection;
using Role = FMTools.Models.Role;

namespace IxreVia.Wire;

public static class DesktopWire
{
    /// <summary>
    /// Built once and shared: web defaults (camelCase names, case-insensitive property matching)
    /// plus enums written as their names rather than numbers.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = CreateJson();

    private static JsonSerializerOptions CreateJson() => new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Compares each position's class name ordinally, so case must match exactly, and takes the
    /// first hit. The field argument lets callers such as Input tag the error with their own part
    /// of the request.
    /// </summary>
    public static Position PositionNamed(string name, string field = "position") =>
        Positions.All.FirstOrDefault(p => string.Equals(p.GetType().Name, name, StringComparison.Ordinal))
        ?? throw ValidationException.For(field, $"Unknown position '{name}'.");

    /// <summary>
    /// In-possession roles are searched before out-of-possession ones, so if both lists hold a role
    /// of the same class name the in-possession one is returned.
    /// </summary>
    public static Role RoleNamed(Position position, string name, string field = "role") =>
        position.InPossessionRoles.Concat(position.OutOfPossessionRoles)
            .FirstOrDefault(r => string.Equals(r.GetType().Name, name, StringComparison.Ordinal))
        ?? throw ValidationException.For(field, $"{position.GetType().Name} has no role '{name}'.");

    /// <summary>
    /// Keys are enum member names, the inverse of Typed; values pass through unclamped.
    /// </summary>
    public static Dictionary<string, int> Named(IReadOnlyDictionary<AttributeType, int> attributes) =>
        attributes.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value, StringComparer.Ordinal);

    /// <summary>
    /// Turns attribute names into attribute types. Names this model does not know are dropped.
    /// </summary>
    public static Dictionary<AttributeType, int> Typed(IReadOnlyDictionary<string, int> attributes)
    {
        var typed = new Dictionary<AttributeType, int>();
        // A null dictionary reads as empty. Matching is case-sensitive, so a name in different
        // casing is dropped rather than mapped.
        foreach (var (name, value) in attributes ?? new Dictionary<string, int>())
        {
            if (Enum.TryParse<AttributeType>(name, ignoreCase: false, out var type)) typed[type] = value;
        }

        return typed;
    }

    /// <summary>
    /// Null or empty means no maturity was given and yields null; any other name must parse, in any
    /// casing, or the call throws.
    /// </summary>
    private static LegendMaturity? Maturity(string? name, string field = "maturity")
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (!Enum.TryParse<LegendMaturity>(name, ignoreCase: true, out var parsed))
            throw ValidationException.For(field, $"Unknown maturity '{name}'.");
        return parsed;
    }

    public static ProjectionBatchRequest ToWire(IReadOnlyList<HiddenProjectionInput> inputs)
    {
        // This enum order fixes the column order for every player, and the same order goes out as
        // the name list so the receiver maps columns by name.
        var ordered = Enum.GetValues<AttributeType>();
        var players = new ProjectionWirePlayer[inputs.Count];
        for (var i = 0; i < inputs.Count; i++) players[i] = Player(inputs[i], ordered);
        var attributes = new List<string>();
        attributes.AddRange(ordered.Select(type => type.ToString()));
        return new ProjectionBatchRequest(attributes, players);
    }

    /// <summary>
    /// Each column holds the value for order[i], or -1 when the input lacks that attribute; Input
    /// on the receiving side skips negatives, so absence survives the round trip.
    /// </summary>
    private static ProjectionWirePlayer Player(HiddenProjectionInput input, AttributeType[] order)
    {
        var attributes = new int[order.Length];
        for (var i = 0; i < order.Length; i++)
            attributes[i] = input.CurrentAttributes.TryGetValue(order[i], out var value) ? value : -1;

        // Arguments are positional and must stay in the constructor's order; the position goes as
        // its class name for PositionNamed to resolve.
        return new ProjectionWirePlayer(
            input.Position.GetType().Name,
            input.Age,
            input.CurrentAbility,
            input.PotentialAbility,
            input.Professionalism,
            input.Ambition,
            input.Pressure,
            input.Temperament,
            input.Controversy,
            input.Adaptability,
            input.HeightCm, input.IsGeneratedPlayer, attributes, input.GameEdition,
            input.InjuryProneness, input.Versatility,
            input.CurrentReputation, input.PotentialAbilityMax, input.PotentialAbilityIsRange);
    }

    public static IReadOnlyList<HiddenProjectionInput> FromWire(ProjectionBatchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Unknown names become null so their column is ignored while later columns keep their
        // indexes.
        var types = request.Attributes.Select(name =>
            Enum.TryParse<AttributeType>(name, ignoreCase: false, out var type) ? type : (AttributeType?)null).ToArray();

        var inputs = new HiddenProjectionInput[request.Players.Count];
        for (var i = 0; i < inputs.Length; i++)
            inputs[i] = Input(request.Players[i], types, "players", $"Player {i}");
        return inputs;
    }

    /// <summary>
    /// Case-sensitive name-to-enum mapping that keeps index alignment with value arrays by using
    /// null for names this model does not know.
    /// </summary>
    private static AttributeType?[] Types(IReadOnlyList<string> names) =>
        names.Select(name => Enum.TryParse<AttributeType>(name, ignoreCase: false, out var type)
            ? type : (AttributeType?)null).ToArray();

    private static HiddenProjectionInput Input(ProjectionWirePlayer player, AttributeType?[] types,
        string field, string who)
    {
        // A length mismatch would pair values with the wrong names, so it is rejected here,
        // whereas the response readers below stop at the shorter length instead.
        if (player.Attributes.Length != types.Length)
            throw ValidationException.For(field, $"{who} carries {player.Attributes.Length} attributes, not {types.Length}.");

        var current = new Dictionary<AttributeType, int>(types.Length);
        for (var i = 0; i < types.Length; i++)
        {
            // For known names with values [-1, 25, 7], the first is left out, the second becomes
            // 20 and the third stays 7.
            if (types[i] is not { } type || player.Attributes[i] < 0) continue;
            current[type] = Math.Clamp(player.Attributes[i], 0, 20);
        }

        // Out-of-range numbers are pulled to the nearest bound rather than rejected. Horizon is
        // not read from the wire and is set to Scout.
        return new HiddenProjectionInput
        {
            CurrentAttributes = current,
            Age = Math.Clamp(player.Age, 0, 60),
            Position = PositionNamed(player.Position, field),
            PotentialAbility = Math.Clamp(player.PotentialAbility, 0, 200),
            CurrentAbility = Math.Clamp(player.CurrentAbility, 0, 200),
            Professionalism = Driver(player.Professionalism),
            Ambition = Driver(player.Ambition),
            Pressure = Driver(player.Pressure),
            Temperament = Driver(player.Temperament),
            Controversy = Driver(player.Controversy),
            Adaptability = Driver(player.Adaptability),
            Horizon = ProjectionHorizon.Scout,
            HeightCm = Math.Clamp(player.HeightCm, 0, 250),
            IsGeneratedPlayer = player.IsGenerated,
            // Editions outside 26 to 99 are sent on as 0.
            GameEdition = player.GameEdition is >= 26 and <= 99 ? player.GameEdition : 0,
            InjuryProneness = Math.Clamp(player.InjuryProneness, 0, 20),
            Versatility = player.Versatility is { } versatility ? Math.Clamp(versatility, 0, 20) : null,
            CurrentReputation = player.CurrentReputation is { } rep ? Math.Clamp(rep, 0, 10_000) : null,
            PotentialAbilityMax = player.PotentialAbilityMax is { } potMax ? Math.Clamp(potMax, 0, 200) : null,
            PotentialAbilityIsRange = player.PotentialAbilityIsRange
        };
    }

    /// <summary>
    /// Wire wrapper for a single trajectory. The player is sent in the same shape as in the batch DTO.
    /// </summary>
    public static TrajectoryRequest ToWire(HiddenProjectionInput input, int targetAge,
        PlayingTimePlan? playing = null)
    {
        var ordered = Enum.GetValues<AttributeType>();
        var attributes = new List<string>();
        attributes.AddRange(ordered.Select(type => type.ToString()));

        // Playing-time values go as names; with no plan both are null, which FromWire reads back
        // as Regular with no per-season list.
        return new TrajectoryRequest(
            attributes,
            Player(input, ordered), targetAge,
            playing?.Overall.ToString(),
            playing?.Seasons?.Select(s => s.ToString()).ToArray());
    }

    /// <summary>
    /// Re-states the batch request's bounds on a trajectory's own fields, so an ungoverned
    /// client cannot simulate a lifetime.
    /// </summary>
    public static (HiddenProjectionInput Input, int TargetAge, PlayingTimePlan Playing) FromWire(
        TrajectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both the player and its name list are needed to line up attribute columns.
        if (request.Player is null || request.Attributes is null)
            throw ValidationException.For("player", "Send one player.");

        var input = Input(request.Player, Types(request.Attributes), "player", "The player");
        // A missing or negative age clamps to 0, which leaves nothing to project from.
        if (input.Age <= 0) throw ValidationException.For("player", "The player has no age to project from.");
        // For a player aged 18, target 17 is rejected, 18 to 40 pass and 41 is rejected; a player
        // already past 40 cannot pass at all.
        if (request.TargetAge < input.Age || request.TargetAge > 40)
            throw ValidationException.For("targetAge",
                $"Ask for an age from {input.Age} to {40}.");
        // Caps the per-season list at the same 40 as the age ceiling, so its size stays bounded.
        if (request.Seasons is not null && request.Seasons.Count > 40)
            throw ValidationException.For("seasons",
                $"Send at most {40} seasons.");

        // Each season name is checked on its own and errors point at "seasons"; a null list stays
        // null.
        var seasons = request.Seasons?.Select(name => Playing(name, "seasons")).ToArray();
        return (input, request.TargetAge, new PlayingTimePlan(Playing(request.Playing, "playing"), seasons));
    }

    private static PlayingTime Playing(string? name, string field)
    {
        // Missing names default to Regular. IsDefined rejects numeric strings such as "99", which
        // Enum.TryParse accepts even when they name no member.
        if (string.IsNullOrEmpty(name)) return PlayingTime.Regular;
        if (!Enum.TryParse<PlayingTime>(name, ignoreCase: false, out var parsed) || !Enum.IsDefined(parsed))
            throw ValidationException.For(field, $"Unknown playing time '{name}'.");
        return parsed;
    }

    // --- Trajectory --------------------------------------------------------

    public static TrajectoryResponse ToWire(IReadOnlyList<string> attributes, PlayerTrajectory trajectory)
    {
        // Columns follow the caller's name list, which is echoed in the response with the current
        // ProjectionModel.Id.
        var types = Types(attributes);
        var path = trajectory.Path.Select(point =>
        {
            // A point gets -1 where the name is unknown or the point has no value for it.
            var values = new int[types.Length];
            for (var i = 0; i < types.Length; i++)
                values[i] = types[i] is { } type && point.Attributes.TryGetValue(type, out var value)
                    ? value
                    : -1;
            return new TrajectoryWirePoint(point.Age, point.CurrentAbility, values);
        }).ToArray();
        return new TrajectoryResponse(attributes, path, trajectory.PeakAge, trajectory.PeakAbility, ProjectionModel.Id);
    }

    public static PlayerTrajectory FromWire(TrajectoryResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        var types = Types(response.Attributes);
        var path = response.Path.Select(point =>
        {
            var values = new Dictionary<AttributeType, int>(types.Length);
            // Stops at the shorter of the names and the values, so a short array drops trailing
            // attributes instead of failing, and negatives stay absent.
            for (var i = 0; i < types.Length && i < point.Attributes.Length; i++)
                if (types[i] is { } type && point.Attributes[i] >= 0) values[type] = point.Attributes[i];
            return new TrajectoryPoint(point.Age, point.CurrentAbility, values);
        }).ToArray();
        return new PlayerTrajectory(path, response.PeakAge, response.PeakAbility);
    }

    // Character drivers are 1 to 20. Null is a driver the client never had.
    private static int? Driver(int? value) =>
        value is { } present ? Math.Clamp(present, 1, 20) : null;

    // --- ProjectionBatch ---------------------------------------------------

    public static ProjectionBatchResponse ToWire(
        IReadOnlyList<string> attributes,
        IReadOnlyList<ProjectionOutcome> outcomes)
    {
        // Same case-sensitive mapping as Types; unknown names yield -1 columns below.
        var types = attributes.Select(name =>
            Enum.TryParse<AttributeType>(name, ignoreCase: false, out var type)
                ? type
                : (AttributeType?)null).ToArray();

        var players = outcomes.Select(outcome =>
        {
            var projected = new int[types.Length];
            for (var i = 0; i < types.Length; i++)
                projected[i] = types[i] is { } type && outcome.ProjectedAttributes.TryGetValue(type, out var value)
                    ? value
                    : -1;
            // Height is optional and stays null when the outcome has none.
            return new ProjectionWireOutcome(
                projected,
                outcome.EstimatedGrowthBudget,
                outcome.Height is { } height
                    ? new ProjectionWireHeight(height.CurrentCm, height.ExpectedCm, height.LowCm, height.HighCm,
                        height.ExpectedGrowthCm)
                    : null);
        }).ToArray();
        // Every outcome on a batch shares one model, so the first is the batch's.
        return new ProjectionBatchResponse(
            attributes, players, outcomes.Count == 0 ? ProjectionModel.Id : outcomes[0].Model);
    }

    public static IReadOnlyList<ProjectionOutcome> FromWire(ProjectionBatchResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        var types = response.Attributes.Select(name =>
            Enum.TryParse<AttributeType>(name, ignoreCase: false, out var type) ? type : (AttributeType?)null).ToArray();
        // Every rebuilt outcome carries the response's single model id.
        return response.Players.Select(player =>
        {
            var projected = new Dictionary<AttributeType, int>(types.Length);
            // Reads up to the shorter length and skips -1 entries, mirroring the trajectory
            // reader.
            for (var i = 0; i < types.Length && i < player.Projected.Length; i++)
                if (types[i] is { } type && player.Projected[i] >= 0) projected[type] = player.Projected[i];
            return new ProjectionOutcome(
                projected,
                player.GrowthBudget,
                player.Height is { } height
                    ? new HeightProjectionResult(height.CurrentCm, height.ExpectedCm, height.LowCm, height.HighCm,
                        height.ExpectedGrowthCm)
                    : null,
                response.Model);
        }).ToArray();
    }

    // --- PlayerBuild -------------------------------------------------------

    public static PlayerBuildWireRequest ToWire(PlayerBuildRequest request) => new(
        request.Position.GetType().Name,
        request.Role.GetType().Name,
        request.PotentialAbility,
        request.TargetRoleScore100,
        request.TargetMatchEngineScore100,
        Named(request.CurrentAttributes),
        request.CurrentAbility,
        request.Age,
        request.Maturity?.ToString(),
        request.PositionFamiliarity,
        request.Professionalism,
        request.Ambition,
        request.MatchEnginePositionKey,
        request.Seed);

    public static PlayerBuildRequest FromWire(PlayerBuildWireRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The position is resolved first because the role lookup searches that position's roles.
        var position = PositionNamed(request.Position, "position");
        // Potential ability is rejected when out of range, whereas the target scores, current
        // ability and age below are clamped; familiarity, professionalism, ambition and seed pass
        // through unchanged.
        if (request.PotentialAbility is < 1 or > 200)
            throw ValidationException.For("potentialAbility", "The ceiling is 1 to 200.");

        return new PlayerBuildRequest
        {
            Position = position,
            Role = RoleNamed(position, request.Role, "role"),
            PotentialAbility = request.PotentialAbility,
            TargetRoleScore100 = Math.Clamp(request.TargetRoleScore100, 1, 100),
            TargetMatchEngineScore100 = request.TargetMatchEngineScore100 is { } engine
                ? Math.Clamp(engine, 1, 100)
                : null,
            CurrentAttributes = Typed(request.CurrentAttributes),
            CurrentAbility = Math.Clamp(request.CurrentAbility, 0, 200),
            Age = Math.Clamp(request.Age, 14, 45),
            Maturity = Maturity(request.Maturity),
            PositionFamiliarity = request.PositionFamiliarity,
            Professionalism = request.Professionalism,
            Ambition = request.Ambition,
            MatchEnginePositionKey = request.MatchEnginePositionKey,
            Seed = request.Seed
        };
    }

    // --- LegendBuild -------------------------------------------------------

    public static LegendBuildWireRequest ToWire(LegendBuildRequest request) => new(
        request.Position.GetType().Name,
        request.Role?.GetType().Name,
        Named(request.LegendAttributes),
        request.LegendCurrentAbility,
        request.LegendPotentialAbility,
        request.LegendAge,
        request.Maturity?.ToString(),
        request.CurrentAttributes is { } current ? Named(current) : null,
        request.YouthAge,
        request.TargetCurrentAbility,
        request.Professionalism,
        request.Ambition,
        request.MatchEnginePositionKey,
        request.Seed);

    public static LegendBuildRequest FromWire(LegendBuildWireRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The position must resolve even when no role is sent.
        var position = PositionNamed(request.Position, "position");
        // One check covers both abilities and reports under legendPotentialAbility whichever is
        // out of range.
        if (request.LegendPotentialAbility is < 1 or > 200 || request.LegendCurrentAbility is < 1 or > 200)
            throw ValidationException.For("legendPotentialAbility", "A legend's abilities are 1 to 200.");

        // Null or empty role means none; youth age is clamped to 14 to 20, while legend age and
        // target ability pass through unchanged.
        return new LegendBuildRequest
        {
            Position = position,
            Role = request.Role is { Length: > 0 } name ? RoleNamed(position, name, "role") : null,
            LegendAttributes = Typed(request.LegendAttributes),
            LegendCurrentAbility = request.LegendCurrentAbility,
            LegendPotentialAbility = request.LegendPotentialAbility,
            LegendAge = request.LegendAge,
            Maturity = Maturity(request.Maturity),
            CurrentAttributes = request.CurrentAttributes is { } current ? Typed(current) : null,
            YouthAge = Math.Clamp(request.YouthAge, 14, 20),
            TargetCurrentAbility = request.TargetCurrentAbility,
            Professionalism = request.Professionalism,
            Ambition = request.Ambition,
            MatchEnginePositionKey = request.MatchEnginePositionKey,
            Seed = request.Seed
        };
    }
}
