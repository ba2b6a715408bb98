namespace IxreVia.Contracts.Staff;

public enum StaffColumnFormat
{
    /// <summary>
    /// Text is 0 and the default format, and later members are numbered by order.
    /// </summary>
    Text,
    Integer,
    Attribute,
    Money,
    Date,
    Stars,

    /// <summary>A morale reading on its 1-5 scale.</summary>
    Morale,
}
