using System.Collections.Generic;

namespace IxreVia.ViewModels.Staff;

/// <summary>
/// One labelled cluster of attributes — the unit of information design throughout the
/// app. An attribute block is never a flat list: attributes are grouped so related ones
/// sit together. A hidden group can be folded into a disclosure.
/// </summary>
public sealed record StaffAttributeGroup(
    string Title,
    IReadOnlyList<StaffAttribute> Items,
    bool Hidden = false);
