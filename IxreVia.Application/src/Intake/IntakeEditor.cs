using IxreVia.Contracts.Errors;
using IxreVia.Contracts.Import;
using IxreVia.Contracts.Instructions;
using IxreVia.Contracts.Intake;
using FMDatabase;
using FMDatabase.Save;
using FMTools.Builder;
using FMTools.Projection;

namespace IxreVia.Application.Intake;

/// <summary>
/// Turns a working attribute block into what a finished player needs: a current
/// ability that pays for his attributes, a second roll of everything a newly
/// interviewed player would roll, or a trip through FMTools.Builder that
/// produces them. All pure logic — nothing connects and nothing writes.
/// </summary>
public static class IntakeEditor
{
    /// <summary>The age every intake prospect is built at.</summary>
    public const int IntakeAge = 15;

    /// <summary>The highest rating an attribute or a position can have.</summary>
    public const int Natural = 20;

    /// <summary>What a position the player cannot play is rated.</summary>
    public const int Unfamiliar = 1;

    /// <summary>The role score aimed at when none is asked for.</summary>
    public const int DefaultRoleScore = 85;

    /// <summary>
    /// Starts an edit from the candidate as the intake rolled him: his
    /// attributes, both abilities, his position ratings, his personality and
    /// his nation, with no choice made yet.
    /// </summary>
    public static IntakeEditDto Baseline(IntakeCandidateDto candidate)
    {
        // This is always 54 entries: a longer list is cut and a shorter one is padded with zeros.
        // A zero is an attribute that Coach and MergeAttributes never raise or overwrite.
        var attributes = new int[YouthIntakePool.AttributeCount];
        for (var index = 0; index < attributes.Length && index < candidate.Attributes.Count; index++)
        {
            attributes[index] = candidate.Attributes[index];
        }

        // Position ratings are kept only when the block holds at least fifteen entries, the length
        // MergePositions and Rating work with. A shorter block becomes null rather than a partial
        // copy. A missing Uid is written as 0.
        return new(candidate.Uid ?? 0, candidate.Slot, candidate.Name, candidate.BirthYear, candidate.BirthDayOfYear, candidate.CurrentAbility, candidate.PotentialAbility, attributes,
            candidate.Positions is { Count: >= YouthIntakePool.PositionCount } positionRatings ? [.. positionRatings.ToArray()] : null,
            candidate.Personality, null, null, null, null, candidate.NationId, null, null, [], null);
    }

    /// <summary>
    /// An extra year of coaching: +1 on every attribute in the block, and —
    /// when he has a current ability — the current ability that pays for it,
    /// capped at his potential. Attribute 0 never moves (nothing to raise),
    /// 20 never moves (nothing above it).
    /// </summary>
    public static IntakeCoachingResult Coach(IReadOnlyList<int> attributes, int currentAbility, int potentialAbility)
    {
        var coached = attributes.ToArray();
        // This total is taken before the raise, so the ratio below measures how much the block
        // grew.
        var weightedSum = coached.Sum();
        var raised = 0;
        for (var attribute = 0; attribute < coached.Length; attribute++)
        {
            if (coached[attribute] is <= 0 or >= Natural)
            {
                continue;
            }

            coached[attribute]++;
            raised++;
        }

        var changes = $"+1 on {raised} attribute(s)";

        var effectiveCurrentAbility = currentAbility;
        // With no current ability, or a block that sums to zero, only the attributes move and the
        // summary says nothing about ability.
        if (weightedSum > 0 && effectiveCurrentAbility > 0)
        {
            var ceiling = Math.Min(200, potentialAbility > 0 ? potentialAbility : 200);
            // The new current ability scales with the attribute total. If fifty-four attributes
            // rise from a sum of 540 to 594, a current ability of 100 becomes 100 × 594 / 540 =
            // 110. The clamp stops it from falling below what he had. It also stops it from
            // passing his potential, or 200 when he has none.
            var coachedAbility = Math.Clamp(
                (int)Math.Round(effectiveCurrentAbility * coached.Sum() / (double)weightedSum, MidpointRounding.AwayFromZero),
                effectiveCurrentAbility,
                Math.Max(ceiling, effectiveCurrentAbility));
            if (coachedAbility > effectiveCurrentAbility)
            {
                changes += $", current ability {effectiveCurrentAbility} -> {coachedAbility}";
                effectiveCurrentAbility = coachedAbility;
            }
            else
            {
                changes += $", current ability left at {effectiveCurrentAbility} (already at his ceiling)";
            }
        }

        var choice = new IntakeChoiceDto(
            "Coaching",
            "an extra year of coaching",
            [
                "Every attribute he has, +1, with the current ability to pay for it",
                changes,
            ]);

        return new IntakeCoachingResult(coached, effectiveCurrentAbility, raised, changes, choice);
    }

