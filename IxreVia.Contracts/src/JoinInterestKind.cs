namespace IxreVia.Contracts;

/// <summary>Why the club wants a player who is not yet here.</summary>
public enum JoinInterestKind
{
    /// <summary>
    /// Transfer is 0 and the enum's default, and declaration order fixes each value.
    /// </summary>
    Transfer,
    Loan,
    Either,
}
