using IxreVia.Contracts;
using IxreVia.Contracts.Squad;

namespace IxreVia.ViewModels.Squad;

/// <summary>One player as the planner sees them: the squad membership, the player row and the scores
/// for both perspectives, so the toggle can switch lenses without refetching.</summary>
public sealed record SquadPlannerPlayer(SquadMemberDto Member, PlayerRow Row, SquadPlayerScoresDto Scores)
{
    /// <summary>The Member squad marking a player the user has shortlisted.</summary>
    public const string ShortlistSquad = "Shortlist";

    /// <summary>This player only exists in the club's Shortlist folder (no membership of any other squad).</summary>
    public bool OnlyInShortlistFolder { get; init; }

    public long UniqueId => Row.UniqueId;
    public string Name => Row.Name;

    /// <summary>The full name, as the save gives it.</summary>
    public string FullName => Row.Name;

    /// <summary>How the player is usually called: the save's common name (a nickname), else surname, else
    /// the full name without its first word.</summary>
    public string ShortName
    {
        get
        {
            // Empty strings count as missing, so an empty common name falls through to the
            // surname.
            if (Row.CommonName is { Length: > 0 } common) return common;
            if (Row.Surname is { Length: > 0 } surname) return surname;
            // Only the first word is dropped: "Ann Marie Lee" gives "Marie Lee". A name with no
            // space, or one starting with a space, is returned whole.
            var space = Name.IndexOf(' ', StringComparison.Ordinal);
            return space > 0 ? Name[(space + 1)..] : Name;
        }
    }
    public int Age => Row.Age;
    public string Squad => Member.Squad;

    /// <summary>U21/U18: on the club's own youth roster.</summary>
    public bool IsYouthSquad => Squad is "U21" or "U18";
    public bool IsFirstTeam => Squad == "First Team";
    public bool IsOnLoan => Squad == "On loan";
    /// <summary>
    /// Member.LoanClub serves two squads: the loan club when On loan, the origin club when
    /// Incoming. Any other squad yields null.
    /// </summary>
    public string? LoanClub => IsOnLoan ? Member.LoanClub : null;
    public bool IsIncoming => Squad == "Incoming";
    /// <summary>The agreed start date of an Incoming deal, when it has one.</summary>
    public DateOnly? JoiningOn => IsIncoming ? Member.JoiningOn : null;
    /// <summary>The club an Incoming deal is coming from, when it has one.</summary>
    public string? JoiningFrom => IsIncoming ? Member.LoanClub : null;
    /// <summary>The pre-signing line for an Incoming player: the agreed date and, when known, the origin
    /// club. Without an agreed date there is no line.</summary>
    public string? IncomingText
    {
        get
        {
            if (JoiningOn is not { } on) return null;
            // The month abbreviation and the digits follow the current culture.
            var when = "Agreed to join: arrives " + on.ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
            var from = JoiningFrom;
            // An empty origin club counts as unknown, so no dangling " from " is appended.
            return when + (from is { Length: > 0 } ? " from " + from : string.Empty);
        }
    }
    /// <summary>Who the player could be loaned out to, from the save's "players available for loan" list
    /// (free text, may be "Nobody").</summary>
    public string? AvailableFor => Member.AvailableFor;
    public bool IsShortlisted => Squad == ShortlistSquad;

    /// <summary>Not one of the club's players: a candidate from outside the squad.</summary>
    public bool IsNonSquadCandidate => IsShortlisted;

    /// <summary>The player's ability under the future perspective.</summary>
    public int ProjectedAbility => Scores.Future.CurrentAbility;

    /// <summary>The scores for one perspective button: this season's, or, during projection, the one
    /// projected to season's end.</summary>
    public SquadPerspectiveScoresDto Perspective(bool isFuture) => isFuture ? Scores.Future : Scores.Now;

    /// <summary>A favourite shown before the squad snapshot has loaded: a placeholder Shortlist member
    /// built from the player row, with the given scores.</summary>
    public static SquadPlannerPlayer FromShortlist(PlayerRow row, SquadPlayerScoresDto scores)
    {
        // Squad is set to Shortlist so IsShortlisted holds. OnlyInShortlistFolder stays false
        // unless set through init. A missing position summary becomes empty.
        var member = new SquadMemberDto(row.UniqueId, row.Name, row.Age, row.PositionSummary ?? string.Empty,
            null, null, row.CurrentAbility, row.PotentialAbility, ShortlistSquad, null, null, null);
        return new SquadPlannerPlayer(member, row, scores);
    }
}
