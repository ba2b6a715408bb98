using System.Globalization;

namespace IxreVia.Contracts.Staff;

/// <summary>
/// One column on the staff results screen.
/// </summary>
/// <param name="Property">The property on StaffRow it reads.</param>
/// <param name="Header">The short heading, matching FM's own word for it.</param>
public sealed record StaffColumn(
    string Property,
    string Header,
    StaffColumnGroup Group,
    StaffColumnFormat Format,
    string Width,
    bool DefaultVisible = false,
    bool Hidden = false,
    string? Description = null,
    double RangeMin = 1,
    double RangeMax = 20)
{
    /// <summary>
    /// Whether the column sorts and filters as a number.
    /// </summary>
    public bool IsNumeric => Format is not (StaffColumnFormat.Text or StaffColumnFormat.Date);

    /// <summary>
    /// The full name of the column, for the picker and any page title.
    /// </summary>
    public string Label => Property switch
    {
        "JobRoleCa" => "Role CA in his job",
        "JobRoleRank" => "Role CA rank in the save",
        "BestRoleCa" => "Role CA in his best role",
        "BestRole" => "Best role",
        "Headroom" => "Room to grow (PA minus CA)",
        "ProjectedCa" => "CA in 3 seasons",
        "ProjectedRoleCa" => "Role CA in 3 seasons",
        "PreferredJob" => "Wants (job)",
        "CoachingSpecialism" => "Coaching specialism",
        _ => StaffRoles.All.FirstOrDefault(r => r.Column == Property) is { } role
            ? $"Role CA as {role.Label}"
            : Format == StaffColumnFormat.Stars
                ? (Description?.Split(',')[0] ?? Header)
                : (Description ?? Header),
    };

    /// <summary>
    /// Whether this column is shown when cheats are off: it is not hidden, and it is not one of the
    /// staff properties the non-cheat mode keeps out of the table.
    /// </summary>
    public bool IsShownInNonCheat => !Hidden && !NonCheat.HiddenStaffProperties.Contains(Property);

    /// <summary>
    /// Whether this column holds a Role CA figure: an integer column in the roles group, other than
    /// JobRoleRank, which is a placing rather than a CA.
    /// </summary>
    public bool IsRoleCa => Group == StaffColumnGroup.Roles
                            && Format == StaffColumnFormat.Integer
                            && Property != "JobRoleRank";

    /// <summary>
    /// The table text for one row, in the mode in force.
    ///
    /// Outside cheat mode attributes, the role columns and the rank are shown as figures;
    /// everything else is shown as it is in cheat mode.
    /// </summary>
    public string Display(StaffRow row, FigureFormat figures)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(figures);

        // Cheat mode applies no mask and shows the value exactly as the plain overload does.
        if (!figures.IsNonCheat)
        {
            return Display(row);
        }

        // A property with no reader on StaffRow gives null here; null falls to the last arm and
        // ends up as empty text.
        object? raw = StaffColumns.Value(row, Property);

        // Each arm needs the exact boxed type, so an attribute read as an int or a rank read as a
        // long misses its arm and is shown unmasked. JobRoleRank never reaches the Role CA arm
        // because IsRoleCa leaves it out.
        return raw switch
        {
            double att when Format == StaffColumnFormat.Attribute => figures.StaffAttribute(att),
            int ca when IsRoleCa => figures.RoleCa(ca),
            int rank when Property == "JobRoleRank" => figures.StaffRank(rank),
            _ => Display(row),
        };
    }

    /// <summary>
    /// The table text for one row, with every value shown as it is.
    /// </summary>
    public string Display(StaffRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        object? raw = StaffColumns.Value(row, Property);

        // Formatting uses the current culture, so separators follow the user's settings. A wage of
        // 12500 shows as £12,500 in an English culture, and a star value of 3.5 shows as 3.5 or
        // 3,5. Money is matched as both long and int, so either type read off the row gets the
        // pound sign.
        return raw switch
        {
            // FM's own blank: a date with nothing in it is stored as 1900-01-01, so it shows empty.
            string s when Format == StaffColumnFormat.Date && s.StartsWith("1900-", StringComparison.Ordinal) => "",

            // One decimal place, as FM shows an attribute on the profile.
            double d when Format == StaffColumnFormat.Attribute => d.ToString("0.0"),
            double d when Format == StaffColumnFormat.Stars => d.ToString("0.0"),

            long l when Format == StaffColumnFormat.Money => $"£{l:N0}",
            int i when Format == StaffColumnFormat.Money => $"£{i:N0}",

            _ => Convert.ToString(raw, CultureInfo.CurrentCulture) ?? "",
        };
    }
}
