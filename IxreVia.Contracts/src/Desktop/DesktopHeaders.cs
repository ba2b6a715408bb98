namespace IxreVia.Contracts.Desktop;

/// <summary>Desktop-specific headers and values.</summary>
public static class DesktopHeaders
{
    /// <summary>Semantic installer version, supplied only by the native client.</summary>
    public const string AppVersion = "X-IxreVia-Version";

    /// <summary>
    /// This sits beside AppVersion as the error code tied to the native client's version.
    /// </summary>
    public const string UpdateRequiredCode = "update_required";

    /// <summary>Identifies which native client sent the request.</summary>
    public const string AppName = "X-IxreVia-App";

    /// <summary>
    /// These are the expected values of the AppName header, compared as exact strings.
    /// </summary>
    public const string DesktopApp = "desktop";
    public const string FacesApp = "faces";
}

/// <summary>Face job state vocabulary shared across .NET projects.</summary>
public static class FaceJobStates
{
    /// <summary>
    /// These strings are separate from the FaceJobStatus enum. There are four here against its
    /// seven members, so no one-to-one mapping holds.
    /// </summary>
    public const string Queued = "queued";
    public const string Drawing = "drawing";
    public const string Done = "done";
    public const string Failed = "failed";
}

/// <summary>Face purposes.</summary>
public static class FacePurposes
{
    public const string Intake = "intake";
    public const string Any = "any";
}
