/*
 * Builds a fixed, in-memory catalogue of seven match-engine skills, each pairing one measured
 * match outcome with a weighted list of player attributes for each position it covers. The
 * catalogue is created once, when the class is first initialised: All's initialiser calls
 * BuildAll, which calls one factory method per skill and gathers the results. Identity is the
 * separate tag naming the model and versions these tables belong to. Each factory returns a
 * MatchEngineSkill whose positions carry a position code, the FittedFamily it is read as, its
 * attribute weights and a Grade. No method here takes input, and none changes the objects after
 * building them.
 */
namespace FMTools.MatchEngine;

/// <summary>
/// The FM26 match engine skill profiles. Each profile names the match role it scores
/// and the role it reads it as, with the attribute weights and the grade of the fit.
/// </summary>
public static class Fm26MatchEngineSkillProfiles
{
	/// <summary>
	/// Static readonly, so this reference is set once during type initialisation, and before All,
	/// because static field initialisers run in textual order. The three strings are passed
	/// positionally, so their order must match the MatchEngineModelIdentity constructor.
	/// </summary>
	public static readonly MatchEngineModelIdentity Identity = new("FM26", "26.3.0", "skills-1.1.0");

	/// <summary>
	/// The getter-only auto-property's initialiser runs BuildAll a single time, and every read
	/// returns that same list. It holds seven skills in the order BuildAll lists them. BuildAll
	/// produces a List, and the declared IReadOnlyList type is what exposes it to callers with
	/// read-only members.
	/// </summary>
	public static IReadOnlyList<MatchEngineSkill> All { get; } = BuildAll();

	/// <summary>
	/// Because this is a const, every use below is replaced by the enum value at compile time, so
	/// BuildAll can use it even though it is declared after All. If it became a static readonly
	/// field at this spot, BuildAll, which runs from All's initialiser above, would read the enum's
	/// default value instead, since static initialisers run top to bottom. Every attribute entry in
	/// this class is marked with it.
	/// </summary>
	private const EvidenceConfidence Measured = EvidenceConfidence.Measured;

	/// <summary>
	/// Calls each factory exactly once, in the order written, and collects the results with a
	/// collection expression into a new List. This order is the order callers enumerate in All, so
	/// moving a line here moves that skill in the list. Each factory builds its own position and
	/// attribute objects on every call.
	/// </summary>
	private static List<MatchEngineSkill> BuildAll() =>
		[
			Goals(),
			Creation(),
			Dribbling(),
			AerialDuels(),
			GroundDuels(),
			Pressing(),
			Stamina()
		];

	/// <summary>
	/// Covers only three positions: DM, CM and ST. No CB, FB, WB, W or AM entry exists in this
	/// skill, so those positions have no Goals profile. DM and CM are both read as the CM family
	/// and carry identical lists and grades.
	/// </summary>
	private static MatchEngineSkill Goals()
	{
		// Local const aliases keep each Grade line short. Only the tiers a method uses are
		// declared, so giving a position here a Strong grade would also need an alias for that
		// tier.
		const MatchEngineSkillTier w = MatchEngineSkillTier.Weak;
		// Used only by the ST grade; both CM-family positions are graded Weak.
		const MatchEngineSkillTier m = MatchEngineSkillTier.Moderate;

		// In the ST list Heading holds the top weight of 100 and Finishing only 25, which matches
		// the note. The DM and CM lists put Finishing at 100 and have no Heading entry at all.
		// Every attribute list in this class is written in non-increasing weight order, starts at
		// 100, and uses only multiples of 5. Grade arguments are positional: a tier, then three
		// fractions, then two integers. Positions that share a FittedFamily repeat the same
		// attribute list and the same Grade in every skill here, so editing one entry means
		// copying the change to its sibling.
		return new MatchEngineSkill(
			Key: "Goals",
			DisplayName: "ME Goals",
			Outcome: "Goals per 90",
			Note: "how often he scores, not how well he finishes - Heading outweighs Finishing at every ability level",
			Positions:
			[
				new("DM", FittedFamily: "CM", Attributes:
					[
						new("Finishing", 100, Confidence: Measured),
						new("Consistency", 95, Confidence: Measured),
						new("Stamina", 50, Confidence: Measured),
						new("Flair", 35, Confidence: Measured),
						new("Agility", 25, Confidence: Measured),
						new("Pressure", 15, Confidence: Measured),
						new("Pace", 15, Confidence: Measured),
						new("Dribbling", 10, Confidence: Measured),
						new("Determination", 10, Confidence: Measured)
					], Grade: new(w, 0.160, 0.100, 0.230, 7310, 2228)),

				new("CM", FittedFamily: "CM", Attributes:
					[
						new("Finishing", 100, Confidence: Measured),
						new("Consistency", 95, Confidence: Measured),
						new("Stamina", 50, Confidence: Measured),
						new("Flair", 35, Confidence: Measured),
						new("Agility", 25, Confidence: Measured),
						new("Pressure", 15, Confidence: Measured),
						new("Pace", 15, Confidence: Measured),
						new("Dribbling", 10, Confidence: Measured),
						new("Determination", 10, Confidence: Measured)
					], Grade: new(w, 0.160, 0.100, 0.230, 7310, 2228)),

				new("ST", FittedFamily: "ST", Attributes:
					[
						new("Heading", 100, Confidence: Measured),
						new("Consistency", 65, Confidence: Measured),
						new("Strength", 35, Confidence: Measured),
						new("Dribbling", 30, Confidence: Measured),
						new("Balance", 30, Confidence: Measured),
						new("Decisions", 30, Confidence: Measured),
						new("Agility", 30, Confidence: Measured),
						new("Finishing", 25, Confidence: Measured),
						new("LongShots", 25, Confidence: Measured),
						new("Pace", 25, Confidence: Measured),
						new("Pressure", 20, Confidence: Measured),
						new("JumpingReach", 20, Confidence: Measured),
						new("Determination", 15, Confidence: Measured),
						new("Flair", 15, Confidence: Measured),
						new("Stamina", 15, Confidence: Measured),
						new("OffTheBall", 10, Confidence: Measured),
						new("Acceleration", 5, Confidence: Measured),
						new("Anticipation", 5, Confidence: Measured)
					], Grade: new(m, 0.280, 0.180, 0.350, 4150, 1464))
			]);
	}

