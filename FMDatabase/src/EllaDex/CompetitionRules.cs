
namespace FMDatabase.EllaDex;

/// <summary>
/// Reads FM's squad rules out of the competition database file data/elladex/comps.dbc. Two record families
/// live there: nation_K_rules_men/women records (one per nation and gender), holding that nation's fixture
/// rules, squad selection rules, maximum-player rules and work-permit rules, and one comp_N record per
/// competition, holding that competition's fixture-rule index, level, squad rules and work-permit rules.
/// The gender of a record comes from the path in its SubF field.
/// </summary>
public static class CompetitionRules
{
    public const string MensGame = "men";
    public const string WomensGame = "women";

    // The record's leading address rides the field list under a tag no real four-character comps.dbc tag
    // can collide with.
    private const string AddressTag = "@adr";

    public static string PathIn(string contentRoot) => Path.Combine(contentRoot, "shared", "data", "elladex", "comps.dbc");

    /// <summary>
    /// Reads the file and attributes each squad selection rule to the nation and gender it is filed
    /// under, and each comp_N record to its competition. <paramref name="isKnownNation"/> reports whether a
    /// nation reference belongs to a known nation; rule records of other nations are skipped. An absent file
    /// yields an empty answer; members that cannot be decoded are listed by name and skipped.
    /// </summary>
    public static CompetitionRuleSet Read(string compsDbcPath, Func<int, bool> isKnownNation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(compsDbcPath);
        ArgumentNullException.ThrowIfNull(isKnownNation);
        if (!File.Exists(compsDbcPath)) return CompetitionRuleSet.Empty;

        var file        = FmfArchive.OpenContainer(compsDbcPath);
        var nations     = new List<NationCompetitionRules>();
        var competitions = new List<CompetitionBinding>();
        var unreadable  = new List<string>();
        foreach (var entry in file.Entries)
        {
            var name = entry.Name;
            var isRulesRecord = name.StartsWith("nation_", StringComparison.Ordinal) && name.Contains("_rules_", StringComparison.Ordinal);
            var isCompRecord = name.StartsWith("comp_", StringComparison.Ordinal);
            if (!isRulesRecord && !isCompRecord) continue;

            TypedValue root;
            // Only these three exception types mark a member unreadable and let the loop continue;
            // any other exception escapes Read.
            try { root = ReadMember(file.Read(entry)); }
            catch (Exception ex) when (ex is TypedValueException or ArgumentOutOfRangeException or IndexOutOfRangeException) { unreadable.Add(name); continue; }

            if (isCompRecord)
            {
                var competition = CompetitionIdOf(root);
                // A comp record without a positive id is dropped without being listed as
                // unreadable.
                if (competition is null) continue;
                var (permitState, permitRules) = ReadPermitRules(root);
                // Comp records pass an empty fixture-rule list, so their squad rules never get a
                // group name.
                competitions.Add(new CompetitionBinding(
                    CompetitionId:        competition.Value,
                    Gender:               GenderOf(root),
                    FixtureRulesIndex:    Index(root.Int("fxri")),
                    Level:                root.Int("levl") is { } level ? (int?)level : null,
                    SquadRules:           ReadSquadRules(root, []),
                    PermitState:          permitState,
                    PermitRules:          permitRules));
                continue;
            }

            var nation = NationOf(root);
            // Only rules records are checked against isKnownNation; comp records are kept whatever
            // nation they belong to.
            if (nation is null || !isKnownNation(nation.Value)) continue;
            var fixtureRules = ReadFixtureRules(root);
            var (blockState, nationPermitRules) = ReadPermitRules(root);
            nations.Add(new NationCompetitionRules(
                NationId:             nation.Value,
                Gender:               GenderOf(root),
                Member:               name,
                FixtureRules:         fixtureRules,
                SquadRules:           ReadSquadRules(root, fixtureRules),
                MaxPlayerRules:       ReadMaxPlayerRules(root),
                PermitState:          blockState,
                PermitRules:          nationPermitRules));
        }
        return new CompetitionRuleSet(nations, competitions, unreadable);
    }

