namespace IxreVia.Contracts.Faces;

/// <summary>
/// The kind of face generation requested.
/// </summary>
public enum FaceJobKind
{
    /// <summary>Generate an entirely new face.</summary>
    New = 1,

    /// <summary>Generate an age or progression projection.</summary>
    Ageing = 2,
}

/// <summary>The lifecycle state of a server-side face job.</summary>
public enum FaceJobStatus
{
    /// <summary>
    /// The values are explicit. Renumbering or reordering changes the meaning of any stored numeric
    /// status.
    /// </summary>
    Queued = 0,
    Generating = 1,
    Ready = 2,
    Delivered = 3,
    Installed = 4,
    Failed = 5,
    Cancelled = 6,
}