    /// <summary>
    /// True when his position ratings are enough for <see cref="NewgenRoller"/>
    /// to roll him, so a caller can offer or dim the option without calling it.
    /// </summary>
    public static bool CanReroll(IReadOnlyList<int> positions) => NewgenRoller.CanRoll(positions);

    /// <summary>
    /// Rolls a prospect again the way a newly interviewed one would be rolled:
    /// an ability pair drawn from the intake's own pool (or his own abilities
    /// when the pool is empty), a fresh attribute block from
    /// <see cref="NewgenRoller"/>, and a re-rolled hidden personality.
    /// </summary>
    /// <param name="positions">His position ratings.</param>
    /// <param name="attributes">The attribute block the re-roll is measured against.</param>
    /// <param name="abilityPool">The day's shared CA/PA distribution; empty keeps his own.</param>
    /// <param name="seed">Drives the ability pick, the roll, and the personality block alike.</param>
    /// <param name="spread">0 to 3 — how far the roll may stray from his average rating.</param>
    /// <param name="spendFreeAttributes">Off means free attributes are banked rather than spent.</param>
    public static IntakeRerollResult Reroll(
        IReadOnlyList<int> positions,
        IReadOnlyList<int> attributes,
        int currentAbility,
        int potentialAbility,
        IReadOnlyList<(int Current, int Potential)> abilityPool,
        int seed,
        double spread = 1,
        bool spendFreeAttributes = true)
    {
        if (spread is < 0 or > 3)
        {
            throw ValidationException.For("spread", "Spread is 0 (the average player) to 3 (deliberately lopsided).");
        }

        if (!CanReroll(positions))
        {
            throw new ConflictException("Not rolled — his record is not rated for any position.");
        }

        // The ability pair rolls off its own stream, seed + 1.
        var abilityPair = abilityPool.Count == 0 ? default((int, int)?) : NewgenAbilityRoller.Roll(abilityPool, new Random(seed + 1));
        // Without a pool the roll falls back on his own abilities. The drawn current ability is
        // passed on as it comes; only the potential is clamped to 1–200.
        var rolledCurrent = abilityPair?.Item1 ?? currentAbility;
        var rolledPotential = Math.Clamp(abilityPair?.Item2 ?? potentialAbility, 1, 200);

        // The roller is given both the ability he had and the one drawn. The ability the edit
        // records is the roller's own answer, not the drawn one.
        var roll = NewgenRoller.Roll(new NewgenRollRequest
        {
            PositionRatings = positions,
            Attributes = attributes,
            CurrentAbility = currentAbility,
            RolledCurrentAbility = rolledCurrent,
            Seed = seed,
            Spread = spread,
            SpendFreeAttributes = spendFreeAttributes,
        });

        // This is driven by the same seed as the roll, so one seed reproduces the whole re-roll.
        var personality = IntakePersonality.Draw(IntakePersonality.ForReroll(seed));

        var choice = new IntakeChoiceDto(
            "Re-roll",
            "rolled again as a fresh prospect",
            [
                $"Rolled at: current ability {roll.CurrentAbility}, potential {rolledPotential}",
                "Drawn from the spread of this intake's own abilities",
                "Hidden personality re-rolled the way creation day rolls them",
                "Name, nationality and positions untouched",
            ]);

        // The roll is laid over his old block, so an attribute he had at zero stays at zero
        // whatever the roll wrote.
        return new IntakeRerollResult(MergeAttributes(attributes, roll.Attributes), roll.CurrentAbility, rolledPotential, personality, choice);
    }

    /// <summary>
    /// <see cref="Coach(IReadOnlyList{int}, int, int)"/> over a whole saved edit:
    /// a copy with the coached attributes and current ability, and the choice
    /// appended to a new list of choices.
    /// </summary>
    public static IntakeEditDto Coach(IntakeEditDto effective)
    {
        ArgumentNullException.ThrowIfNull(effective);

        var coached = Coach(effective.Attributes, effective.CurrentAbility, effective.PotentialAbility);
        // `with` makes a copy and the choices become a new list, so the edit passed in is left as
        // it was. Name, nation, positions and personality carry over unchanged.
        return effective with
        {
            Choices = [.. effective.Choices, coached.Choice],
            Attributes = coached.Attributes,
            CurrentAbility = coached.CurrentAbility,
        };
    }