	/// <summary>
	/// Unlike Goals, covers all eight position codes used in this class. DM and CM are read as CM,
	/// FB and WB as FB, and AM and W as W, while CB and ST map to themselves. That mapping is the
	/// same in every skill that lists these positions.
	/// </summary>
	private static MatchEngineSkill Creation()
	{
		// All three tiers appear here. Weak is used only for CB, Moderate for W and AM, and Strong
		// for FB, WB, DM, CM and ST.
		const MatchEngineSkillTier w = MatchEngineSkillTier.Weak;
		const MatchEngineSkillTier m = MatchEngineSkillTier.Moderate;
		const MatchEngineSkillTier s = MatchEngineSkillTier.Strong;

		// The FB and WB profiles are the shortest in this skill, with just Crossing at 100 and
		// Consistency at 60. Consistency appears in every list here but leads only for CB. The
		// integer pair in each Grade is set per family and shared by both positions of a family:
		// 6150/1906 for CB, 4662/1601 for FB, 7310/2228 for CM, 5145/1849 for W and 4150/1464 for
		// ST. The CM and ST pairs are the same ones Goals uses.
		return new MatchEngineSkill(
			Key: "Creation",
			DisplayName: "ME Creation",
			Outcome: "Expected assists per 90",
			Note: "chance creation, which unlike chance taking varies genuinely between players",
			Positions:
			[
				new("CB", FittedFamily: "CB", Attributes:
					[
						new("Consistency", 100, Confidence: Measured),
						new("Vision", 60, Confidence: Measured),
						new("Crossing", 55, Confidence: Measured),
						new("Passing", 45, Confidence: Measured),
						new("Technique", 35, Confidence: Measured),
						new("Leadership", 15, Confidence: Measured),
						new("WorkRate", 15, Confidence: Measured),
						new("Positioning", 15, Confidence: Measured),
						new("Decisions", 5, Confidence: Measured),
						new("Teamwork", 5, Confidence: Measured)
					], Grade: new(w, 0.240, 0.200, 0.510, 6150, 1906)),

				new("FB", FittedFamily: "FB", Attributes:
					[
						new("Crossing", 100, Confidence: Measured),
						new("Consistency", 60, Confidence: Measured)
					], Grade: new(s, 0.490, 0.350, 0.380, 4662, 1601)),

				new("WB", FittedFamily: "FB", Attributes:
					[
						new("Crossing", 100, Confidence: Measured),
						new("Consistency", 60, Confidence: Measured)
					], Grade: new(s, 0.490, 0.350, 0.380, 4662, 1601)),

				new("DM", FittedFamily: "CM", Attributes:
					[
						new("Vision", 100, Confidence: Measured),
						new("Consistency", 40, Confidence: Measured),
						new("Crossing", 20, Confidence: Measured),
						new("Stamina", 10, Confidence: Measured),
						new("Technique", 5, Confidence: Measured)
					], Grade: new(s, 0.440, 0.350, 0.630, 7310, 2228)),

				new("CM", FittedFamily: "CM", Attributes:
					[
						new("Vision", 100, Confidence: Measured),
						new("Consistency", 40, Confidence: Measured),
						new("Crossing", 20, Confidence: Measured),
						new("Stamina", 10, Confidence: Measured),
						new("Technique", 5, Confidence: Measured)
					], Grade: new(s, 0.440, 0.350, 0.630, 7310, 2228)),

				new("W", FittedFamily: "W", Attributes:
					[
						new("Vision", 100, Confidence: Measured),
						new("Crossing", 85, Confidence: Measured),
						new("Consistency", 85, Confidence: Measured),
						new("Strength", 25, Confidence: Measured),
						new("WorkRate", 20, Confidence: Measured),
						new("Aggression", 15, Confidence: Measured),
						new("JumpingReach", 15, Confidence: Measured),
						new("Leadership", 15, Confidence: Measured),
						new("NaturalFitness", 10, Confidence: Measured),
						new("ImportantMatches", 10, Confidence: Measured)
					], Grade: new(m, 0.270, 0.240, 0.640, 5145, 1849)),

				new("AM", FittedFamily: "W", Attributes:
					[
						new("Vision", 100, Confidence: Measured),
						new("Crossing", 85, Confidence: Measured),
						new("Consistency", 85, Confidence: Measured),
						new("Strength", 25, Confidence: Measured),
						new("WorkRate", 20, Confidence: Measured),
						new("Aggression", 15, Confidence: Measured),
						new("JumpingReach", 15, Confidence: Measured),
						new("Leadership", 15, Confidence: Measured),
						new("NaturalFitness", 10, Confidence: Measured),
						new("ImportantMatches", 10, Confidence: Measured)
					], Grade: new(m, 0.270, 0.240, 0.640, 5145, 1849)),

				new("ST", FittedFamily: "ST", Attributes:
					[
						new("Vision", 100, Confidence: Measured),
						new("Crossing", 45, Confidence: Measured),
						new("Consistency", 45, Confidence: Measured)
					], Grade: new(s, 0.490, 0.340, 0.370, 4150, 1464))
			]);
	}

