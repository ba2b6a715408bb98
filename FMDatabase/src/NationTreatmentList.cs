namespace FMDatabase;

/// <summary>
/// The two nation treatment lists a person can carry.
/// </summary>
public enum NationTreatmentList
{
    /// <summary>
    /// Nationality exclusion list - the listed nations are not treated as that nation.
    /// </summary>
    Nefr = 0,

    /// <summary>
    /// National identity list - the listed nations are treated as that nation.
    /// </summary>
    Nnfr = 1
}
