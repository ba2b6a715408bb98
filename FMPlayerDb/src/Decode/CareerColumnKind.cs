namespace FMPlayerDb.Decode;

/// <summary>
/// How a layer column stores its values: SQLite's three storage classes the layer carries.
/// </summary>
public enum CareerColumnKind
{
    Integer,
    Real,
    Text,
}
