using System.Diagnostics.CodeAnalysis;

namespace FMDatabase.Save;

/// <summary>One editable manager attribute: its group, label and offset.</summary>
public sealed record ManagerAttribute(string Group, string Label, int Offset);

/// <summary>A manager profile as read from a save.</summary>
public sealed record SaveManagerProfile(
    string SavePath, DateTime SourceWrittenUtc, long SourceLength,
    string Name, string Club, DateOnly GameDate,
    long StaffBlockOffset, long PersonalityOffset,
    ushort HomeReputation, ushort CurrentReputation, ushort WorldReputation,
    int CurrentAbility,
    byte[] Attributes, byte[] Personality);

/// <summary>
/// Patch report for writing a manager profile.
/// </summary>
public sealed record ManagerProfileWritten(string OutputPath, int BytesChanged, string? BackupPath = null);

/// <summary>
/// Pending edits to a manager profile.
/// </summary>
public sealed class ManagerProfileDraft
{
    public const int MaxReputation = 10000;
    private const int GoalkeepingOffset = 4;
    private const int HandlingOffset = 18;
    private const int DistributionOffset = 19;
    private const int ControversyIndex = 7;

    private readonly byte[] _attributes;
    private readonly byte[] _personality;

    public ManagerProfileDraft(SaveManagerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        Profile = profile;
        // Cloned so edits never alter the profile's arrays, which Reset, Store and Edits use as
        // the baseline.
        _attributes = (byte[])profile.Attributes.Clone();
        _personality = (byte[])profile.Personality.Clone();
        HomeReputation = profile.HomeReputation;
        CurrentReputation = profile.CurrentReputation;
        WorldReputation = profile.WorldReputation;
    }
    public SaveManagerProfile Profile { get; }

    public int HomeReputation { get; set; }
    public int CurrentReputation { get; set; }
    public int WorldReputation { get; set; }

    /// <summary>The stored value as the manager sees it: 1-20, not 5-100.</summary>
    public int Attribute(int offset) => Display(_attributes[Index(offset)], offset);

    /// <summary>The finer-grained stored value on the 0.2-20 scale, for readout.</summary>
    public double PreciseAttribute(int offset)
    {
        var raw = _attributes[Index(offset)];
        return SaveStaffReader.IsFineScale(offset) ? raw / 5.0 : raw;
    }

    /// Sets the shown 1-20 value; goalkeeping also sets handling and distribution.
    public void SetAttribute(int offset, int display)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(display, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(display, 20);
        Store(offset, display);

        // Handling and distribution follow goalkeeping, each through Store so an unchanged shown
        // value keeps its raw byte.
        if (offset == GoalkeepingOffset)
        {
            Store(HandlingOffset, display);
            Store(DistributionOffset, display);
        }
    }

    /// <summary>The internal 1-20 behaviour value, which no weight represents.</summary>
    public int Trait(int index) => _personality[index];

