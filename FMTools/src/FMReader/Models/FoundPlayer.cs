using FMTools.Models.Attributes;

namespace FMReader.Models;

/// <summary>
/// One player as read from a save or rebuilt from a database row. Text figures (height, wage,
/// values, feet) are kept as displayed; the hidden attributes are also carried one by one.
/// </summary>
public class FoundPlayer {
    public string UniqueId { get; set; } = "";
    /// <summary>Which holder of this uid he is in the career (0 for the first).</summary>
    public int HolderOrdinal { get; set; }
    public string Name { get; set; } = "";
    public int Age { get; set; }
    public DateOnly? DateOfBirth { get; set; }
    /// <summary>The displayed position text, e.g. "D (C), DM".</summary>
    public string Position { get; set; } = "";
    public PositionRatings Positions { get; set; } = new();
    public PlayerAttributes Attributes { get; set; } = new();
    /// <summary>The displayed height, e.g. "183 cm".</summary>
    public string Height { get; set; } = "";
    public Gender Gender { get; set; }
    public Appearance? Appearance { get; set; }

    public string Nation { get; set; } = "";
    public int NationId { get; set; }
    public string NationName { get; set; } = "";
    public string Club { get; set; } = "";
    public long ClubId { get; set; }
    public string ClubName { get; set; } = "";

    public int CurrentAbility { get; set; }
    public int PotentialAbility { get; set; }
    public AbilityRange? PotentialAbilityRange { get; set; }
    public double CurrentAbilityStars { get; set; }
    public double PotentialAbilityStars { get; set; }
    public int CurrentReputation { get; set; }
    public int HomeReputation { get; set; }
    public int WorldReputation { get; set; }

    public string Wage { get; set; } = "";
    public string TransferValue { get; set; } = "";
    public string AskingPrice { get; set; } = "";
    public int? MinimumFeeReleaseClauseGbp { get; set; }
    /// <summary>Foot strength as displayed (1..20 as text).</summary>
    public string LeftFoot { get; set; } = "";
    public string RightFoot { get; set; } = "";

    public int Consistency { get; set; }
    public int InjuryProneness { get; set; }
    public int ImportantMatches { get; set; }
    public int Professionalism { get; set; }
    public int Ambition { get; set; }
    public int Adaptability { get; set; }
    public int Loyalty { get; set; }
    public int Pressure { get; set; }
    public int Sportsmanship { get; set; }
    public int Temperament { get; set; }
    public int Leadership { get; set; }
    public int Controversy { get; set; }
    public int Dirtiness { get; set; }
    public int Versatility { get; set; }

    public List<string> Traits { get; set; } = [];
    /// <summary>The personality label, when the source names one.</summary>
    public string? Personality { get; set; }

    /// <summary>A member-wise copy: the packs, ratings and appearance are shared with this one.</summary>
    public FoundPlayer ShallowCopy() => (FoundPlayer)MemberwiseClone();

    /// <summary>A shallow copy of this player at another age.</summary>
    public FoundPlayer AtAge(int age) {
        var copy = ShallowCopy();
        copy.Age = age;
        return copy;
    }
}