	/// <summary>
	/// Dribbles completed per 90 - ball carrying past an opponent. The save has no
	/// progressive-carry count, so this is dribbles.
	/// </summary>
	private static MatchEngineSkill Dribbling()
	{
		// Only Moderate and Strong are needed. The CM-family positions and ST are Strong, and CB,
		// the FB family and the W family are Moderate.
		const MatchEngineSkillTier m = MatchEngineSkillTier.Moderate;
		const MatchEngineSkillTier s = MatchEngineSkillTier.Strong;

		// From this skill through Stamina, the integer pair in each Grade depends only on the
		// fitted family: 3163/1033 for CB, 2699/1006 for FB, 1816/712 for CM, 2409/919 for W and
		// 1722/755 for ST. The pairs are the same in Dribbling, AerialDuels, GroundDuels, Pressing
		// and Stamina wherever that family appears. Comparing an entry against these values
		// catches a Grade pasted under the wrong family. Flair leads the FB, W and ST lists,
		// Acceleration leads the CM family, and Dribbling itself leads only for CB.
		return new MatchEngineSkill(
			Key: "Dribbling",
			DisplayName: "ME Dribbling",
			Outcome: "Dribbles completed per 90",
			Note: "ball carrying past an opponent; the save has no progressive-carry count, so this is dribbles",
			Positions:
			[
				new("CB", FittedFamily: "CB", Attributes:
					[
						new("Dribbling", 100, Confidence: Measured),
						new("Acceleration", 60, Confidence: Measured),
						new("Pace", 15, Confidence: Measured),
						new("Crossing", 10, Confidence: Measured)
					], Grade: new(m, 0.290, 0.150, 0.110, 3163, 1033)),

				new("FB", FittedFamily: "FB", Attributes:
					[
						new("Flair", 100, Confidence: Measured),
						new("Dribbling", 75, Confidence: Measured),
						new("Acceleration", 75, Confidence: Measured),
						new("Pace", 70, Confidence: Measured),
						new("WorkRate", 30, Confidence: Measured),
						new("Balance", 25, Confidence: Measured),
						new("Determination", 20, Confidence: Measured),
						new("Stamina", 5, Confidence: Measured)
					], Grade: new(m, 0.350, 0.300, 0.750, 2699, 1006)),

				new("WB", FittedFamily: "FB", Attributes:
					[
						new("Flair", 100, Confidence: Measured),
						new("Dribbling", 75, Confidence: Measured),
						new("Acceleration", 75, Confidence: Measured),
						new("Pace", 70, Confidence: Measured),
						new("WorkRate", 30, Confidence: Measured),
						new("Balance", 25, Confidence: Measured),
						new("Determination", 20, Confidence: Measured),
						new("Stamina", 5, Confidence: Measured)
					], Grade: new(m, 0.350, 0.300, 0.750, 2699, 1006)),

				new("DM", FittedFamily: "CM", Attributes:
					[
						new("Acceleration", 100, Confidence: Measured),
						new("Flair", 80, Confidence: Measured),
						new("Pace", 65, Confidence: Measured),
						new("Dribbling", 30, Confidence: Measured),
						new("JumpingReach", 10, Confidence: Measured)
					], Grade: new(s, 0.470, 0.280, 0.310, 1816, 712)),

				new("CM", FittedFamily: "CM", Attributes:
					[
						new("Acceleration", 100, Confidence: Measured),
						new("Flair", 80, Confidence: Measured),
						new("Pace", 65, Confidence: Measured),
						new("Dribbling", 30, Confidence: Measured),
						new("JumpingReach", 10, Confidence: Measured)
					], Grade: new(s, 0.470, 0.280, 0.310, 1816, 712)),

				new("W", FittedFamily: "W", Attributes:
					[
						new("Flair", 100, Confidence: Measured),
						new("Acceleration", 85, Confidence: Measured),
						new("Dribbling", 70, Confidence: Measured),
						new("Crossing", 20, Confidence: Measured),
						new("Technique", 20, Confidence: Measured),
						new("WorkRate", 20, Confidence: Measured),
						new("Pace", 15, Confidence: Measured),
						new("Concentration", 10, Confidence: Measured),
						new("ImportantMatches", 10, Confidence: Measured)
					], Grade: new(m, 0.260, 0.230, 0.730, 2409, 919)),

				new("AM", FittedFamily: "W", Attributes:
					[
						new("Flair", 100, Confidence: Measured),
						new("Acceleration", 85, Confidence: Measured),
						new("Dribbling", 70, Confidence: Measured),
						new("Crossing", 20, Confidence: Measured),
						new("Technique", 20, Confidence: Measured),
						new("WorkRate", 20, Confidence: Measured),
						new("Pace", 15, Confidence: Measured),
						new("Concentration", 10, Confidence: Measured),
						new("ImportantMatches", 10, Confidence: Measured)
					], Grade: new(m, 0.260, 0.230, 0.730, 2409, 919)),

				new("ST", FittedFamily: "ST", Attributes:
					[
						new("Flair", 100, Confidence: Measured),
						new("Acceleration", 95, Confidence: Measured),
						new("Dribbling", 55, Confidence: Measured),
						new("Pace", 25, Confidence: Measured),
						new("Agility", 15, Confidence: Measured),
						new("Consistency", 15, Confidence: Measured),
						new("JumpingReach", 10, Confidence: Measured),
						new("Determination", 5, Confidence: Measured),
						new("Temperament", 5, Confidence: Measured)
					], Grade: new(s, 0.490, 0.360, 0.520, 1722, 755))
			]);
	}

