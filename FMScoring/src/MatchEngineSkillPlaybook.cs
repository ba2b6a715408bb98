/*
 * For each skill, compiles one profile per position in PlayerScoreColumns.Positions order and
 * keeps the grades in a parallel list. Skills must match MatchEngineSkillScoreColumns.Skills in
 * content and order. Every position a skill declares must exist in Positions. A position the skill
 * does not declare leaves a null slot in both lists.
 */
using IxreVia.Contracts;
using FMTools.MatchEngine;

namespace FMScoring;

/// <summary>
/// The match-engine skills (Dribbling, Tackling, …), compiled into the same shape the positions
/// are, so a player's score for a named skill is the position score run over that skill's own weights
/// instead of his position's.
/// </summary>
public static class MatchEngineSkillPlaybook
{
    public static IReadOnlyList<MatchEngineSkill> Skills => Fm26MatchEngineSkillProfiles.All;

    /// Aligned with <c>Fm26MatchEngineSkillProfiles.All</c>, then (for <see cref="PlayerScoreColumns.Positions"/>) position.
    public static IReadOnlyList<IReadOnlyList<CompiledMatchEngineProfile>> Profiles { get; }
    /// <summary>
    /// Parallel to Profiles: the same skill index and the same position index.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<MatchEngineSkillGrade>> Grades { get; }

    public static IReadOnlyList<string> Warnings { get; }

    public static MatchEngineModelIdentity Identity => Fm26MatchEngineSkillProfiles.Identity;

    static MatchEngineSkillPlaybook()
    {
        var warnings = new List<string>();
        var positions = PlayerScoreColumns.Positions;
        var declared = Fm26MatchEngineSkillProfiles.All.Select(skill => skill.Key).ToArray();
        // Skill indices are used as column positions, so order matters as much as content.
        if (!declared.SequenceEqual(MatchEngineSkillScoreColumns.Skills, StringComparer.Ordinal))
        {
            throw new InvalidOperationException(
                $"{nameof(MatchEngineSkillScoreColumns)}.{nameof(MatchEngineSkillScoreColumns.Skills)} is "
                    + $"[{string.Join(", ", MatchEngineSkillScoreColumns.Skills)}] but {nameof(Fm26MatchEngineSkillProfiles)} declares "
                    + $"[{string.Join(", ", declared)}]. They must match in content and order."
            );
        }

        var profiles = new List<IReadOnlyList<CompiledMatchEngineProfile>>(Skills.Count);
        var grades = new List<IReadOnlyList<MatchEngineSkillGrade>>(Skills.Count);
        foreach (var skill in Skills)
        {
            foreach (var declaredProfile in skill.Positions)
            {
                // A declared position outside Positions would never be scored, so it fails
                // startup.
                if (positions.All(position =>
                        !string.Equals(position.Key, declaredProfile.PositionKey, StringComparison.Ordinal)))
                {
                    throw new InvalidOperationException(
                        $"Match-engine skill '{skill.Key}' declares position '{declaredProfile.PositionKey}', "
                            + $"which is not one of {nameof(PlayerScoreColumns)}.{nameof(PlayerScoreColumns.Positions)}."
                    );
                }
            }

            var boundProfiles = new CompiledMatchEngineProfile[positions.Count];
            var boundGrades = new MatchEngineSkillGrade[positions.Count];
            // Slots stay null where the skill declares no profile for a position, so callers must
            // check them.
            for (var index = 0; index < positions.Count; index++)
            {
                var declaredProfile = skill.For(positions[index].Key);
                if (declaredProfile is null)
                {
                    continue;
                }
                // Reuses the position compiler, so duplicate and unknown attributes are handled
                // the same way and land in this class's Warnings.
                boundProfiles[index] = MatchEnginePlaybook.Compile(
                    declaredProfile.AsScoringProfile($"{skill.DisplayName} ({positions[index].DisplayName})"),
                    warnings
                );
                boundGrades[index] = declaredProfile.Grade;
            }
            profiles.Add(boundProfiles);
            grades.Add(boundGrades);
        }
        Profiles = profiles;
        Grades = grades;
        Warnings = warnings;
    }

    /// -1 when no skill has this key.
    public static int IndexOf(string skillKey)
    {
        // This is a linear, case-insensitive match that returns the first hit, unlike the ordinal
        // comparisons used in validation.
        for (var index = 0; index < Skills.Count; index++)
        {
            if (string.Equals(Skills[index].Key, skillKey, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return -1;
    }
}
