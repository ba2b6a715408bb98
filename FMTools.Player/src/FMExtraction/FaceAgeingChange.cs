namespace FMExtraction;

/// <summary>Which way a <see cref="FaceAgeing"/> moves the face.</summary>
public enum FaceAgeingChange
{
    Older,
    Younger,
}