    /// <summary>
    /// <see cref="Reroll(IReadOnlyList{int},IReadOnlyList{int},int,int,IReadOnlyList{ValueTuple{int,int}},int,double,bool)"/>
    /// over a whole saved edit: a copy with the rolled attributes, abilities and
    /// personality, and the choice appended. His name is left alone.
    /// </summary>
    public static IntakeEditDto Reroll(
        IntakeEditDto effective,
        IReadOnlyList<int> positions,
        IReadOnlyList<(int Current, int Potential)> abilityPool,
        int seed,
        double spread = 1,
        bool spendFreeAttributes = true)
    {
        ArgumentNullException.ThrowIfNull(effective);

        // Positions come from the caller, not from the edit.
        var rerolled = Reroll(positions, effective.Attributes, effective.CurrentAbility, effective.PotentialAbility, abilityPool, seed, spread, spendFreeAttributes);
        return effective with
        {
            Choices = [.. effective.Choices, rerolled.Choice],
            Attributes = rerolled.Attributes,
            CurrentAbility = rerolled.CurrentAbility,
            PotentialAbility = rerolled.PotentialAbility,
            Personality = rerolled.Personality,
        };
    }

    /// <summary>
    /// Builds a named legend as a fifteen-year-old intake prospect, starting
    /// from the prospect's current attribute block.
    /// </summary>
    public static Task<IntakeLegendBuild> BuildLegendAsync(
        LegendTemplate template,
        MaturityChoice maturity,
        IReadOnlyList<int> currentAttributes,
        int? nationId,
        int seed,
        IPlayerBuildService builds,
        CancellationToken cancellationToken = default) =>
        BuildLegendAsync(template, maturity, PlayerRowAttributes.Baseline(currentAttributes), nationId, seed, builds, cancellationToken);

    /// <summary>The build position a legend is shaped as: his best position key, else his position summary, else the first position.</summary>
    public static BuildPositionOption PositionFor(LegendTemplate template) =>
        PlayerBuildCatalog.ForPositionKey(template.BestPositionKey)
        ?? PlayerBuildCatalog.ForPositionSummary(template.Position)
        ?? PlayerBuildCatalog.Positions[0];

    /// <summary>
    /// <see cref="BuildLegendAsync(LegendTemplate,MaturityChoice,IReadOnlyList{int},int?,int,IPlayerBuildService,CancellationToken)"/>
    /// over an attribute map already at hand. The template must carry a player
    /// row; his feet, positions, height and traits are taken from it, and the
    /// nation asked for wins over the row's own.
    /// </summary>
    public static async Task<IntakeLegendBuild> BuildLegendAsync(
        LegendTemplate template,
        MaturityChoice maturity,
        IReadOnlyDictionary<AttributeType, int> baseline,
        int? nationId,
        int seed,
        IPlayerBuildService builds,
        CancellationToken cancellationToken = default)
    {
        // The row is required because feet, positions, height, traits and nation are all taken
        // from it below.
        var legend = template.Player
            ?? throw new ValidationException($"The legend template '{template.Name}' carries no player row.", "legendKey");
        var position = PositionFor(template);

        var legendAttributes = PlayerRowAttributes.Flatten(legend);
        var result = await builds.BuildLegendAsync(new LegendBuildRequest
        {
            Position = position.Position,
            LegendAttributes = legendAttributes,
            LegendCurrentAbility = template.CurrentAbility,
            LegendPotentialAbility = template.PotentialAbility,
            LegendAge = template.Age,
            Maturity = maturity.Value,
            CurrentAttributes = baseline,
            YouthAge = IntakeAge,
            Professionalism = LegendPersonality.Driver(template.Professionalism),
            Ambition = LegendPersonality.Driver(template.Ambition),
            MatchEnginePositionKey = position.MatchEnginePositionKey,
            Seed = seed,
        }, cancellationToken);

        // His preferred feet come from the legend's own row.
        var youthAttributes = PlayerRowAttributes.ByColumnName(result.YouthAttributes);
        // This runs after the build, so the legend's own feet replace whatever the builder
        // produced for those columns.
        foreach (var (column, preferred) in PlayerRowAttributes.Feet(legend))
        {
            youthAttributes[column] = preferred;
        }
        // Determination is then passed through the floor; a missing value goes in as 0.
        youthAttributes["Determination"] = LegendPersonality.FlooredDetermination(youthAttributes.GetValueOrDefault("Determination"));

        var details = new List<string>
        {
            $"Legend: {template.Name} — {template.Position}, CA {template.CurrentAbility} / "
                + $"PA {template.PotentialAbility}{(template.Age > 0 ? $" at {template.Age}" : "")}",
            $"Shaped as: {position.DisplayName}",
            $"Development: {maturity.Label}"
                + (result.MaturityWasSuggested ? $" — solved as {LegendTemplateCatalog.Describe(result.Maturity)}" : ""),
            $"Written at: current ability {result.CurrentAbility}, potential {result.PotentialAbility}",
        };
        if (template.Nation.Length > 0)
        {
            details.Add($"Nationality: {template.Nation}");
        }

        if (legend.HeightCm > 0)
        {
            details.Add($"Height: {legend.HeightCm} cm");
        }

        if (!string.IsNullOrWhiteSpace(legend.Traits))
        {
            details.Add($"Preferred moves: {legend.Traits}");
        }

        // A requested nation wins only when it is positive. Otherwise the row's nation is used,
        // and a row with none gives 0.
        var resolvedNationId = nationId is > 0 ? nationId.Value : legend.NationId;
        return new IntakeLegendBuild(
            template,
            position,
            maturity,
            result,
            youthAttributes,
            PlayerRowAttributes.Positions(legend),
            LegendPersonality.For(template),
            legend.HeightCm > 0 ? legend.HeightCm : null,
            (ulong)legend.TraitMask,
            resolvedNationId > 0 ? resolvedNationId : 0,
            details);
    }

