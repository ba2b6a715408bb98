using FMReader.Models;

namespace FMTools.Player;

/// <summary>
/// One drop of a Live static onto a player: who it was dropped onto, and the appearance it
/// carries. The static itself is user-supplied and never inspected — these records say what it
/// was <em>applied to</em>, not what's in it.
/// </summary>
/// <param name="Uid">The target's UID, as found.</param>
/// <param name="Name">The target's name, used for matching when the date of birth can't be.</param>
/// <param name="BirthYear">
/// The year part of the target's date of birth at the time of the drop, or 0 if unknown. With
/// <paramref name="BirthDayOfYear"/> this separates two characters who share a name.
/// </param>
/// <param name="BirthDayOfYear">The day part, in <see cref="DateOnly.DayOfYear"/> terms.</param>
/// <param name="Legend"><see cref="LocalFaceAppearance.Summary"/> of what was dropped.</param>
/// <param name="AppliedUtc">When it was dropped.</param>
public sealed record LegendBuild(
    uint Uid,
    string Name,
    int BirthYear,
    int BirthDayOfYear,
    string Legend,
    DateTime AppliedUtc)
{
    /// <summary>
    /// Whether this build is of <paramref name="player"/>. A different UID is always a different
    /// player; with the same UID, the date of birth decides where both sides know it, and the
    /// name otherwise.
    /// </summary>
    public bool IsOf(FoundPlayer player)
    {
        ArgumentNullException.ThrowIfNull(player);

        // A UniqueId that doesn't parse as a number never matches, so such a player has no builds.
        if (!uint.TryParse(player.UniqueId, out var uid) || uid != Uid)
            return false;

        // Date of birth decides only when the build recorded both parts as non-zero and the player
        // has one. Otherwise the name decides.
        if (BirthYear > 0 && BirthDayOfYear > 0 && player.DateOfBirth is { } birth)
            return birth.Year == BirthYear && birth.DayOfYear == BirthDayOfYear;

        // A blank build name never matches, not even a blank player name. A build with neither
        // date nor name matches nobody.
        return Name.Trim().Length > 0 && string.Equals(Name.Trim(), player.Name?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The single most recent build of <paramref name="player"/>, or null.</summary>
    /// <remarks>
    /// On a tie the <em>first</em> of <paramref name="builds"/> wins.
    /// </remarks>
    public static LegendBuild? Latest(IEnumerable<LegendBuild> builds, FoundPlayer player)
    {
        ArgumentNullException.ThrowIfNull(builds);
        ArgumentNullException.ThrowIfNull(player);

        LegendBuild? latest = null;

        foreach (var build in builds)
            if (build.IsOf(player) && (latest is null || build.AppliedUtc > latest.AppliedUtc))
                latest = build;

        return latest;
    }
}