    public void SetTrait(int index, int value)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 20);
        _personality[index] = (byte)value;
    }

    /// Every personality trait to 20, except Controversy, which goes to 1.
    public void SetModelCitizen()
    {
        for (var i = 0; i < _personality.Length; i++)
            _personality[i] = i == ControversyIndex ? (byte)1 : (byte)20;
    }

    /// Every editable attribute to 20, the model-citizen personality and all
    /// three reputations at their maximum.
    public void MaxEverything()
    {
        // Goes through SetAttribute, so goalkeeping still carries handling and distribution with
        // it.
        foreach (ManagerAttribute a in ManagerProfiles.Editable)
            SetAttribute(a.Offset, 20);

        SetModelCitizen();
        HomeReputation = CurrentReputation = WorldReputation = MaxReputation;
    }

    /// Back to what the file holds, for the form's reset action.
    public void Reset()
    {
        Profile.Attributes.CopyTo(_attributes, 0);
        Profile.Personality.CopyTo(_personality, 0);
        HomeReputation = Profile.HomeReputation;
        CurrentReputation = Profile.CurrentReputation;
        WorldReputation = Profile.WorldReputation;
    }

    /// Whether Save would change anything, for not running on a clean pane.
    public bool HasChanges => Edits().Count > 0;

    /// These edits carried onto a fresh read of the profile: only values that
    /// differ from the original read replace the fresh ones.
    public ManagerProfileDraft RebaseOnto(SaveManagerProfile fresh)
    {
        ArgumentNullException.ThrowIfNull(fresh);
        var rebased = new ManagerProfileDraft(fresh);
        // Compared against this draft's own first read, so a value left at or set back to that
        // read gives way to the fresh file's value. The loop stops at the shorter array.
        for (var i = 0; i < _attributes.Length && i < rebased._attributes.Length; i++)
            if (_attributes[i] != Profile.Attributes[i])
                rebased._attributes[i] = _attributes[i];
        for (var i = 0; i < _personality.Length && i < rebased._personality.Length; i++)
            if (_personality[i] != Profile.Personality[i])
                rebased._personality[i] = _personality[i];
        if (HomeReputation != Profile.HomeReputation)
            rebased.HomeReputation = HomeReputation;
        if (CurrentReputation != Profile.CurrentReputation)
            rebased.CurrentReputation = CurrentReputation;
        if (WorldReputation != Profile.WorldReputation)
            rebased.WorldReputation = WorldReputation;
        return rebased;
    }

    /// The pane's current state as a fresh copy, so a request carries its own.
    public ManagerProfileDraft Copy() => RebaseOnto(Profile);

    public IReadOnlyList<SaveByteEdit> Edits()
    {
        var edits = new List<SaveByteEdit>();
        SaveManagerProfile p = Profile;

        // One edit per differing byte: a reputation moving from 9000 to 10000 changes both of its
        // bytes and yields two edits.
        void Diff(long at, ReadOnlySpan<byte> before, ReadOnlySpan<byte> after, string what)
        {
            for (var i = 0; i < before.Length; i++)
                if (before[i] != after[i])
                    edits.Add(new SaveByteEdit(at + i, [after[i]], what));
        }

        Diff(p.StaffBlockOffset,
            Reputations(p.HomeReputation, p.CurrentReputation, p.WorldReputation),
            Reputations(Checked(HomeReputation), Checked(CurrentReputation), Checked(WorldReputation)),
            "manager reputation");
        Diff(p.StaffBlockOffset + 20, p.Attributes, _attributes, "manager attribute");
        Diff(p.PersonalityOffset, p.Personality, _personality, "manager personality");
        return edits;
    }

    /// <summary>
    /// Attribute offsets sit 23 bytes into the attribute block, which itself starts 20 bytes into
    /// the staff block. Offset 4 (goalkeeping) is index 27, at StaffBlockOffset + 47 in the file.
    /// </summary>
    private static int Index(int offset) => offset + 23;

    /// Reported back in the same 1-20 the game displays.
    private static int Display(byte raw, int offset) =>
        SaveStaffReader.IsFineScale(offset)
            ? Math.Clamp((int)Math.Round(raw / 5.0), 1, 20)
            : raw;

    /// Re-scaled only when the shown value changed: a fine value that is still the
    /// same whole number keeps its exact raw byte rather than a rounded one.
    private void Store(int offset, int display)
    {
        // Compares with the byte as first read, not the current draft. A raw 63 shows as 13, so
        // setting 13 restores 63 while setting 14 writes 70.
        var raw = Profile.Attributes[Index(offset)];
        _attributes[Index(offset)] = display == Display(raw, offset)
            ? raw
            : (byte)(SaveStaffReader.IsFineScale(offset) ? display * 5 : display);
    }

    /// <summary>
    /// The reputation setters accept any int and the range is enforced only here, so Edits and
    /// HasChanges throw for values outside 0 to 10000.
    /// </summary>
    private static ushort Checked(int reputation)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(reputation);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(reputation, MaxReputation);
        return (ushort)reputation;
    }

    /// <summary>
    /// Each reputation is a little-endian 16-bit value, in six bytes from StaffBlockOffset. 10000
    /// is 0x2710, written as 0x10 then 0x27.
    /// </summary>
    private static byte[] Reputations(ushort home, ushort current, ushort world) =>
        [(byte)home, (byte)(home >> 8), (byte)current, (byte)(current >> 8), (byte)world, (byte)(world >> 8)];
}
