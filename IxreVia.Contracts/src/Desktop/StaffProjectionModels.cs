using System.Collections.Generic;

namespace IxreVia.Contracts.Desktop;

/// <summary>
/// People wire shape: identity, age, job codes, ability, attributes and the
/// optional reputation, wage and personality values.
/// </summary>
public sealed record StaffProjectionWirePerson(
	long Id,
	double Age,
	int? JobCode,
	double CurrentAbility,
	int PotentialAbility,
	double[] Attributes,
	int? PreferredJobCode = null,
	int? HomeReputation = null,
	int? CurrentReputation = null,
	int? WorldReputation = null,
	long? Wage = null,
	int?[]? Personality = null);

/// <summary>
/// Projection result: the attribute names, one projected path per person and
/// the model that produced it (null when none was named).
/// </summary>
public sealed record StaffProjectionResponse(IReadOnlyList<string> Attributes, IReadOnlyList<StaffProjectionWirePath> People, string? Model = null);

/// <summary>One person's projected values, season by season.</summary>
public sealed record StaffProjectionWirePath(long Id, IReadOnlyList<StaffProjectionWirePoint> Seasons);

/// <summary>One season step: current ability and attribute values.</summary>
public sealed record StaffProjectionWirePoint(int Season, double CurrentAbility, double[] Attributes);