	/// <summary>
	/// Lists all eight positions with the usual family mapping. The lists are short, three or four
	/// attributes each, and JumpingReach leads every one at 100, with Heading present in all of
	/// them at between 35 and 75.
	/// </summary>
	private static MatchEngineSkill AerialDuels()
	{
		// Every position in this skill is graded Strong, so this is the only tier alias the method
		// declares.
		const MatchEngineSkillTier s = MatchEngineSkillTier.Strong;

		// The first fraction in these Grade calls rises from 0.570 for CB to 0.800 for ST, yet the
		// tier stays Strong throughout. Tiers in this class are written directly into each Grade,
		// not computed here from the fractions beside them. A change to those numbers therefore
		// does not move an entry to another tier unless the tier argument is edited as well.
		return new MatchEngineSkill(
			Key: "AerialDuels",
			DisplayName: "ME Aerial Duels",
			Outcome: "Share of aerial duels won",
			Note: "the best-measured skill in the set, and the one least related to overall ability",
			Positions:
			[
				new("CB", FittedFamily: "CB", Attributes:
					[
						new("JumpingReach", 100, Confidence: Measured),
						new("Strength", 75, Confidence: Measured),
						new("Heading", 55, Confidence: Measured),
						new("Concentration", 10, Confidence: Measured)
					], Grade: new(s, 0.570, 0.400, 0.360, 3163, 1033)),

				new("FB", FittedFamily: "FB", Attributes:
					[
						new("JumpingReach", 100, Confidence: Measured),
						new("Heading", 40, Confidence: Measured),
						new("Strength", 5, Confidence: Measured)
					], Grade: new(s, 0.700, 0.560, 0.540, 2699, 1006)),

				new("WB", FittedFamily: "FB", Attributes:
					[
						new("JumpingReach", 100, Confidence: Measured),
						new("Heading", 40, Confidence: Measured),
						new("Strength", 5, Confidence: Measured)
					], Grade: new(s, 0.700, 0.560, 0.540, 2699, 1006)),

				new("DM", FittedFamily: "CM", Attributes:
					[
						new("JumpingReach", 100, Confidence: Measured),
						new("Heading", 35, Confidence: Measured),
						new("Temperament", 5, Confidence: Measured)
					], Grade: new(s, 0.650, 0.460, 0.390, 1816, 712)),

				new("CM", FittedFamily: "CM", Attributes:
					[
						new("JumpingReach", 100, Confidence: Measured),
						new("Heading", 35, Confidence: Measured),
						new("Temperament", 5, Confidence: Measured)
					], Grade: new(s, 0.650, 0.460, 0.390, 1816, 712)),

				new("W", FittedFamily: "W", Attributes:
					[
						new("JumpingReach", 100, Confidence: Measured),
						new("Heading", 75, Confidence: Measured),
						new("Strength", 65, Confidence: Measured),
						new("Stamina", 5, Confidence: Measured)
					], Grade: new(s, 0.740, 0.610, 0.600, 2409, 919)),

				new("AM", FittedFamily: "W", Attributes:
					[
						new("JumpingReach", 100, Confidence: Measured),
						new("Heading", 75, Confidence: Measured),
						new("Strength", 65, Confidence: Measured),
						new("Stamina", 5, Confidence: Measured)
					], Grade: new(s, 0.740, 0.610, 0.600, 2409, 919)),

				new("ST", FittedFamily: "ST", Attributes:
					[
						new("JumpingReach", 100, Confidence: Measured),
						new("Heading", 60, Confidence: Measured),
						new("Strength", 45, Confidence: Measured),
						new("Temperament", 10, Confidence: Measured)
					], Grade: new(s, 0.800, 0.730, 0.780, 1722, 755))
			]);
	}

