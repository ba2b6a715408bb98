namespace FMTools.Projection;

/// <summary>
/// Versioned metadata for the rating projection formula. Bump <see cref="Version" />
/// whenever the model changes.
/// </summary>
public static class ProjectionModel {
    /// <summary>
    /// The version stamped on every projection emitted by this build.
    /// </summary>
    public const string Version = "1.1.0-rc3";

    /// <summary>
    /// Id is derived from Version, so bumping the version changes every stamped identifier.
    /// </summary>
    public static string Id => $"projection-{Version}";
}