    /// <summary>
    /// A prospect built to a role: position, role, ceiling, role score and
    /// match-engine target asked for, checked, and solved through
    /// <see cref="SolveDesignAsync"/>; attribute targets asked for are then
    /// tuned in by hand.
    /// </summary>
    public static async Task<IntakeDesignBuild> BuildDesignAsync(
        IntakeBuildRequest request,
        IReadOnlyList<int> effectiveAttributes,
        int effectiveCurrentAbility,
        IReadOnlyList<int> ratings,
        int seed,
        IPlayerBuildService builds,
        CancellationToken cancellationToken = default)
    {
        var requestedPosition = request.Position?.Trim() ?? "";
        // The text is tried first as a catalog id after trimming, then as a position key and as a
        // position summary as given.
        var position = PlayerBuildCatalog.Find(requestedPosition)
            ?? PlayerBuildCatalog.ForPositionKey(request.Position)
            ?? PlayerBuildCatalog.ForPositionSummary(request.Position)
            ?? throw ValidationException.For(
                "position",
                $"Unknown position '{request.Position}'. Choose one of: {string.Join(", ", PlayerBuildCatalog.Positions.Select(p => p.Id))}.");

        var wantedRole = request.Role;
        // When no role is asked for, the position's first role is used. A role asked for matches
        // its id or display name, ignoring case.
        var role = string.IsNullOrEmpty(wantedRole)
            ? position.Roles[0]
            : position.Roles.FirstOrDefault(r =>
                    string.Equals(r.Id, wantedRole.Trim(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.DisplayName, wantedRole.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw ValidationException.For(
                    "role",
                    $"{position.DisplayName} has no role '{wantedRole}'. Choose one of: {string.Join(", ", position.Roles.Select(r => r.Id))}.");

        if (request.PotentialAbility is <= 0 or > 200)
        {
            throw ValidationException.For("potentialAbility", "The ceiling is 1 to 200.");
        }

        // The range is checked after the default is applied, so only an explicit value can fail.
        var targetRoleScore = request.TargetRoleScore ?? DefaultRoleScore;
        if (targetRoleScore is < 1 or > 100)
        {
            throw ValidationException.For("targetRoleScore", "The role score aimed at is 1 to 100.");
        }

        if (request.MatchEngineTarget is { } target and (< 1 or > 100))
        {
            throw ValidationException.For("matchEngineTarget", "The match-engine target is 1 to 100.");
        }

        var personality = request.Personality;
        if (personality is not null && (personality.Count != 8 || personality.Any(v => v is < 1 or > Natural)))
        {
            throw ValidationException.For("personality", "A personality is eight values, each 1 to 20.");
        }

        if (request.HeightCm is { } height and (< 140 or > 220))
        {
            throw ValidationException.For("heightCm", "Height is 140 to 220 cm.");
        }

        // No template is passed here, so a left-out maturity stays null and reads "As the intake
        // rolled him".
        var maturity = ParseMaturity(request.Maturity, null, forBuild: true);
        var positionWrite = ParsePositionWrite(request.PositionWrite);

        // A design from this entry point may always write positions. SolveDesignAsync still writes
        // no block under Leave, or for a position with no slots.
        var spec = new IntakeDesignSpec(
            position,
            role,
            request.PotentialAbility,
            targetRoleScore,
            request.MatchEngineTarget,
            maturity,
            positionWrite,
            CanWritePositions: true);

        var build = await SolveDesignAsync(spec, PlayerRowAttributes.Baseline(effectiveAttributes), effectiveCurrentAbility, ratings, seed, builds, cancellationToken);
        // Tuning runs only when at least one target is given; otherwise the solved build is
        // returned as it is.
        return request.AttributeTargets is { Count: > 0 } targets ? Tune(build, targets, request.CurrentAbility) : build;
    }

    /// <summary>The solve half of a design, shared by <see cref="BuildDesignAsync(IntakeBuildRequest,IReadOnlyList{int},int,IReadOnlyList{int},int,IPlayerBuildService,CancellationToken)"/> and any caller holding a spec.</summary>
    public static async Task<IntakeDesignBuild> SolveDesignAsync(
        IntakeDesignSpec spec,
        IReadOnlyDictionary<AttributeType, int> baseline,
        int currentAbility,
        IReadOnlyList<int> ratings,
        int seed,
        IPlayerBuildService builds,
        CancellationToken cancellationToken = default)
    {
        var position = spec.Position;
        // The slot is chosen before the build, so the familiarity given to the builder and the
        // block returned afterwards refer to the same slot.
        var targetSlot = TargetSlot(position.Id, ratings);

        // Without a written block the build goes by the familiarity he already has.
        var positionBlock = spec.CanWritePositions ? PositionBlock(spec.PositionWrite, targetSlot) : null;

        // When a block will be written he is treated as natural at the position, since the block
        // sets him to 20 there. Otherwise his best current rating is used, and that may be null.
        var result = await builds.BuildPlayerAsync(new PlayerBuildRequest
        {
            Position = position.Position,
            Role = spec.Role.Role,
            PotentialAbility = spec.PotentialAbility,
            TargetRoleScore100 = spec.TargetRoleScore,
            TargetMatchEngineScore100 = spec.MatchEngineTarget,
            Maturity = spec.Maturity.Value,
            CurrentAttributes = baseline,
            CurrentAbility = currentAbility,
            Age = IntakeAge,
            PositionFamiliarity = positionBlock is not null ? Natural : Familiarity(position.Id, ratings),
            MatchEnginePositionKey = position.MatchEnginePositionKey,
            Seed = seed,
        }, cancellationToken);

        return new IntakeDesignBuild(
            spec,
            result,
            PlayerRowAttributes.ByColumnName(result.YouthAttributes),
            result.CurrentAbility,
            positionBlock,
            false,
            DesignDetails(spec, result.CurrentAbility, result.PotentialAbility, false));
    }

    /// <summary>Hand-tuned targets on top of a generated build; names that are not attributes are ignored.</summary>
    public static IntakeDesignBuild Tune(IntakeDesignBuild build, IReadOnlyDictionary<string, int> targets, int currentAbility)
    {
        // This is a copy, so the build passed in keeps its attributes.
        var tuned = new Dictionary<string, int>(build.Attributes, StringComparer.Ordinal);
        var wasTuned = false;
        foreach (var (column, value) in targets)
        {
            // Only known attribute column names count, and a zero or negative target is skipped
            // rather than clamped up to 1.
            if (PersonRecord.AttributeOffsets.Values.Contains(column, StringComparer.Ordinal) && value is > 0)
            {
                tuned[column] = Math.Clamp(value, 1, Natural);
                wasTuned = true;
            }
        }

        // With nothing applied, the build comes back unchanged, current ability included, and is
        // not marked hand-tuned.
        if (!wasTuned)
        {
            return build;
        }

        // A current ability given is capped at the potential asked for in the spec; left at zero,
        // the solved one stands.
        var ability = currentAbility > 0 ? Math.Clamp(currentAbility, 1, build.Spec.PotentialAbility) : build.CurrentAbility;
        return build with
        {
            Attributes = tuned,
            CurrentAbility = ability,
            WasHandTuned = true,
            Details = DesignDetails(build.Spec, ability, build.Result.PotentialAbility, true),
        };
    }

    private static List<string> DesignDetails(IntakeDesignSpec spec, int currentAbility, int potentialAbility, bool wasHandTuned)
    {
        var details = new List<string>
        {
            $"Role: {spec.Role.DisplayName} at {spec.Position.DisplayName}",
            $"Potential asked for: {spec.PotentialAbility}",
            $"Role score aimed at: {spec.TargetRoleScore}",
            "Match engine target: " + MatchEngineLabel(spec.MatchEngineTarget),
            $"Development: {spec.Maturity.Label}",
            "Positions: " + (spec.CanWritePositions ? PositionWriteLabel(spec.PositionWrite) : "not written — his familiarity block did not read"),
            $"Written at: current ability {currentAbility}, potential {potentialAbility}",
        };

        if (wasHandTuned)
        {
            details.Add("Attributes hand-tuned after the preview, within the same ability budget");
        }

        return details;
    }

    /// <summary>The one-line account of a legend prepared at intake, keyed on the legend's name.</summary>
    public static IntakeChoiceDto LegendChoice(IntakeLegendBuild build) =>
        new("Legend", build.Template.Name + " at fifteen", build.Details, build.Template.Name);

    /// <summary>The one-line account of a designed prospect.</summary>
    public static IntakeChoiceDto DesignChoice(IntakeDesignBuild build) =>
        new("Design", $"{build.Role.DisplayName} at {build.Position.DisplayName}, built to {build.Result.PotentialAbility}", build.Details);


    /// <summary>
    /// Whether he is to be renamed: never when his name is kept, otherwise
    /// when his nationality changes or a full name is given.
    /// </summary>
    public static bool WantsRename(int fromNationId, int toNationId, bool keepName, string? firstName, string? surname)
    {
        // This must agree with the test at the top of Rename, or a caller could offer a rename
        // that Rename then declines.
        var countryChanges = toNationId > 0 && toNationId != fromNationId;
        var nameSupplied = !string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(surname);
        return !keepName && (countryChanges || nameSupplied);
    }

    /// <summary>
    /// Picks his new name from the nationality's name census. A name given is
    /// taken only when the census holds it for that nationality; with no name
    /// given, one is drawn from the census with the seed. Returns null when he
    /// keeps his name — kept by choice, no change asked for, no census, or no
    /// name found — and explains why in <paramref name="details"/>.
    /// </summary>
    public static IntakeRename? Rename(INameCensus? census, int fromNationId, int toNationId, bool keepName, string? firstName, string? surname, int seed, List<string> details)
    {
        // Messages are appended to the caller's list. Nothing is added when he keeps his name by
        // choice or nothing changes.
        var countryChanges = toNationId > 0 && toNationId != fromNationId;
        var nameSupplied = !string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(surname);
        if (keepName || (!countryChanges && !nameSupplied))
        {
            return null;
        }

        // A rename without a nationality change uses his current nation.
        var resolvedNationId = toNationId > 0 ? toNationId : fromNationId;

        if (census is null)
        {
            // When the nationality is not changing, this branch is reached only because a full
            // name was supplied.
            details.Add(countryChanges
                ? "His nationality is changing, but no name can be drawn for him — no name census is available for this database version. He keeps the name he has."
                : "No name census is available for this database version, so he keeps the name he has.");
            return null;
        }

        // A supplied name takes precedence over a draw, even when the nationality changes.
        if (nameSupplied)
        {
            var picked = census.Find(resolvedNationId, firstName!, surname!);
            if (picked is not null)
            {
                // The written name is the trimmed text as given; the census supplies only the two
                // ids.
                var chosenName = $"{firstName!.Trim()} {surname!.Trim()}";
                details.Add($"Renamed: {chosenName}");
                return new IntakeRename(chosenName, picked.Value.FirstNameId, picked.Value.LastNameId);
            }

            details.Add($"'{firstName!.Trim()} {surname!.Trim()}' is not a name the shipped database holds for that " +
                        "nationality, so it cannot be written; he keeps the name he has.");
            return null;
        }

        // The draw is seeded with the seed as given, so the same seed and nation draw the same
        // name.
        var drawn = census.Draw(resolvedNationId, new Random(seed));
        if (drawn is not null)
        {
            details.Add($"Renamed: {drawn.Value.FullName}, to suit his new nationality");
            return new IntakeRename(drawn.Value.FullName, drawn.Value.FirstNameId, drawn.Value.LastNameId);
        }

        // This is reached only when no name was supplied, so the nationality must be changing
        // here.
        details.Add("His nationality is changing, but no name can be drawn for him — the shipped database holds too few names " +
                    "from that country to draw one that would not be a giveaway. He keeps the name he has.");
        return null;
    }

    /// <summary>Lays a named block over the baseline, skipping attributes the baseline has at zero and values that are zero.</summary>
    public static int[] MergeAttributes(IReadOnlyList<int> baseline, IReadOnlyDictionary<string, int> written)
    {
        var merged = baseline.ToArray();
        foreach (var (attribute, column) in PersonRecord.AttributeOffsets)
        {
            // A zero in the baseline marks an attribute he does not have, and it is never filled
            // in. A zero or negative written value is ignored, and the rest are clamped to 1–20.
            // Indexes past the baseline's end are skipped.
            if (attribute < merged.Length && written.TryGetValue(column, out var value) && merged[attribute] > 0 && value > 0)
            {
                merged[attribute] = Math.Clamp(value, 1, Natural);
            }
        }

        return merged;
    }

    /// <summary>Writes a position block over an intake prospect's position ratings.</summary>
    public static int[] MergePositions(IReadOnlyList<int> baseline, IReadOnlyDictionary<string, int> positions)
    {
        // The block is always fifteen ratings: a shorter baseline is padded with zeros and a
        // longer one is cut. Index 0 is GK and PersonRecord.PositionSlots fill from index 2, so
        // slot 0 lands at index 2. Index 1 is never written here and keeps its baseline value.
        var ratings = new int[YouthIntakePool.PositionCount];
        Array.Copy(baseline.ToArray(), ratings, Math.Min(ratings.Length, baseline.Count));
        if (positions.TryGetValue("GK", out var goalkeeper))
        {
            ratings[0] = Math.Clamp(goalkeeper, 1, Natural);
        }

        for (var slot = 0; slot < PersonRecord.PositionSlots.Length && 2 + slot < ratings.Length; slot++)
        {
            if (positions.TryGetValue(PersonRecord.PositionSlots[slot], out var value))
            {
                ratings[2 + slot] = Math.Clamp(value, 1, Natural);
            }
        }

        return ratings;
    }

    /// <summary>
    /// Reads a maturity answer. Left out, it is <paramref name="templateDefault"/>;
    /// "record" or "auto" leaves it to his record.
    /// </summary>
    public static MaturityChoice ParseMaturity(string? text, LegendMaturity? templateDefault, bool forBuild = false)
    {
        // Spaces and hyphens are removed first, so "very early" and "Very-Early" both parse as
        // VeryEarly.
        var value = (text ?? "").Replace(" ", "").Replace("-", "").Trim();
        LegendMaturity? selected;
        // "default" or nothing gives the template's choice, which may itself be null.
        if (value.Length == 0 || value.Equals("default", StringComparison.OrdinalIgnoreCase))
        {
            selected = templateDefault;
        }
        else if (value.Equals("record", StringComparison.OrdinalIgnoreCase) || value.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            selected = null;
        }
        else if (Enum.TryParse<LegendMaturity>(value, ignoreCase: true, out var explicitValue))
        {
            selected = explicitValue;
        }
        else
        {
            throw ValidationException.For("maturity", "Maturity is one of: default, record, Late, Normal, Early, VeryEarly.");
        }

        return new MaturityChoice(selected, MaturityLabel(selected, forBuild));
    }

    /// <summary>The words the reply carries for a maturity answer.</summary>
    public static string MaturityLabel(LegendMaturity? value, bool forBuild) => value switch
    {
        null when forBuild => "As the intake rolled him",
        null => "Read it off his record",
        LegendMaturity.Late when forBuild => "Late — ordinary at fifteen, and the ability arrives in his mid twenties",
        LegendMaturity.Late => "Late — ordinary and even at fifteen, arrives in his mid twenties",
        LegendMaturity.Normal => "Normal — a strong prospect, first team in his early twenties",
        LegendMaturity.Early when forBuild => "Early — well ahead of his intake, playing men's football at seventeen",
        LegendMaturity.Early => "Early — playing men's football at seventeen, already sharp on his best",
        LegendMaturity.VeryEarly when !forBuild => "Very early — a senior international before twenty, lopsided with it",
        _ => "Very early — a first-team player at seventeen and an international before twenty",
    };

    /// <summary>Reads how a build writes his positions; left out, the position becomes his only one.</summary>
    public static PositionWrite ParsePositionWrite(string? text) => (text ?? "").Trim().ToLowerInvariant() switch
    {
        "" or "only" => PositionWrite.Only,
        "add" => PositionWrite.Add,
        "leave" => PositionWrite.Leave,
        _ => throw ValidationException.For("positionWrite", "PositionWrite is Only, Add or Leave."),
    };

    /// <summary>The words the reply carries for a positions answer.</summary>
    public static string PositionWriteLabel(PositionWrite write) => write switch
    {
        PositionWrite.Only => "Make it his position — he stops playing the others",
        PositionWrite.Add => "Add it to the positions he already plays",
        _ => "Leave his positions alone — build the attributes only",
    };

    /// <summary>The words the reply carries for a match-engine answer.</summary>
    public static string MatchEngineLabel(double? target) => target switch
    {
        90 => "90 — as good as the engine reads",
        65 => "65 — comfortably above average",
        null => "Leave the match engine out of it",
        _ => $"{target:0}",
    };

    /// <summary>The position slots a named position covers on the record — none for any other.</summary>
    public static IReadOnlyList<string> SlotsFor(string positionId) => positionId switch
    {
        "Goalkeeper" => ["GK"],
        "CentralDefender" => ["DC"],
        "FullBack" => ["DR", "DL"],
        "WingBack" => ["WBR", "WBL"],
        "DefensiveMidfielder" => ["DM"],
        "CentralMidfielder" => ["MC"],
        "AttackingMidfielder" => ["AMC"],
        "Winger" => ["AMR", "AML", "MR", "ML"],
        "Striker" => ["ST"],
        _ => [],
    };

    /// <summary>A slot's rating off his position ratings, or null when the slot is unknown or his block is not complete.</summary>
    public static int? Rating(IReadOnlyList<int> ratings, string slot)
    {
        // With fewer than fifteen ratings nothing is read, so every slot is null.
        if (ratings.Count < YouthIntakePool.PositionCount)
        {
            return null;
        }

        if (slot == "GK")
        {
            return ratings[0];
        }

        var index = Array.IndexOf(PersonRecord.PositionSlots, slot);
        // This uses the same layout as MergePositions: GK at 0, named slots from index 2.
        return index < 0 ? null : ratings[2 + index];
    }

    /// <summary>His best rating over a position's slots; null when none can be read.</summary>
    public static int? Familiarity(string positionId, IReadOnlyList<int> ratings) =>
        SlotsFor(positionId).Select(slot => Rating(ratings, slot)).Where(r => r is not null).DefaultIfEmpty().Max();

    /// <summary>
    /// The slot a build writes for a position: the one he already rates
    /// highest there. Ties go to the first slot in record order.
    /// </summary>
    public static string? TargetSlot(string positionId, IReadOnlyList<int> ratings)
    {
        var slots = SlotsFor(positionId);
        // An unreadable rating counts as 0, so with an incomplete block the first slot listed
        // wins. For a full back rated DR 12 and DL 15, DL is chosen.
        return slots.Count == 0 ? null : slots.MaxBy(slot => Rating(ratings, slot) ?? 0);
    }

    /// <summary>
    /// The position ratings a design policy writes: Leave writes none, Add
    /// writes him natural at the slot, Only also writes every other slot
    /// unfamiliar.
    /// </summary>
    public static Dictionary<string, int>? PositionBlock(PositionWrite write, string? slot)
    {
        // A null slot means the position covers no slot, so nothing is written whatever the
        // policy.
        if (write == PositionWrite.Leave || slot is null)
        {
            return null;
        }

        var block = new Dictionary<string, int>(StringComparer.Ordinal) { [slot] = Natural };
        if (write == PositionWrite.Add)
        {
            return block;
        }

        // GK is not in PositionSlots, so it is added here to make Only cover every slot. The
        // target slot keeps its 20.
        foreach (var other in PersonRecord.PositionSlots.Prepend("GK"))
        {
            if (other != slot)
            {
                block[other] = Unfamiliar;
            }
        }

        return block;
    }
}