    // A member is a DBC header (version 4 only), four skipped bytes, the record's address as one typed value,
    // a 32-bit field count, then that many fields, each a four-byte tag stored in reverse order followed by
    // its typed value. The address rides the tree as a synthesized "@adr" field beside the file's own tags.
    private static TypedValue ReadMember(byte[] data)
    {
        var bytes = new ReadOnlySpan<byte>(data);
        // Any header other than version 4 is reported like a corrupt member, so Read lists it as
        // unreadable.
        if (DbcFile.ReadHeader(bytes) is not { Version: 4 } header) throw new TypedValueException(0, 0);
        // Skip the four bytes between the header's payload start and the address.
        var offset = header.PayloadOffset + sizeof(int);
        var address = TypedValueReader.Read(bytes, ref offset);
        var count   = BitConverter.ToUInt32(bytes.Slice(offset, 4));
        offset += sizeof(int);
        var fields  = new List<(string Name, TypedValue Value)>((int)count);
        for (uint i = 0; i < count; i++)
        {
            // Tags are stored byte-reversed: stored bytes 'l','r','x','f' give the tag "fxrl".
            Span<char> tag = ['\0', '\0', '\0', '\0'];
            tag[3] = (char)bytes[offset];
            tag[2] = (char)bytes[offset + 1];
            tag[1] = (char)bytes[offset + 2];
            tag[0] = (char)bytes[offset + 3];
            offset += sizeof(int);
            fields.Add((new string(tag), TypedValueReader.Read(bytes, ref offset)));
        }
        // Appended after the file's own fields, so it never changes their order.
        fields.Add((AddressTag, address));
        return new TypedValue.Fields(fields);
    }

    // The digits in a comp_N name are not the id: the first positive of the record's comp reference, its
    // address and the address's nested comp field is taken.
    private static int? CompetitionIdOf(TypedValue root)
    {
        // Order sets priority: the comp reference wins over the address, which wins over the
        // address's comp field. The result is null when none is positive.
        var candidates = new[] { Reference(root, "comp"), (int?)root.Field(AddressTag)?.AsInt, (int?)root.Field(AddressTag)?.Int("comp") };
        return candidates.FirstOrDefault(id => id is > 0);
    }

    /// <summary>
    /// Only forward-slash paths are recognised, case-insensitively. "/women/" never contains
    /// "/men/", so the test order does not matter. A path with neither folder gives a null gender.
    /// </summary>
    private static string? GenderOf(TypedValue root) => root.Text_("SubF") is { } file
        ? file.Contains("/women/", StringComparison.OrdinalIgnoreCase) ? WomensGame : file.Contains("/men/", StringComparison.OrdinalIgnoreCase) ? MensGame : null
        : null;

    private static int? NationOf(TypedValue root)
    {
        // The first reference that is positive and fits in an int wins, in this order.
        foreach (var reference in new long?[] { root.Field(AddressTag)?.AsInt, root.Field(AddressTag)?.Int("Nnat"), root.Field("nati")?.AsInt, root.Field("nati")?.Int("Nnat"), root.Int("Nnat") })
            if (reference is > 0 and <= int.MaxValue) return (int)reference.Value;
        return null;
    }

    private static List<FixtureRuleEntry> ReadFixtureRules(TypedValue root)
    {
        var entries = new List<FixtureRuleEntry>();
        var list    = root.List("fxrl");
        // An entry's position in fxrl is its index, which Walk reproduces when it numbers fxrl
        // elements.
        for (var i = 0; i < list.Count; i++)
            entries.Add(new FixtureRuleEntry(i, list[i].Text_("name"), Index(list[i].Int("hidl")), Index(list[i].Int("lwdl"))));
        return entries;
    }

    private static List<SquadSelectionRule> ReadSquadRules(TypedValue root, IReadOnlyList<FixtureRuleEntry> fixtureRules)
    {
        var rules = new List<SquadSelectionRule>();
        Walk(root, "", null, fixtureRules, rules);
        return rules;
    }

    // sqsr lists may sit at any depth of the record; the walk keeps the enclosing fixture-rule index so a
    // nested rule set can be read against its fixture-rule group.
    private static void Walk(TypedValue node, string path, int? fixtureRuleIndex, IReadOnlyList<FixtureRuleEntry> fixtureRules, List<SquadSelectionRule> into)
    {
        switch (node)
        {
            case TypedValue.Fields fields:
                foreach (var (name, value) in fields.Tagged)
                {
                    // An sqsr list is read as rules and not walked further, so nested sqsr lists
                    // inside it are not collected.
                    if (string.Equals(name, "sqsr", StringComparison.Ordinal))
                    {
                        // A group name is given only when the index falls inside this record's
                        // fixture-rule list.
                        var group = fixtureRuleIndex is { } i && i < fixtureRules.Count ? fixtureRules[i].Name : null;
                        foreach (var element in value.Elements)
                            if (ReadSquadRule(element, path, fixtureRuleIndex, group) is { } rule) into.Add(rule);
                    }
                    else Walk(value, path.Length == 0 ? name : $"{path}/{name}", fixtureRuleIndex, fixtureRules, into);
                }
                break;
            case TypedValue.Items items:
                for (var i = 0; i < items.Values.Count; i++)
                {
                    // Elements of an fxrl list start a new fixture-rule index, so anything under
                    // "fxrl[2]" is read against index 2. Other lists inherit the enclosing index.
                    int? index = path.EndsWith("fxrl", StringComparison.Ordinal) ? i : fixtureRuleIndex;
                    Walk(items.Values[i], $"{path}[{i}]", index, fixtureRules, into);
                }
                break;
        }
    }