	/// <summary>
	/// Possession won as a share of possession won and lost. Part duelling, part ball security:
	/// the denominator rewards not losing the ball.
	/// </summary>
	private static MatchEngineSkill GroundDuels()
	{
		// All three tiers appear again: Weak only for the CM family, Moderate for the CB, FB and W
		// families, and Strong only for ST.
		const MatchEngineSkillTier w = MatchEngineSkillTier.Weak;
		const MatchEngineSkillTier m = MatchEngineSkillTier.Moderate;
		const MatchEngineSkillTier s = MatchEngineSkillTier.Strong;

		// Vision or Tackling leads every list except ST, where Anticipation and Vision tie at 100,
		// so the top weight of 100 can belong to more than one entry. The CB list is the longest
		// here, with fifteen attributes. The DM and CM lists include Finishing at 20 alongside the
		// defensive attributes. The W-family grade has the highest last fraction in this skill, at
		// 0.810.
		return new MatchEngineSkill(
			Key: "GroundDuels",
			DisplayName: "ME Ground Duels",
			Outcome: "Possession won as a share of possession won and lost",
			Note: "part duelling and part ball security - the denominator rewards not losing the ball",
			Positions:
			[
				new("CB", FittedFamily: "CB", Attributes:
					[
						new("Vision", 100, Confidence: Measured),
						new("Tackling", 95, Confidence: Measured),
						new("Anticipation", 75, Confidence: Measured),
						new("Positioning", 30, Confidence: Measured),
						new("ImportantMatches", 30, Confidence: Measured),
						new("Technique", 25, Confidence: Measured),
						new("Passing", 25, Confidence: Measured),
						new("WorkRate", 25, Confidence: Measured),
						new("Marking", 20, Confidence: Measured),
						new("Agility", 15, Confidence: Measured),
						new("Dribbling", 15, Confidence: Measured),
						new("Consistency", 15, Confidence: Measured),
						new("Pressure", 10, Confidence: Measured),
						new("Leadership", 5, Confidence: Measured),
						new("JumpingReach", 5, Confidence: Measured)
					], Grade: new(m, 0.340, 0.290, 0.720, 3163, 1033)),

				new("FB", FittedFamily: "FB", Attributes:
					[
						new("Tackling", 100, Confidence: Measured),
						new("Vision", 75, Confidence: Measured),
						new("Anticipation", 35, Confidence: Measured),
						new("Passing", 35, Confidence: Measured),
						new("Decisions", 30, Confidence: Measured),
						new("Marking", 20, Confidence: Measured),
						new("Concentration", 20, Confidence: Measured),
						new("Stamina", 15, Confidence: Measured),
						new("Crossing", 5, Confidence: Measured),
						new("Heading", 5, Confidence: Measured),
						new("Temperament", 5, Confidence: Measured)
					], Grade: new(m, 0.380, 0.300, 0.700, 2699, 1006)),

				new("WB", FittedFamily: "FB", Attributes:
					[
						new("Tackling", 100, Confidence: Measured),
						new("Vision", 75, Confidence: Measured),
						new("Anticipation", 35, Confidence: Measured),
						new("Passing", 35, Confidence: Measured),
						new("Decisions", 30, Confidence: Measured),
						new("Marking", 20, Confidence: Measured),
						new("Concentration", 20, Confidence: Measured),
						new("Stamina", 15, Confidence: Measured),
						new("Crossing", 5, Confidence: Measured),
						new("Heading", 5, Confidence: Measured),
						new("Temperament", 5, Confidence: Measured)
					], Grade: new(m, 0.380, 0.300, 0.700, 2699, 1006)),

				new("DM", FittedFamily: "CM", Attributes:
					[
						new("Tackling", 100, Confidence: Measured),
						new("Vision", 65, Confidence: Measured),
						new("Anticipation", 55, Confidence: Measured),
						new("Consistency", 50, Confidence: Measured),
						new("Passing", 35, Confidence: Measured),
						new("Dribbling", 20, Confidence: Measured),
						new("Finishing", 20, Confidence: Measured),
						new("Decisions", 10, Confidence: Measured),
						new("Concentration", 10, Confidence: Measured)
					], Grade: new(w, 0.240, 0.180, 0.730, 1816, 712)),

				new("CM", FittedFamily: "CM", Attributes:
					[
						new("Tackling", 100, Confidence: Measured),
						new("Vision", 65, Confidence: Measured),
						new("Anticipation", 55, Confidence: Measured),
						new("Consistency", 50, Confidence: Measured),
						new("Passing", 35, Confidence: Measured),
						new("Dribbling", 20, Confidence: Measured),
						new("Finishing", 20, Confidence: Measured),
						new("Decisions", 10, Confidence: Measured),
						new("Concentration", 10, Confidence: Measured)
					], Grade: new(w, 0.240, 0.180, 0.730, 1816, 712)),

				new("W", FittedFamily: "W", Attributes:
					[
						new("Vision", 100, Confidence: Measured),
						new("Tackling", 70, Confidence: Measured),
						new("Passing", 45, Confidence: Measured),
						new("Anticipation", 40, Confidence: Measured),
						new("Decisions", 20, Confidence: Measured),
						new("Leadership", 20, Confidence: Measured),
						new("Stamina", 10, Confidence: Measured),
						new("Strength", 5, Confidence: Measured)
					], Grade: new(m, 0.370, 0.340, 0.810, 2409, 919)),

				new("AM", FittedFamily: "W", Attributes:
					[
						new("Vision", 100, Confidence: Measured),
						new("Tackling", 70, Confidence: Measured),
						new("Passing", 45, Confidence: Measured),
						new("Anticipation", 40, Confidence: Measured),
						new("Decisions", 20, Confidence: Measured),
						new("Leadership", 20, Confidence: Measured),
						new("Stamina", 10, Confidence: Measured),
						new("Strength", 5, Confidence: Measured)
					], Grade: new(m, 0.370, 0.340, 0.810, 2409, 919)),

				new("ST", FittedFamily: "ST", Attributes:
					[
						new("Anticipation", 100, Confidence: Measured),
						new("Vision", 100, Confidence: Measured),
						new("Technique", 70, Confidence: Measured),
						new("Positioning", 60, Confidence: Measured),
						new("Crossing", 30, Confidence: Measured),
						new("Stamina", 25, Confidence: Measured),
						new("Decisions", 15, Confidence: Measured),
						new("Teamwork", 15, Confidence: Measured),
						new("Leadership", 15, Confidence: Measured),
						new("LongShots", 10, Confidence: Measured),
						new("Balance", 10, Confidence: Measured),
						new("Consistency", 10, Confidence: Measured),
						new("Pressure", 5, Confidence: Measured)
					], Grade: new(s, 0.430, 0.350, 0.780, 1722, 755))
			]);
	}

