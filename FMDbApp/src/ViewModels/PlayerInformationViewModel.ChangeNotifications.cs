/*
 * Keeps the view model's computed display properties in step with the values they are derived
 * from. The generated change hooks for the raw-score toggle, position and role re-run the refresh
 * methods. OnOwnPropertyChanged turns a change to one property name into change notifications for
 * each property computed from it, and a change of Player notifies several groups at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FMDbApp.ViewModels;

public sealed partial class PlayerInformationViewModel : ObservableObject
{
    private static readonly Dictionary<string, PropertyInfo> SkillProperties = new(StringComparer.Ordinal);

    partial void OnShowRawMatchEngineScoresChanged(bool value)
    {
        // Match engine scores are refreshed before the position selection, so the selection
        // refresh runs after the scores have been rebuilt for the new raw or adjusted mode.
        RefreshMatchEngineScores();
        RefreshPositionSelection();
    }

    partial void OnSelectedPositionIdChanged(string value)
    {
        // The role is reset to the best role for the new position before refreshing, so the
        // refresh never pairs the new position with the previous position's role.
        SelectedRoleId = BestRoleKey(value);
        RefreshPositionSelection();
    }

    partial void OnSelectedRoleIdChanged(string value)
    {
        RefreshPositionSelection();
    }

    /// <summary>
    /// Matches the PropertyChangedEventHandler signature and only raises further notifications.
    /// Each if block maps a source property name to the bound properties derived from it.
    /// </summary>
    private void OnOwnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "HeightText" or "ProjectedHeightText" or "LeftFootText" or nameof(Player))
        {
            OnPropertyChanged(nameof(PhysicalExtras));
        }
        if (e.PropertyName is nameof(CurrentAbilityValue) or nameof(CurrentAbilityCaption) or nameof(Player))
        {
            OnPropertyChanged(nameof(AbilityLabel));
            OnPropertyChanged(nameof(CurrentAbilityText));
        }
        if (e.PropertyName is nameof(PotentialAbilityValue) or nameof(Player))
        {
            OnPropertyChanged(nameof(PotentialAbilityText));
        }
        if (e.PropertyName is "IsIntakeCandidate" or nameof(Player))
        {
            OnPropertyChanged(nameof(HasReputation));
            OnPropertyChanged(nameof(CurrentReputationText));
            OnPropertyChanged(nameof(WorldReputationText));
            OnPropertyChanged(nameof(ShortPosition));
        }
        if (e.PropertyName is "HasTraits" or nameof(Player))
        {
            OnPropertyChanged(nameof(PhysicalTraits));
        }
        if (e.PropertyName is nameof(SelectedRoleScore))
        {
            OnPropertyChanged(nameof(HasSelectedRoleScore));
        }
        if (e.PropertyName is nameof(TopPositionScores))
        {
            OnPropertyChanged(nameof(HeadlinePositionScore));
        }
        else if (e.PropertyName is nameof(TopMatchEngineScores))
        {
            OnPropertyChanged(nameof(HeadlineMatchEngineScore));
            OnPropertyChanged(nameof(LacksEffectiveCa));
            OnPropertyChanged(nameof(HeadlineStarsText));
            OnPropertyChanged(nameof(HeadlineStarsCaption));
            OnPropertyChanged(nameof(PeakEffectiveCaText));
            OnPropertyChanged(nameof(ShowsPeakEffectiveCa));
            OnPropertyChanged(nameof(PeakEffectiveCaTooltip));
        }
        if (e.PropertyName is nameof(HasDevelopmentScore))
        {
            OnPropertyChanged(nameof(ShowsDevelopmentScore));
            OnPropertyChanged(nameof(ShowsDevelopmentBand));
            OnPropertyChanged(nameof(DevelopmentBandText));
        }
        if (e.PropertyName is nameof(HasMoreMatchEngineScores))
        {
            OnPropertyChanged(nameof(ShowsAllMatchEngineScores));
        }
    }
}
