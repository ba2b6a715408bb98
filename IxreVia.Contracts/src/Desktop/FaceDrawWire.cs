using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace IxreVia.Contracts.Desktop;

/// <summary>
/// One face's normalised appearance codes, keyed by Uid. Holder is omitted
/// from the JSON when zero.
/// </summary>
public sealed record FaceAppearanceWire(string Uid, int Age, int EthnicityCode,
    int SkinTone, int HairColourCode, int HairLengthCode, int FacialHairLength,
    int FacialHairColourCode, int EyeColourCode, int BodyTypeCode, bool Female,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int Holder = 0);

/// <summary>
/// Draw request: one save's faces, keyed by their UIDs, with the season and
/// purpose. Up to 30 faces.
/// </summary>
public sealed record FaceDrawRequest(string CareerKey, int Season,
    string Purpose, IReadOnlyList<FaceAppearanceWire> Faces)
{
    /// <summary>
    /// The record does not check this cap, so callers must keep Faces at or below 30; a larger set
    /// goes through FaceJobRequest. The response may hold fewer items than were requested.
    /// </summary>
    public const int MaxFaces = 30;
}

/// <summary>
/// Draw response: the model id and one image per requested face that
/// produced one, keyed by its UID.
/// </summary>
public sealed record FaceDrawResponse(string ModelId,
    IReadOnlyList<FaceDrawItem> Faces);

/// <summary>One rendered face: the UID and its image bytes.</summary>
public sealed record FaceDrawItem(string Uid, byte[] Image);

/// <summary>
/// Job request: one save's faces for the asynchronous path, keyed by their
/// UIDs as in FaceDrawRequest. Up to 1,000 faces per request; Purpose
/// defaults to "any".
/// </summary>
public sealed record FaceJobRequest(string CareerKey, int Season,
    IReadOnlyList<FaceAppearanceWire> Faces, string Purpose = "any")
{
    /// <summary>
    /// The record does not check this cap, so callers must keep Faces at or below 1,000. At
    /// BundleSize 100, a full 1,000-face job fills 10 bundles.
    /// </summary>
    public const int MaxFaces = 1000;

    /// <summary>Faces per server bundle.</summary>
    public const int BundleSize = 100;
}

/// <summary>The server's acknowledgement of a job: its id and the number of faces queued.</summary>
public sealed record FaceJobAccepted(Guid JobId, int Queued);