    private static SquadSelectionRule? ReadSquadRule(TypedValue item, string path, int? fixtureRuleIndex, string? group)
    {
        // A rule without a non-negative type is skipped.
        if (item.Int("type") is not { } type || type < 0 || type > int.MaxValue) return null;
        var value = item.Field("cash");
        return new SquadSelectionRule(
            Path: path, FixtureRuleIndex: fixtureRuleIndex, RuleGroup: group,
            TypeId: (int)type, CompareType: CompareType(item.Int("cmty")), Value: item.Int("valu"),
            Cash: value?.Int("cash") ?? value?.AsInt, Currency: value?.Int("curr") is { } currency ? (int?)currency : null,
            StartYear: Index(item.Int("styr")), EndYear: Index(item.Int("enyr")), GameType: Index(item.Int("GmTy")),
            SpecifiedTeam: Reference(item, "sptm"),
            RelegatedFrom: Reference(item, "trfr"),
            ExceptRelegatedFrom: Reference(item, "etrf"),
            TeamsBasedInNation: Reference(item, "tbin"),
            Division: Reference(item, "tfrd"));
    }

    private static List<MaxPlayerRule> ReadMaxPlayerRules(TypedValue root)
    {
        var rules = new List<MaxPlayerRule>();
        // Without a trrl block the result is empty.
        foreach (var item in root.Field("trrl")?.List("mxpr") ?? [])
            if (item.Int("type") is { } type)
                rules.Add(new MaxPlayerRule((int)type, Reference(item, "comp"), Reference(item, "team"), SignedByte(item.Int("valu")), Index(item.Int("styr")), Index(item.Int("enyr"))));
        return rules;
    }

    private static (PermitBlockState State, IReadOnlyList<PermitRule> Rules) ReadPermitRules(TypedValue root)
    {
        // Absent means no wkpm block at all. Empty means a block holding none of the five known
        // sub-blocks.
        if (root.Field("wkpm") is not { } permit) return (PermitBlockState.Absent, []);

        string[] names = ["wopm", "wtpm", "ctrn", "appe", "stWP"];
        var rules = new List<PermitRule>();
        foreach (var name in names)
        {
            if (permit.Field(name) is not { } rule) continue;
            var info = rule.Field("info");
            var caps = rule.Field("wpca");
            // A plain-integer info is a squad cap; otherwise its cash and currency are taken. Only
            // stWP is flagged as a warning.
            rules.Add(new PermitRule(
                Tag: name, SchemeId: rule.Int("type") is { } type ? (int?)type : null,
                DecisionDate: Index(rule.Int("decd")),
                ParamInt: info is TypedValue.Integer value ? value.Value : null, ParamCash: info?.Int("cash"),
                ParamCurrency: info?.Int("curr") is { } currency ? (int?)currency : null,
                CostCash: caps?.Int("cash"), IsStaffRule: name == "stWP"));
        }
        return (rules.Count == 0 ? PermitBlockState.Empty : PermitBlockState.Configured, rules);
    }

    // A positive reference stored either as the field's own value or as a nested field of the same tag.
    private static int? Reference(TypedValue item, string tag) => item.Field(tag) is { } value && (value.AsInt ?? value.Int(tag)) is (> 0 and <= int.MaxValue) and var id ? (int)id : null;

    /// <summary>
    /// Collapses the stored comparison to three values: null, -1 or 255 give -1, 0 gives 0, and
    /// anything else gives 1.
    /// </summary>
    private static int CompareType(long? stored) => stored is null or -1 or 255 ? -1 : stored is 0 ? 0 : 1;
    /// <summary>
    /// 255 is the unsigned byte form of -1, so 255 gives -1, 5 gives 5, and a missing value gives
    /// -1.
    /// </summary>
    private static int SignedByte(long? stored) => stored is null or 255 ? -1 : (int)stored.Value;
    /// <summary>
    /// 255 and negatives mean unset, so 3 gives 3, while 255 and -1 both give null.
    /// </summary>
    private static int? Index(long? stored) => stored is >= 0 and <= int.MaxValue and not 255 ? (int)stored!.Value : null;
}
