namespace FMTools.Projection;

/// <summary>
/// Thrown when a player cannot be projected because a required model is
/// unavailable.
/// </summary>
public sealed class ProjectionUnavailableException : Exception
{
    /// <summary>
    /// Pass the underlying failure as inner so the original cause stays attached to this exception.
    /// </summary>
    public ProjectionUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