	/// <summary>
	/// Pressures per 90 - how much a player presses, not how well.
	/// </summary>
	private static MatchEngineSkill Pressing()
	{
		// Only Weak and Moderate appear. CB is Weak and every other position listed is Moderate,
		// so no Pressing profile is graded Strong.
		const MatchEngineSkillTier w = MatchEngineSkillTier.Weak;
		const MatchEngineSkillTier m = MatchEngineSkillTier.Moderate;

		// Lists seven positions and has no ST entry, so a striker has no Pressing profile in this
		// skill. The CB list opens with a tie at 100 between Dribbling and Teamwork. WorkRate
		// appears in every list, leading only for FB and WB, while Anticipation leads the CM and W
		// families. The W-family list is the longest here, with fifteen attributes.
		return new MatchEngineSkill(
			Key: "Pressing",
			DisplayName: "ME Pressing Effort",
			Outcome: "Pressures attempted per 90",
			Note: "how much he presses, not how well - FM26, which the model was fitted on, does not model per-player pressing success",
			Positions:
			[
				new("CB", FittedFamily: "CB", Attributes:
					[
						new("Dribbling", 100, Confidence: Measured),
						new("Teamwork", 100, Confidence: Measured),
						new("WorkRate", 95, Confidence: Measured),
						new("Technique", 40, Confidence: Measured),
						new("Heading", 40, Confidence: Measured),
						new("Pace", 35, Confidence: Measured),
						new("Anticipation", 35, Confidence: Measured),
						new("ImportantMatches", 35, Confidence: Measured),
						new("Determination", 15, Confidence: Measured),
						new("Aggression", 10, Confidence: Measured),
						new("JumpingReach", 10, Confidence: Measured)
					], Grade: new(w, 0.200, 0.130, 0.250, 3163, 1033)),

				new("FB", FittedFamily: "FB", Attributes:
					[
						new("WorkRate", 100, Confidence: Measured),
						new("Anticipation", 85, Confidence: Measured),
						new("Dribbling", 25, Confidence: Measured),
						new("Technique", 25, Confidence: Measured),
						new("Stamina", 25, Confidence: Measured),
						new("Acceleration", 20, Confidence: Measured),
						new("OffTheBall", 20, Confidence: Measured),
						new("Balance", 15, Confidence: Measured),
						new("Agility", 15, Confidence: Measured),
						new("Determination", 10, Confidence: Measured),
						new("JumpingReach", 5, Confidence: Measured)
					], Grade: new(m, 0.390, 0.350, 0.830, 2699, 1006)),

				new("WB", FittedFamily: "FB", Attributes:
					[
						new("WorkRate", 100, Confidence: Measured),
						new("Anticipation", 85, Confidence: Measured),
						new("Dribbling", 25, Confidence: Measured),
						new("Technique", 25, Confidence: Measured),
						new("Stamina", 25, Confidence: Measured),
						new("Acceleration", 20, Confidence: Measured),
						new("OffTheBall", 20, Confidence: Measured),
						new("Balance", 15, Confidence: Measured),
						new("Agility", 15, Confidence: Measured),
						new("Determination", 10, Confidence: Measured),
						new("JumpingReach", 5, Confidence: Measured)
					], Grade: new(m, 0.390, 0.350, 0.830, 2699, 1006)),

				new("DM", FittedFamily: "CM", Attributes:
					[
						new("Anticipation", 100, Confidence: Measured),
						new("WorkRate", 95, Confidence: Measured),
						new("Technique", 30, Confidence: Measured),
						new("Decisions", 30, Confidence: Measured),
						new("Stamina", 25, Confidence: Measured),
						new("Aggression", 20, Confidence: Measured),
						new("Acceleration", 15, Confidence: Measured),
						new("Concentration", 10, Confidence: Measured),
						new("Crossing", 10, Confidence: Measured),
						new("Positioning", 10, Confidence: Measured),
						new("Balance", 10, Confidence: Measured),
						new("Pace", 10, Confidence: Measured),
						new("ImportantMatches", 10, Confidence: Measured)
					], Grade: new(m, 0.320, 0.260, 0.670, 1816, 712)),

				new("CM", FittedFamily: "CM", Attributes:
					[
						new("Anticipation", 100, Confidence: Measured),
						new("WorkRate", 95, Confidence: Measured),
						new("Technique", 30, Confidence: Measured),
						new("Decisions", 30, Confidence: Measured),
						new("Stamina", 25, Confidence: Measured),
						new("Aggression", 20, Confidence: Measured),
						new("Acceleration", 15, Confidence: Measured),
						new("Concentration", 10, Confidence: Measured),
						new("Crossing", 10, Confidence: Measured),
						new("Positioning", 10, Confidence: Measured),
						new("Balance", 10, Confidence: Measured),
						new("Pace", 10, Confidence: Measured),
						new("ImportantMatches", 10, Confidence: Measured)
					], Grade: new(m, 0.320, 0.260, 0.670, 1816, 712)),

				new("W", FittedFamily: "W", Attributes:
					[
						new("Anticipation", 100, Confidence: Measured),
						new("Teamwork", 55, Confidence: Measured),
						new("WorkRate", 55, Confidence: Measured),
						new("Acceleration", 50, Confidence: Measured),
						new("Technique", 40, Confidence: Measured),
						new("Crossing", 25, Confidence: Measured),
						new("Bravery", 15, Confidence: Measured),
						new("Pace", 15, Confidence: Measured),
						new("ImportantMatches", 15, Confidence: Measured),
						new("NaturalFitness", 15, Confidence: Measured),
						new("Flair", 10, Confidence: Measured),
						new("Leadership", 10, Confidence: Measured),
						new("Finishing", 5, Confidence: Measured),
						new("Determination", 5, Confidence: Measured),
						new("OffTheBall", 5, Confidence: Measured)
					], Grade: new(m, 0.300, 0.250, 0.710, 2409, 919)),

				new("AM", FittedFamily: "W", Attributes:
					[
						new("Anticipation", 100, Confidence: Measured),
						new("Teamwork", 55, Confidence: Measured),
						new("WorkRate", 55, Confidence: Measured),
						new("Acceleration", 50, Confidence: Measured),
						new("Technique", 40, Confidence: Measured),
						new("Crossing", 25, Confidence: Measured),
						new("Bravery", 15, Confidence: Measured),
						new("Pace", 15, Confidence: Measured),
						new("ImportantMatches", 15, Confidence: Measured),
						new("NaturalFitness", 15, Confidence: Measured),
						new("Flair", 10, Confidence: Measured),
						new("Leadership", 10, Confidence: Measured),
						new("Finishing", 5, Confidence: Measured),
						new("Determination", 5, Confidence: Measured),
						new("OffTheBall", 5, Confidence: Measured)
					], Grade: new(m, 0.300, 0.250, 0.710, 2409, 919))
			]);
	}

	/// <summary>
	/// Sprints per kilometre covered - repeated high-intensity running.
	/// </summary>
	private static MatchEngineSkill Stamina()
	{
		// Moderate covers the CB, FB and W families, and Strong is used only for ST.
		const MatchEngineSkillTier m = MatchEngineSkillTier.Moderate;
		const MatchEngineSkillTier s = MatchEngineSkillTier.Strong;

		// Lists seven positions with no DM or CM entry, so the CM family has no Stamina profile.
		// The Stamina attribute appears in every list here. It leads alone only for W and AM, ties
		// with WorkRate at 100 for FB and WB, and sits at 30 for CB and 45 for ST, where WorkRate
		// and Teamwork lead. ST is the only Strong grade and has this skill's highest first
		// fraction, 0.530, against 0.290 to 0.370 elsewhere.
		return new MatchEngineSkill(
			Key: "Stamina",
			DisplayName: "ME Stamina",
			Outcome: "Sprints per kilometre covered",
			Note: "repeated high-intensity running; the most repeatable stat on the panel",
			Positions:
			[
				new("CB", FittedFamily: "CB", Attributes:
					[
						new("Teamwork", 100, Confidence: Measured),
						new("Dribbling", 45, Confidence: Measured),
						new("Stamina", 30, Confidence: Measured),
						new("Positioning", 20, Confidence: Measured),
						new("Acceleration", 15, Confidence: Measured),
						new("NaturalFitness", 15, Confidence: Measured),
						new("Technique", 15, Confidence: Measured),
						new("WorkRate", 15, Confidence: Measured),
						new("Pressure", 15, Confidence: Measured),
						new("Bravery", 10, Confidence: Measured),
						new("Temperament", 10, Confidence: Measured),
						new("Crossing", 5, Confidence: Measured)
					], Grade: new(m, 0.290, 0.190, 0.470, 3163, 1033)),

				new("FB", FittedFamily: "FB", Attributes:
					[
						new("WorkRate", 100, Confidence: Measured),
						new("Stamina", 100, Confidence: Measured),
						new("Technique", 25, Confidence: Measured),
						new("OffTheBall", 20, Confidence: Measured),
						new("Dribbling", 15, Confidence: Measured),
						new("Balance", 15, Confidence: Measured),
						new("Teamwork", 15, Confidence: Measured),
						new("Determination", 10, Confidence: Measured),
						new("Anticipation", 10, Confidence: Measured),
						new("Acceleration", 10, Confidence: Measured),
						new("Pace", 10, Confidence: Measured),
						new("NaturalFitness", 5, Confidence: Measured),
						new("Strength", 5, Confidence: Measured)
					], Grade: new(m, 0.370, 0.350, 0.870, 2699, 1006)),

				new("WB", FittedFamily: "FB", Attributes:
					[
						new("WorkRate", 100, Confidence: Measured),
						new("Stamina", 100, Confidence: Measured),
						new("Technique", 25, Confidence: Measured),
						new("OffTheBall", 20, Confidence: Measured),
						new("Dribbling", 15, Confidence: Measured),
						new("Balance", 15, Confidence: Measured),
						new("Teamwork", 15, Confidence: Measured),
						new("Determination", 10, Confidence: Measured),
						new("Anticipation", 10, Confidence: Measured),
						new("Acceleration", 10, Confidence: Measured),
						new("Pace", 10, Confidence: Measured),
						new("NaturalFitness", 5, Confidence: Measured),
						new("Strength", 5, Confidence: Measured)
					], Grade: new(m, 0.370, 0.350, 0.870, 2699, 1006)),

				new("W", FittedFamily: "W", Attributes:
					[
						new("Stamina", 100, Confidence: Measured),
						new("Teamwork", 65, Confidence: Measured),
						new("WorkRate", 55, Confidence: Measured),
						new("Anticipation", 35, Confidence: Measured),
						new("Pace", 20, Confidence: Measured),
						new("NaturalFitness", 20, Confidence: Measured),
						new("Determination", 20, Confidence: Measured),
						new("Leadership", 15, Confidence: Measured),
						new("Strength", 15, Confidence: Measured),
						new("Aggression", 10, Confidence: Measured),
						new("Balance", 10, Confidence: Measured),
						new("OffTheBall", 5, Confidence: Measured)
					], Grade: new(m, 0.360, 0.340, 0.840, 2409, 919)),

				new("AM", FittedFamily: "W", Attributes:
					[
						new("Stamina", 100, Confidence: Measured),
						new("Teamwork", 65, Confidence: Measured),
						new("WorkRate", 55, Confidence: Measured),
						new("Anticipation", 35, Confidence: Measured),
						new("Pace", 20, Confidence: Measured),
						new("NaturalFitness", 20, Confidence: Measured),
						new("Determination", 20, Confidence: Measured),
						new("Leadership", 15, Confidence: Measured),
						new("Strength", 15, Confidence: Measured),
						new("Aggression", 10, Confidence: Measured),
						new("Balance", 10, Confidence: Measured),
						new("OffTheBall", 5, Confidence: Measured)
					], Grade: new(m, 0.360, 0.340, 0.840, 2409, 919)),

				new("ST", FittedFamily: "ST", Attributes:
					[
						new("WorkRate", 100, Confidence: Measured),
						new("Stamina", 45, Confidence: Measured),
						new("Positioning", 25, Confidence: Measured),
						new("Teamwork", 25, Confidence: Measured),
						new("Aggression", 20, Confidence: Measured),
						new("Bravery", 10, Confidence: Measured),
						new("Consistency", 5, Confidence: Measured)
					], Grade: new(s, 0.530, 0.490, 0.870, 1722, 755))
			]);
	}
}
